/*
 * Builds an in-memory index of every EBX, RES and chunk asset by walking the layout toc's
 * super-bundles in the Patch and Data trees, and records for each asset the cas file, offset and
 * size where its bytes live. Build is the only way to create an AssetCatalog. It keeps the map
 * from catalog index to path so that ReadBytes can later turn a stored location into a cas file
 * path, read the bytes and decompress them. AssetImport wraps replacement bytes for a catalog
 * entry in a pending edit of the matching kind, and AssetListing renders a tree folder's assets as
 * sorted text lines.
 */
using System.Buffers.Binary;
using System.Linq;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>A single globally-addressable asset (EBX / RES / CHUNK) + where its bytes live.</summary>
public sealed class CatalogAsset
{
    public required AssetKind Kind { get; init; }
    public required string Name { get; init; }          // EBX/RES path, or CHUNK GUID text
    public long Size { get; init; }                     // logical/original size (from container)
    public uint ResType { get; init; }                  // RES resTypeEx (0 for EBX/CHUNK)
    public ulong Rid { get; init; }                     // RES resRid (0 for EBX/CHUNK)
    public Guid Id { get; init; }                       // CHUNK GUID (empty for EBX/RES)
    public required AssetLocation Location { get; init; }
    public bool Modified { get; set; }

    /// <summary>
    /// Takes the text after the last '/', so "a/b/c" gives "c". A name with no slash comes back
    /// whole, and a name ending in '/' gives an empty string.
    /// </summary>
    public string LeafName => Name.Contains('/') ? Name[(Name.LastIndexOf('/') + 1)..] : Name;
    /// <summary>
    /// Only RES entries with this exact resource type qualify. EBX and chunk entries always keep
    /// ResType 0, so they never match.
    /// </summary>
    public bool IsTexture => Kind == AssetKind.Res && ResType == 1809719482u;
    public string TypeLabel => Kind switch
    {
        AssetKind.Ebx => "EBX",
        AssetKind.Res => ResTypeMap.Friendly(ResType),
        AssetKind.Chunk => "Chunk",
        _ => "?",
    };

    /// <summary>RES resource meta bytes (empty for EBX/CHUNK).</summary>
    public byte[] ResMeta { get; init; } = Array.Empty<byte>();
}

/// <summary>
/// NEW-style indexer: game root → layout.toc → super-bundles → bundle .toc meta, producing a flat
/// catalog of all EBX / RES / CHUNK assets with byte locations. Reading is lazy (only on Extract/View)
/// so browsing a ~120k-asset install is fast.
/// </summary>
public sealed class AssetCatalog
{
    public string GameDir { get; }
    public IReadOnlyList<CatalogAsset> Ebx { get; }
    public IReadOnlyList<CatalogAsset> Res { get; }
    public IReadOnlyList<CatalogAsset> Chunks { get; }
    public int Total => Ebx.Count + Res.Count + Chunks.Count;

    /// <summary>
    /// Filled from the layout's install chunks, keyed by persistent index. Both Build and ReadBytes
    /// resolve an entry's CatalogIndex through this map, so a location whose index is missing here
    /// cannot be read.
    /// </summary>
    private readonly Dictionary<uint, string> _catalogs;     // catalogIndex -> "Win32" root-relative path
    /// <summary>
    /// Built once in the constructor. Build already drops duplicate chunk ids, so each id maps to
    /// the single chunk entry that was kept.
    /// </summary>
    private readonly Dictionary<Guid, CatalogAsset> _chunkById;

    /// <summary>The chunk containing a given chunk id, or null if unknown (used to rebuild the RES header-only payload).</summary>
    public CatalogAsset? FindChunk(Guid id) => _chunkById.GetValueOrDefault(id);

    private AssetCatalog(string gameDir, List<CatalogAsset> ebx, List<CatalogAsset> res, List<CatalogAsset> chunks,
        Dictionary<uint, string> catalogs)
    {
        GameDir = gameDir; Ebx = ebx; Res = res; Chunks = chunks; _catalogs = catalogs;
        _chunkById = new Dictionary<Guid, CatalogAsset>(chunks.Count);
        foreach (var c in chunks) _chunkById[c.Id] = c;
    }

    /// <summary>
    /// Patch content takes priority over Data throughout. A super-bundle with no loadable toc in
    /// either tree is skipped and not counted, and progress is reported once per super-bundle that
    /// is actually indexed.
    /// </summary>
    public static (AssetCatalog Catalog, BuildStats Stats) Build(string gameDir, Action<string>? progress = null)
    {
        // The Patch layout.toc is tried first, so it wins when both exist.
        var tocPath = FirstExisting(Path.Combine(gameDir, "Patch", "layout.toc"), Path.Combine(gameDir, "Data", "layout.toc"))
            ?? throw new FileNotFoundException("layout.toc not found under Data/ or Patch/.");
        var layout = LayoutToc.Load(tocPath);

        var catalogs = new Dictionary<uint, string>();
        foreach (var ich in layout.InstallChunks) catalogs[ich.PersistentIndex] = ich.Name;

        var ebx = new List<CatalogAsset>();
        var res = new List<CatalogAsset>();
        var chunks = new List<CatalogAsset>();
        // First-seen wins for all three sets. The patch layer is always walked before the data
        // layer, so a patched copy shadows the base copy. EBX entries are deduplicated by
        // case-insensitive name, RES entries by rid and chunks by id.
        var seenEbx = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenRid = new HashSet<ulong>();
        var seenChunk = new HashSet<Guid>();

        int superBundles = 0, bundles = 0, failed = 0;

        foreach (var sb in layout.SuperBundles)
        {
            var normalizedSuperBundle = LayoutToc.NormalizeSuperBundleName(sb);
            var rel = normalizedSuperBundle.Replace('/', Path.DirectorySeparatorChar);
            var patchToc = Path.Combine(gameDir, "Patch", "Win32", rel + ".toc");
            var dataToc = Path.Combine(gameDir, "Data", "Win32", rel + ".toc");

            var patchSb = TryLoadToc(patchToc);
            var dataSb = TryLoadToc(dataToc);
            if (patchSb == null && dataSb == null) continue;
            superBundles++;
            progress?.Invoke(normalizedSuperBundle);
            var includedLayers = new List<(SuperBundleToc Toc, bool IncludeBundles, bool IncludeChunks)>(2);
            if (patchSb != null)
                includedLayers.Add((patchSb, IncludeBundles: true, IncludeChunks: true));
            if (dataSb != null)
            {
                // With a patch toc present, the base toc contributes only what the patch flags
                // allow. For example, if HasBaseChunks is set but HasBaseBundles is not, only the
                // base toc's chunks are added, and with neither flag the base layer is dropped.
                // With no patch toc, everything from Data is included.
                var includeBundles = patchSb?.Flags.HasFlag(TocFlags.HasBaseBundles) ?? true;
                var includeChunks = patchSb?.Flags.HasFlag(TocFlags.HasBaseChunks) ?? true;
                if (includeBundles || includeChunks)
                    includedLayers.Add((dataSb, IncludeBundles: includeBundles, IncludeChunks: includeChunks));
            }

            foreach (var includedLayer in includedLayers)
            {
                var toc = includedLayer.Toc;
                if (includedLayer.IncludeBundles)
                {
                    foreach (var cb in toc.CasBundles)
                    {
                        // A bundle whose cas catalog is absent from the layout map is skipped
                        // silently and does not count as failed. The same applies when its cas
                        // file is missing or the bundle is too small to parse.
                        if (!catalogs.TryGetValue(cb.Self.CasCatalog, out var catRel)) continue;
                        var casPath = CasPath(gameDir, catRel, cb.Self.CasIndex, cb.Self.InPatch);
                        if (!File.Exists(casPath) || cb.Self.Size < 8) continue;

                        BundleMeta meta;
                        try
                        {
                            // Parsing starts 4 bytes into the bundle and reads the remaining Size
                            // - 4 bytes, which is why bundles under 8 bytes are skipped. Any parse
                            // exception increments the failed count and moves on to the next
                            // bundle.
                            meta = BundleMeta.Parse(ReadAt(casPath, (long)cb.Self.Offset + 4, (int)cb.Self.Size - 4));
                        }
                        catch { failed++; continue; }
                        bundles++;

                        // Bundle entries are laid out as all EBX first, then RES, then chunks, and
                        // the list index selects the entry. With 3 EBX and 2 RES, RES[1] uses
                        // entry 4 and chunk[0] uses entry 5. Assets beyond the entry count are
                        // dropped.
                        for (int i = 0; i < meta.Ebx.Count && i < cb.Entries.Count; i++)
                        {
                            // A duplicate is skipped without shifting the entry mapping, because i
                            // alone picks the entry.
                            if (!seenEbx.Add(meta.Ebx[i].Name)) continue;
                            var e = cb.Entries[i];
                            ebx.Add(new CatalogAsset { Kind = AssetKind.Ebx, Name = meta.Ebx[i].Name, Size = meta.Ebx[i].OriginalSize,
                                Location = Loc(normalizedSuperBundle, cb.Name, e) });
                        }
                        for (int i = 0; i < meta.Res.Count; i++)
                        {
                            int ei = meta.Ebx.Count + i;
                            if (ei >= cb.Entries.Count) break;
                            var r = meta.Res[i];
                            if (!seenRid.Add(r.ResRid)) continue;
                            res.Add(new CatalogAsset { Kind = AssetKind.Res, Name = r.Name, Size = r.OriginalSize,
                                ResType = r.ResType, Rid = r.ResRid, ResMeta = r.ResMeta,
                                Location = Loc(normalizedSuperBundle, cb.Name, cb.Entries[ei]) });
                        }
                        for (int i = 0; i < meta.Chunks.Count; i++)
                        {
                            int ei = meta.Ebx.Count + meta.Res.Count + i;
                            if (ei >= cb.Entries.Count) break;
                            var c = meta.Chunks[i];
                            if (!seenChunk.Add(c.Id)) continue;
                            chunks.Add(new CatalogAsset { Kind = AssetKind.Chunk, Name = c.Id.ToString(), Size = c.LogicalSize, Id = c.Id,
                                Location = Loc(normalizedSuperBundle, cb.Name, cb.Entries[ei]) });
                        }
                    }
                }

                // Chunks listed directly in the toc, addressed by their own CAS locations rather
                // than through any bundle's chunk list, so walk them here.
                if (includedLayer.IncludeChunks)
                {
                    // These ids share seenChunk with the bundle chunks, so a chunk already found
                    // through a bundle keeps its bundle location. The entry added here carries a
                    // null Bundle.
                    foreach (var chunk in toc.Chunks)
                    {
                        if (!seenChunk.Add(chunk.Id)) continue;
                        chunks.Add(new CatalogAsset
                        {
                            Kind = AssetKind.Chunk, Name = chunk.Id.ToString(), Size = chunk.Size, Id = chunk.Id,
                            Location = new AssetLocation(normalizedSuperBundle, Bundle: null, chunk.CatalogId, chunk.CasIndex, chunk.Patch, chunk.DataOffset, chunk.Size),
                        });
                    }
                }
            }
        }

        return (new AssetCatalog(gameDir, ebx, res, chunks, catalogs), new BuildStats(superBundles, bundles, failed, ebx.Count, res.Count, chunks.Count));
    }

    /// <summary>Read (and decompress) an asset's bytes on demand.</summary>
    public byte[] ReadBytes(CatalogAsset a)
    {
        // Throws if the catalog index is unknown. Otherwise it reads exactly Size bytes at Offset
        // from the resolved cas file and returns the result of DecompressResource, so the returned
        // length can differ from Size.
        var loc = a.Location;
        if (!_catalogs.TryGetValue(loc.CatalogIndex, out var rel)) throw new InvalidOperationException($"Unknown catalog index {loc.CatalogIndex}.");
        var casPath = CasPath(GameDir, rel, loc.CasIndex, loc.InPatch);
        var data = ReadAt(casPath, loc.Offset, (int)loc.Size);
        return Decompression.DecompressResource(data);
    }

    private static AssetLocation Loc(string sb, string bundle, CasEntry e) =>
        new(sb, bundle, e.CasCatalog, e.CasIndex, e.InPatch, e.Offset, e.Size);

    /// <summary>
    /// For example, catalog "a/b", index 3 and patch true give gameDir/Patch/Win32/a/b/cas_03.cas.
    /// The D2 format pads the index to two digits.
    /// </summary>
    private static string CasPath(string gameDir, string catalog, byte casIndex, bool patch) =>
        Path.Combine(gameDir, patch ? "Patch" : "Data", "Win32",
            catalog.Replace('/', Path.DirectorySeparatorChar), $"cas_{casIndex:D2}.cas");

    /// <summary>
    /// Opens the file read-only while allowing other readers. ReadExactly throws
    /// EndOfStreamException if the file ends before count bytes are read.
    /// </summary>
    private static byte[] ReadAt(string path, long offset, int count)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Position = offset;
        var buf = new byte[count];
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>
    /// Returns the first path that exists as a file, checked in argument order, or null if none
    /// does.
    /// </summary>
    private static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);
    /// <summary>Load a super-bundle toc, or null if the file doesn't exist OR isn't a valid
    /// Frostbite toc (e.g. a patch super-bundle whose .toc was never written — patch cas can
    /// exist on their own).</summary>
    private static SuperBundleToc? TryLoadToc(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return SuperBundleToc.Load(path, true, true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Indexing stats.</summary>
    public sealed record BuildStats(int SuperBundles, int Bundles, int FailedBundles, int Ebx, int Res, int Chunks);
}

/// <summary>Write edited asset bytes back into the game install (extract → patch → apply).</summary>
public static class AssetImport
{
    /// <summary>
    /// Convert a raw-file import (the file as the game stores it: .ebx = EBX RIFF, .res = RES
    /// header payload, .chunk = chunk bytes) into an applyable <see cref="PendingEdit"/>.
    /// </summary>
    public static PendingEdit ImportRaw(AssetCatalog cat, CatalogAsset asset, byte[] fileBytes)
    {
        // The bytes themselves are not inspected. EBX and chunk edits wrap them as given, only RES
        // needs extra data, and any other kind throws NotSupportedException.
        ArgumentNullException.ThrowIfNull(cat);
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(fileBytes);

        return asset.Kind switch
        {
            AssetKind.Ebx => new EbxEdit
            {
                Name = asset.Name,
                Data = fileBytes,
                DisplayName = $"import ebx: {asset.LeafName}",
            },
            AssetKind.Res => BuildResImport(asset, fileBytes),
            AssetKind.Chunk => new ChunkEdit
            {
                Id = asset.Id,
                Data = fileBytes,
                DisplayName = $"import chunk: {asset.LeafName}",
            },
            _ => throw new NotSupportedException($"Cannot import asset '{asset.Name}': unsupported kind {asset.Kind}."),
        };
    }

    private static ResReplaceEdit BuildResImport(CatalogAsset asset, byte[] fileBytes)
    {
        // The RES header-only payload carries 16 bytes of resource meta; without it we cannot
        // synthesize a replacement RES.
        var meta = asset.ResMeta;
        // ResMeta comes from bundle parsing and is empty for EBX and chunk entries, so only a RES
        // whose parsed meta is exactly 16 bytes passes this check.
        if (meta.Length != 16)
            throw new NotSupportedException(
                $"Cannot import RES '{asset.Name}': its meta is {meta.Length} bytes (expected 16). " +
                "This RES cannot be replaced from a raw file.");
        return new ResReplaceEdit
        {
            Name = asset.Name,
            ResRid = asset.Rid,
            ResType = asset.ResType,
            ResMeta = meta,
            Data = fileBytes,
            DisplayName = $"import res: {asset.LeafName}",
        };
    }

    /// <summary>One-line note about what the asset's raw bytes should look like.</summary>
    public static string DescribeExpected(CatalogAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Only the description text changes with the asset. Nothing here checks the bytes against
        // it.
        return asset.Kind switch
        {
            AssetKind.Ebx => "raw EBX RIFF (.ebx)",
            AssetKind.Res => asset.IsTexture
                ? "raw texture RES header payload (.res) — pixels come from the linked chunk; use DDS import to change pixels"
                : "raw RES payload (.res)",
            AssetKind.Chunk => "raw chunk bytes (.chunk)",
            _ => "raw asset bytes",
        };
    }
}

/// <summary>
/// Which assets a listing includes (Modified-marked only or all) and whether it shows full
/// paths or leaf names.
/// </summary>
public enum ListingScope
{
    ModifiedPaths,  // full paths, Modified-marked
    VisiblePaths,
    ModifiedNames,  // leaf names of Modified-marked
    VisibleNames,
}

/// <summary>
/// Render a folder's contents as a newline list, sorted Ordinal so the output order is
/// stable byte-for-byte.
/// </summary>
public static class AssetListing
{
    /// <summary>
    /// Lines are joined with the platform newline. A folder with no matching assets yields an empty
    /// string.
    /// </summary>
    public static string Build(AssetTreeNode folder, ListingScope scope)
        => string.Join(Environment.NewLine, Collect(folder, scope));

    /// <summary>Line count only — for the UI, which needs a number but not the text.</summary>
    public static int Count(AssetTreeNode folder, ListingScope scope)
        => Collect(folder, scope).Count;

    /// <summary>
    /// The set is ordinal-sorted and also deduplicates, so in a Names scope "a/x" and "b/x"
    /// collapse to a single line "x", and Count reports 1 for them. Modified scopes keep only
    /// assets whose Modified flag is set.
    /// </summary>
    private static SortedSet<string> Collect(AssetTreeNode folder, ListingScope scope)
    {
        bool modified = scope is ListingScope.ModifiedPaths or ListingScope.ModifiedNames;
        bool names = scope is ListingScope.ModifiedNames or ListingScope.VisibleNames;
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var a in folder.AllAssets())
            if (!modified || a.Modified)
                set.Add(names ? a.LeafName : a.Name);
        return set;
    }
}
