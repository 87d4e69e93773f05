/*
 * Models bundles and the assets their metadata declares, reading that metadata only when asked. A
 * BundleInfo stores where its metadata block sits in a CAS file, plus per-kind counts supplied at
 * construction. LoadAssets reads and parses that block once, flattens EBX, RES and chunk entries
 * into one list in that order, and caches the list. SuperBundleInfo sums the declared counts of
 * its bundles, so its total never triggers a read.
 */
using System.Collections.Generic;
using System.IO;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>
/// The kind of an asset declared by a bundle's metadata.
/// </summary>
public enum AssetKind { Ebx, Res, Chunk }

/// <summary>
/// One asset declared by a bundle - the unified view over <see cref="BundleEbxEntry"/>,
/// <see cref="BundleResEntry"/> and <see cref="BundleChunkEntry"/> the editor's asset
/// list shows. <see cref="Size"/> is the asset's ORIGINAL (uncompressed) byte size;
/// <see cref="ResType"/> is meaningful only for <see cref="AssetKind.Res"/> entries.
/// </summary>
public readonly record struct BundleAssetEntry(string Name, AssetKind Kind, long Size, uint ResType)
{
    /// <summary>Short type label for the asset list - resource kind for RES
    /// entries, "EBX" / "Chunk" otherwise.</summary>
    public string TypeLabel => Kind switch
    {
        AssetKind.Ebx => "EBX",
        AssetKind.Res => ResTypeMap.Friendly(ResType),
        _ => "Chunk",
    };
}

/// <summary>
/// A bundle, as declared by its metadata. Metadata is read on demand and
/// cached - enumerating bundles never parses any of them until asked.
/// </summary>
public sealed class BundleInfo
{
    /// <summary>
    /// Location of the metadata block inside the CAS file; these three values are all that is
    /// stored until LoadAssets runs.
    /// </summary>
    private readonly string _casPath;
    private readonly long _metaOffset;
    private readonly int _metaSize;
    /// <summary>
    /// Null until the first successful LoadAssets call, then returned by every later call.
    /// </summary>
    private IReadOnlyList<BundleAssetEntry>? _assets;

    internal BundleInfo(string casPath, long metaOffset, int metaSize)
    {
        _casPath = casPath; _metaOffset = metaOffset; _metaSize = metaSize;
    }

    public required string Name { get; init; }

    /// <summary>
    /// Counts come from the initialiser rather than the parsed metadata, so TotalCount never reads
    /// the file.
    /// </summary>
    public int EbxCount { get; init; }
    public int ResCount { get; init; }
    public int ChunkCount { get; init; }
    public int TotalCount => EbxCount + ResCount + ChunkCount;

    /// <summary>All assets the bundle declares, parsing (and caching) the
    /// metadata block on first use.</summary>
    public IReadOnlyList<BundleAssetEntry> LoadAssets()
    {
        if (_assets != null) return _assets;
        // Reads exactly _metaSize bytes at _metaOffset and parses them. A read or parse exception
        // propagates with the cache still empty, so the next call tries again.
        BundleMeta meta = BundleMeta.Parse(ReadAt(_casPath, _metaOffset, _metaSize));
        // Capacity is sized from the parsed total, so the three loops fill the list without
        // regrowing it.
        var list = new List<BundleAssetEntry>(meta.TotalCount);
        foreach (BundleEbxEntry e in meta.Ebx)
            list.Add(new BundleAssetEntry(e.Name, AssetKind.Ebx, e.OriginalSize, 0));
        foreach (BundleResEntry r in meta.Res)
            list.Add(new BundleAssetEntry(r.Name, AssetKind.Res, r.OriginalSize, r.ResType));
        foreach (BundleChunkEntry c in meta.Chunks)
            list.Add(new BundleAssetEntry(c.Id.ToString(), AssetKind.Chunk, c.LogicalSize, 0));
        return _assets = list;
    }

    /// <summary>Asset names only (EBX paths, RES resource names, chunk guids).</summary>
    public IReadOnlyList<string> AssetNames
        => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(LoadAssets(), a => a.Name));

    private static byte[] ReadAt(string path, long offset, int count)
    {
        // A stream is opened and closed per call; FileShare.Read lets other readers keep the CAS
        // file open.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        s.Position = offset;
        var buf = new byte[count];
        // ReadExactly throws EndOfStreamException if the file ends before count bytes.
        s.ReadExactly(buf);
        return buf;
    }
}

/// <summary>
/// A super bundle (<c>.sb</c>) and the bundles it references.
/// </summary>
public sealed class SuperBundleInfo
{
    public required string Name { get; init; }
    public required IReadOnlyList<BundleInfo> Bundles { get; init; }

    /// <summary>Entries in the TOC's own chunk table.</summary>
    public int TocChunkCount { get; init; }

    /// <summary>Assets across all referenced bundles (their metadata only).</summary>
    public int TotalAssets => System.Linq.Enumerable.Sum(Bundles, b => b.TotalCount);
}
