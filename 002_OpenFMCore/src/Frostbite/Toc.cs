/*
 * Plain data types that the TOC parser fills and the TOC writer reads back: bundle records, chunk
 * entries and the container entries listed for each bundle.
 */
namespace OpenFM.Core.Frostbite;

/// <summary>A TOC bundle: a named region of its paired CAS file(s), located by Offset/Length.</summary>
public sealed class TocBundle
{
    /// <summary>
    /// These are the top two bits of a bundle record's length word; the parser keeps only these
    /// bits in Flags and the low 30 bits in Length.
    /// </summary>
    public const uint MemoryResident = 0x8000_0000u;
    public const uint InlineRead = 0x4000_0000u;

    public uint NameOffset { get; init; }
    public string? Name { get; set; }
    public uint Length { get; init; }
    public uint Flags { get; init; }
    /// <summary>
    /// Counted from the end of the TOC header, like every offset the parser follows.
    /// </summary>
    public ulong Offset { get; init; }
}

/// <summary>A TOC chunk: content addressed by GUID, stored in one of the catalog's CAS files.</summary>
public sealed class TocChunk
{
    public Guid Id { get; init; }
    public byte CatalogIndex { get; init; }
    /// <summary>
    /// CatalogIndex is the low byte of this value.
    /// </summary>
    public uint CatalogId { get; init; }
    public byte CasIndex { get; init; }
    public bool Patch { get; init; }
    public uint DataOffset { get; init; }
    public uint Size { get; init; }
    public byte Decode { get; init; }
    public int DetailIndex { get; init; }
}

/// <summary>One region of a CAS container: its catalog, container index, patch flag, offset and size.</summary>
public readonly record struct CasEntry(uint CasCatalog, byte CasIndex, bool InPatch, uint Offset, uint Size);

/// <summary>A bundle's own container entry plus the shared entries listed after it.</summary>
public sealed class CasBundleInfo
{
    public string? Name { get; init; }
    public CasEntry Self { get; init; }
    public ulong TocOffset { get; init; }
    public uint TocLength { get; init; }
    public List<CasEntry> Entries { get; } = [];
}
