/*
 * Index records shared by the mod reader, the bundle reader and the executor. CommonIndex says
 * where a payload lies: FileOffset in the mod file named by SourceId, or -1 for a payload the
 * executor generated and keeps under its Sha1.
 */
using Sdk;

namespace Modding;

public struct CommonIndex
{
    public long FileOffset { get; set; }
    public int Length { get; set; }
    public uint OriginalSize { get; set; }
    public Sha1Hash Sha1 { get; set; }
    public ulong[] AddBundleNameHashes64 { get; set; }
    /// <summary>Position of the source mod in the executor's mod list.</summary>
    public ushort SourceId { get; set; }
}

public struct EbxIndexEntry
{
    public CommonIndex Common { get; set; }
    public string Name { get; set; }
    public BundleRefTableAddition BundleRefTableAddition { get; set; }
    public bool BundleAssignmentOnly { get; set; }
}

public struct ChunkIndexEntry
{
    public CommonIndex Common { get; set; }
    public Guid Id { get; set; }
    public ulong H32 { get; set; }
    public string? LegacyFileName { get; set; }
    public ulong LegacyFileNameHash { get; set; }
    public bool IsLegacyAdded { get; set; }
    public uint SuperBundleHash { get; set; }
    public uint LogicalOffset { get; set; }
    public uint LogicalSize { get; set; }
    public bool BundleAssignmentOnly { get; set; }
}

/// <summary>
/// A bundle reference table entry an Ebx asks for: the table's bundle id, the bundle path the asset
/// is found under, and its optional parent path.
/// </summary>
public readonly record struct BundleRefTableAddition(uint BundleId, string BundleRefPath, string? ParentBundleRefPath, bool BundleRefOnly);

/// <summary>
/// A bundle a mod adds (Name, NameHash, SuperBundleHash), or the assets added to a bundle by hash.
/// </summary>
public sealed class AddedBundle
{
    public string Name { get; init; } = "";
    public ulong NameHash { get; init; }
    public uint SuperBundleHash { get; init; }
    public Dictionary<ulong, EbxIndexEntry> Ebx { get; } = new();
    public Dictionary<ulong, ResIndexEntry> Res { get; } = new();
    public Dictionary<Guid, ChunkIndexEntry> Chunks { get; } = new();
}

/// <summary>A hard link to make: Destination in the mod data folder, Source in the game.</summary>
public readonly record struct FileLink(string Destination, string Source);

public sealed class FileLinkException(Exception inner) : IOException("Failed to create a ModData file link.", inner);
