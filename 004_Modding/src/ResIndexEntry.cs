/*
 * Carries one resource index record: the shared common index, a name, a type, a resource id,
 * metadata bytes and a flag for bundle-only assignment.
 */
namespace Modding;

public struct ResIndexEntry
{
    public CommonIndex Common { get; set; }
    public string Name { get; set; }
    public uint ResType { get; set; }
    public ulong ResRid { get; set; }
    /// <summary>
    /// Copying this struct copies the array reference, so both copies share one metadata buffer.
    /// </summary>
    public byte[] ResMeta { get; set; }
    /// <summary>
    /// True for entries the game cannot serve via FileSystem.LoadLooseData
    /// because their CAS payload was compressed with a custom algorithm
    /// the loose-read path compiles as unsupported. Only the per-package
    /// catalog in <c>cas.cat</c> is authoritative for these — the global
    /// <c>resources/res_indexes/Win32/&lt;bundle&gt;.fastfile</c> must
    /// not claim ownership of them.
    /// </summary>
    public bool BundleAssignmentOnly { get; set; }
}
