/*
 * What ModdingCacheGenerator learns from a game: for each superbundle of the Patch and Data
 * folders its chunk ids and, per bundle, the hashed Ebx and Res names and chunk ids in manifest
 * order. The game's base, head and exe changelist tell which install it was built from.
 */
namespace Modding;

public sealed class ModdingCache(uint @base, uint head, uint exeChangelist, ModdingCache.SuperBundleData[] superBundles)
{
    public uint Base { get; } = @base;
    public uint Head { get; } = head;
    public uint ExeChangelist { get; } = exeChangelist;
    public SuperBundleData[] SuperBundles { get; } = superBundles;

    public sealed record SuperBundleData(
        string Name,
        uint Hash,
        bool InPatch,
        bool IsTarget,
        uint InstallChunkPersistentIndex,
        Guid[] Chunks,
        BundleData[] SbBundles,
        BundleData[] CasBundles);

    public sealed record BundleData(string Name, ulong Hash, ulong[] EbxEntryHashes, ulong[] ResEntryHashes, Guid[] ChunkIds);
}
