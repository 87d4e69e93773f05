/*
 * A mod as ModReader returns it: header values, details, and the index tables of its Ebx, Res and
 * Chunk payloads. The payloads stay in the file at FilePath; each index entry records where.
 */
using Modding.Categories;

namespace Modding;

public sealed class Mod
{
    /// <summary>"FMAN" and "FETM", read as little-endian uint32.</summary>
    public static bool IsKnownMagic(uint magic) => magic is 0x4E414D46u or 0x4D544546u;

    public string FilePath { get; init; } = "";
    public string Filename { get; init; } = "";
    public string GameName { get; init; } = "";
    public uint GameVersion { get; init; }
    public uint ExeChangelist { get; init; }
    public byte ModVersion { get; init; }
    public ModDetails ModDetails { get; init; }
    public EbxIndexEntry[] Ebx { get; init; } = [];
    public ResIndexEntry[] Res { get; init; } = [];
    public ChunkIndexEntry[] Chunks { get; init; } = [];
    public AddedBundle[] AddedBundles { get; init; } = [];
    public Dictionary<string, ChunkFileManifestTarget> ChunkFileManifestsByCollector { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<uint, string> BundleRefTables { get; init; } = new();
    public bool HasLegacyChanges { get; init; }
}

/// <summary>
/// Where the chunk file manifest that a ChunkFileCollector Ebx points at lives.
/// </summary>
public struct ChunkFileManifestTarget
{
    public Guid ManifestChunkId { get; set; }
    public uint SuperBundleHash { get; set; }
    public bool InPatch { get; set; }
}
