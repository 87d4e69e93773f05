/*
 * Builds three lookups from keys to an AssetLocation: EBX names (ignoring case), RES ids and chunk
 * GUIDs. It reads layout.toc, then every superbundle toc it lists, then each bundle's metadata
 * straight from its CAS file. Build is the only way to fill the index, and the Find methods return
 * null for unknown keys. Entries go in through TryAdd, so the first location seen for a key wins.
 * Superbundles are taken in layout order, and within each one bundle entries come before the toc's
 * own chunk list.
 */
using System.Runtime.CompilerServices;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Name → container lookup built from a partition's own indexes
/// (<c>layout.toc</c> → superbundle toc → bundle meta), with a fall-back
/// to each superbundle toc's own chunk list.
/// </summary>
/// <remarks>
/// <para>
/// Bundles that fail to parse are skipped, not fatal — the rest still resolve.
/// </para>
/// </remarks>
public sealed class FrostbiteAssetIndex
{
    private readonly Dictionary<string, AssetLocation> _ebx =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ulong, AssetLocation> _res = [];
    private readonly Dictionary<Guid, AssetLocation> _chunks = [];

    public int EbxCount => _ebx.Count;
    public int ResCount => _res.Count;
    public int ChunkCount => _chunks.Count;

    public AssetLocation? FindEbx(string name) => _ebx.GetValueOrDefault(name);
    public AssetLocation? FindRes(ulong rid) => _res.GetValueOrDefault(rid);
    public AssetLocation? FindChunk(Guid id) => _chunks.GetValueOrDefault(id);

    public sealed record BuildStats(
        int SuperBundles, int Bundles, int FailedBundles, int TocChunks);

    /// <summary>
    /// Parses <c>layout.toc</c> and every superbundle/bundle toc under a
    /// Frostbite game root (the <c>…/Data</c> or <c>…/Patch</c> directory's
    /// parent). Patch takes priority over Data when both define a name.
    /// </summary>
    public static (FrostbiteAssetIndex Index, BuildStats Stats) Build(string gameDir,
        Action<string>? progress = null)
    {
        string? layoutPath = FirstExisting(
            Path.Combine(gameDir, "Patch", "layout.toc"),
            Path.Combine(gameDir, "Data", "layout.toc"));
        if (layoutPath is null)
            throw new FileNotFoundException("layout.toc not found under Data/ or Patch/.");

        var layout = LayoutToc.Load(layoutPath);
        // Maps PersistentIndex to a catalog folder; a repeated index keeps the last name. Bundles
        // whose CasCatalog is missing from this map are skipped and not counted as failed.
        var catalogNames = new Dictionary<uint, string>();
        foreach (var ic in layout.InstallChunks)
            catalogNames[ic.PersistentIndex] = ic.Name;

        var index = new FrostbiteAssetIndex();
        int superBundles = 0, bundles = 0, failed = 0, chunks = 0;

        foreach (string sbRaw in layout.SuperBundles)
        {
            string sbName = LayoutToc.NormalizeSuperBundleName(sbRaw);
            string rel = sbName.Replace('/', Path.DirectorySeparatorChar);
            // Patch is tried first, so a superbundle present in both folders is read from Patch.
            // One in neither folder is skipped silently.
            string? path = FirstExisting(
                Path.Combine(gameDir, "Patch", "Win32", rel + ".toc"),
                Path.Combine(gameDir, "Data", "Win32", rel + ".toc"));
            if (path is null) continue;

            SuperBundleToc toc;
            // A toc that fails to load is skipped and counted in neither SuperBundles nor
            // FailedBundles.
            try { toc = SuperBundleToc.Load(path, true, true); }
            catch { continue; }

            superBundles++;
            progress?.Invoke(sbName);

            foreach (var bundle in toc.CasBundles)
            {
                if (!catalogNames.TryGetValue(bundle.Self.CasCatalog, out string? catalog))
                    continue;

                string casPath = CasPath(gameDir, catalog, bundle.Self.CasIndex, bundle.Self.InPatch);
                if (!File.Exists(casPath)) continue;
                // Bundles under 8 bytes are skipped before the read below, which subtracts 4 from
                // the size.
                if (bundle.Self.Size < 8) continue;

                BundleMeta meta;
                try
                {
                    // Reads Size - 4 bytes starting 4 bytes into the stored bundle; for example,
                    // Offset 0x1000 and Size 0x200 read 0x1FC bytes from 0x1004. A read past the
                    // end of the CAS file, or a parse error, counts as a failed bundle.
                    byte[] stored = ReadAt(casPath, (long)bundle.Self.Offset + 4, (int)bundle.Self.Size - 4);
                    meta = BundleMeta.Parse(stored);
                }
                catch { failed++; continue; }

                bundles++;

                // Entry ranges are laid out EBX, then RES, then chunk — only
                // indexed when a catalog mapping exists.
                for (int i = 0; i < meta.Ebx.Count && i < bundle.Entries.Count; i++)
                {
                    var e = bundle.Entries[i];
                    index._ebx.TryAdd(meta.Ebx[i].Name, Loc(sbName, bundle.Name, e));
                }
                for (int i = 0; i < meta.Res.Count; i++)
                {
                    // Example: 3 EBX, 2 RES and 4 chunks put the RES at entries 3 and 4 and the
                    // chunks at entries 5 to 8. With only 7 entries, the last two chunks are left
                    // out.
                    int o = meta.Ebx.Count + i;
                    if (o >= bundle.Entries.Count) break;
                    index._res.TryAdd(meta.Res[i].ResRid, Loc(sbName, bundle.Name, bundle.Entries[o]));
                }
                for (int i = 0; i < meta.Chunks.Count; i++)
                {
                    int o = meta.Ebx.Count + meta.Res.Count + i;
                    if (o >= bundle.Entries.Count) break;
                    index._chunks.TryAdd(meta.Chunks[i].Id, Loc(sbName, bundle.Name, bundle.Entries[o]));
                }
            }

            // Record the toc's own chunks too, as a fall-back for chunks
            // no bundle-level mapping resolved.
            foreach (var chunk in toc.Chunks)
            {
                // Counts every toc chunk read, including those whose id was already indexed and so
                // not added.
                chunks++;
                index._chunks.TryAdd(chunk.Id, new AssetLocation(
                    sbName,
                    null,
                    chunk.CatalogId,
                    chunk.CasIndex,
                    chunk.Patch,
                    chunk.DataOffset,
                    chunk.Size));
            }
        }

        return (index, new BuildStats(superBundles, bundles, failed, chunks));
    }

    /// <summary>
    /// Takes catalog, CAS index, patch flag, offset and size from the entry itself, not from the
    /// bundle's own record.
    /// </summary>
    private static AssetLocation Loc(string sb, string bundle, CasEntry e) => new(
        sb, bundle, e.CasCatalog, e.CasIndex, e.InPatch, e.Offset, e.Size);

    /// <summary>
    /// Maps a (Data|Patch, catalog-relative-path, cas-index) triple to the
    /// real on-disk CAS file under a partition's own game root.
    /// </summary>
    private static string CasPath(string gameDir, string catalog, byte casIndex, bool patch)
    {
        // Example: catalog "a/b", CAS index 3 and patch set give
        // gameDir/Patch/Win32/a/b/cas_03.cas. D2 pads to two digits, but 100 comes out as
        // cas_100.cas.
        var parts = new[]
        {
            gameDir,
            patch ? "Patch" : "Data",
            "Win32",
            catalog.Replace('/', Path.DirectorySeparatorChar),
            $"cas_{casIndex:D2}.cas",
        };
        return Path.Combine(parts);
    }

    private static byte[] ReadAt(string path, long offset, int count)
    {
        // Opens the file for each read, shared for reading. ReadExactly throws
        // EndOfStreamException if the file ends before count bytes.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Position = offset;
        byte[] buffer = new byte[count];
        fs.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>
    /// Returns the first path that exists as a file, or null when none does.
    /// </summary>
    private static string? FirstExisting(params string[] paths)
        => paths.FirstOrDefault(File.Exists);
}
