namespace OpenFM.Core.Format;

/// <summary>
/// One resource's metadata + compressed payload: <c>OffsetDelta</c> locates the entry's data within the data section
/// and <c>Length</c> is its compressed size.
/// </summary>
public abstract class DocResourceEntry
{
    /// <summary>SHA1 of the compressed payload.</summary>
    public required byte[] Sha1 { get; set; }

    /// <summary>
    /// Offset value this entry references within the data section.
    /// </summary>
    public long OffsetDelta { get; set; }

    /// <summary>Compressed byte length.</summary>
    public int Length { get; set; }

    /// <summary>Compressed payload bytes of an added entry; null for captured entries, whose bytes stay in the DataSection.</summary>
    public byte[]? Payload { get; set; }

    public ulong[] AddedBundleHashes { get; set; } = [];                                 // [] = none
}

/// <summary>EBX entry — adds <see cref="OriginalSize"/> + the bundle-ref fields alongside the shared base.</summary>
public sealed class DocEbx : DocResourceEntry
{
    public required string Name { get; set; }

    public EbxFlags Flags { get; set; }

    public uint OriginalSize { get; set; }                                               // decompressed size
    public uint BrtNameHash { get; set; }                                                // AddToBundleRefTable only
    public string? BundleRefPath { get; set; }                                           // AddToBundleRefTable: path string stored in the BundleRef table

    /// <summary>HasParentBundleRef only.</summary>
    public string? ParentBundleRefPath { get; set; }
}

/// <summary>
/// RES entry — in v2, ResType+ResRid are absent when the entry has no added bundles.
/// </summary>
public sealed class DocRes : DocResourceEntry
{
    public required string Name { get; set; }
    public ResFlags Flags { get; set; }
    public uint OriginalSize { get; set; }
    public uint ResType { get; set; }
    public ulong ResRid { get; set; }

    public byte[] ResMeta { get; set; } = new byte[16];                                  // 16 bytes, always present
}

/// <summary>
/// Chunk entry.
/// </summary>
public sealed class DocChunk : DocResourceEntry
{
    public Guid Id { get; set; }
    public ChunkFlags Flags { get; set; }
    public uint LogicalOffset { get; set; }
    public uint LogicalSize { get; set; }
    public ulong H32 { get; set; }

    public string? LegacyFileName { get; set; }

    /// <summary>Stored BEFORE <see cref="LegacyFileName"/>.</summary>
    public ulong LegacyFileNameHash { get; set; }

    /// <summary>AddToSuperBundle only.</summary>
    public uint SuperBundleHash { get; set; }
}

/// <summary>Collector entry.</summary>
public sealed class DocCollector
{
    public string Key { get; set; } = "";
    public Guid ManifestChunkId { get; set; }
    public byte InPatch { get; set; }
    public uint SuperBundleHash { get; set; }
}

/// <summary>Bundle-ref table row.</summary>
public sealed class DocBrt
{
    public uint Key { get; set; }
    public string Value { get; set; } = "";
}

/// <summary>Location and sizes of one entry's payload.</summary>
public sealed class ResourceData
{
    public required byte[] Sha1 { get; init; }
    public long FileOffset { get; init; }
    public int Length { get; init; }

    /// <summary>DECOMPRESSED (inflated) size; <c>0</c> = not declared.</summary>
    public uint OriginalSize { get; init; }
    public ulong[] AddedBundleHashes { get; init; } = [];
}

/// <summary>Read-side view of an EBX entry.</summary>
public sealed class EbxEntry
{
    public required string Name { get; init; }
    public EbxFlags Flags { get; init; }
    public required ResourceData Data { get; init; }

    /// <summary>AddToBundleRefTable with no payload: BundleRef table only.</summary>
    public bool BundleAssignmentOnly { get; init; }

    /// <remarks>Path string stored in the BundleRef table.</remarks>
    public string? BundleRefPath { get; init; }
    public uint BrtNameHash { get; init; }
    public string? ParentBundleRefPath { get; init; }
    public bool BundleRefOnly { get; init; }
}

/// <summary>Read-side view of a RES entry.</summary>
public sealed class ResEntry
{
    public required string Name { get; init; }
    public ResFlags Flags { get; init; }
    public required ResourceData Data { get; init; }

    public uint ResType { get; init; }

    public ulong ResRid { get; init; }
    public required byte[] ResMeta { get; init; }

    /// <summary>BundleRef listing with no payload.</summary>
    public bool BundleAssignmentOnly { get; init; }
}

/// <summary>Read-side view of a chunk entry.</summary>
public sealed class ChunkEntry
{
    public Guid Id { get; init; }
    public ChunkFlags Flags { get; init; }
    public required ResourceData Data { get; init; }
    public uint LogicalOffset { get; init; }                                             // HasLogicalOffset
    public uint LogicalSize { get; init; }                                               // HasLogicalSize
    public ulong H32 { get; init; }                                                      // HasH32

    /// <remarks>Only meaningful when <c>Flags.HasFlag(ChunkFlags.IsLegacy)</c>.</remarks>
    public string? LegacyFileName { get; init; }

    /// <remarks>Only meaningful when <c>Flags.HasFlag(ChunkFlags.IsLegacy)</c>.</remarks>
    public ulong LegacyFileNameHash { get; init; }

    /// <remarks>Only meaningful when <c>Flags.HasFlag(ChunkFlags.AddToSuperBundle)</c>.</remarks>
    public uint SuperBundleHash { get; init; }                                           // AddToSuperBundle only

    /// <remarks>BundleRef table only, no Data payload.</remarks>
    public bool BundleAssignmentOnly { get; init; }
}

/// <summary>One added bundle — a bundle the mod adds.</summary>
public sealed class AddedBundle
{
    public required string Name { get; init; }
    public ulong NameHash { get; init; }
    public uint SuperBundleHash { get; init; }
}

/// <summary>Collector target.</summary>
public sealed class CollectorTarget
{
    public Guid ManifestChunkId { get; init; }
    public uint SuperBundleHash { get; init; }
    public bool InPatch { get; init; }
}

/// <summary>
/// A mod's header metadata and content counts.
/// </summary>
public sealed class ModDetails
{
    public required string Title { get; init; }
    public required string Author { get; init; }
    public ModMainCategory MainCategory { get; init; }

    public byte SubCategoryId { get; init; }

    public string CustomCategory { get; init; } = "";
    public string SecondCustomCategory { get; init; } = "";
    public required string Version { get; init; }
    public string Description { get; init; } = "";
    public string WebsiteLink { get; init; } = "";
    public string DiscordLink { get; init; } = "";
    public string PatreonLink { get; init; } = "";
    public string TwitterLink { get; init; } = "";
    public string YouTubeLink { get; init; } = "";
    public string InstagramLink { get; init; } = "";
    public string FacebookLink { get; init; } = "";
    public string CustomLink { get; init; } = "";
    public byte[] Icon { get; init; } = [];
    public List<byte[]> Screenshots { get; } = [];

    public uint ScreenshotsCount { get; init; }

    public int LocaleIniFileCount { get; init; }

    public int InitFsFileCount { get; init; }
    public int AutorunScriptFileCount { get; init; }
    public int PlayerLuaTargetCount { get; init; }
    public int PlayerKitLuaTargetCount { get; init; }
}
