/*
 * Builds a catalog of bundle groups by reading the game's layout table of contents, then each
 * group's own table of contents, then a short header slice of every bundle inside the shared CAS
 * data files. Layout install chunks give a persistent index to catalog name map, and each bundle
 * uses it to find its CAS file. Bundle names come from a per-group decode pass keyed by toc
 * offset, falling back to the inline name. Missing files are skipped silently. Header parse
 * failures are counted, and groups and bundles are each sorted by name, ignoring case.
 */
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>
/// Bundle map: per super-bundle, per bundle its name and its own EBX/RES/Chunk counts,
/// with carve coordinates for in-place extraction.
/// </summary>
public sealed class BundleMap
{
    public IReadOnlyList<SuperBundleInfo> SuperBundles { get; }
    public int BundleCount { get; }
    public int FailedBundles { get; }

    private BundleMap(IReadOnlyList<SuperBundleInfo> superBundles, int bundleCount, int failed)
    {
        SuperBundles = superBundles;
        BundleCount = bundleCount;
        FailedBundles = failed;
    }

    /// <summary>Convenience: <see cref="Build(string, Action{string})"/> off a catalog's game dir.</summary>
    public static BundleMap Build(AssetCatalog catalog, Action<string>? progress = null)
        => Build(catalog.GameDir, progress);

    /// <summary>
    /// Walks every super-bundle TOC (Patch then Data, first existing wins) and every bundle
    /// it names, carving the bundle's own manifest out of the CAS chunk pool. Bundles whose
    /// catalog or CAS file is missing, or whose slice is under 8 bytes, are skipped; those
    /// whose <see cref="BundleMeta"/> parse fails are counted in <see cref="FailedBundles"/>.
    /// </summary>
    public static BundleMap Build(string gameDir, Action<string>? progress = null)
    {
        // Patch is probed before Data, so a patched layout shadows the shipped one. The throw
        // happens only when neither file exists.
        var layout = LayoutToc.Load(FirstExisting(
            Path.Combine(gameDir, "Patch", "layout.toc"),
            Path.Combine(gameDir, "Data", "layout.toc"))
            ?? throw new FileNotFoundException("layout.toc not found under Data/ or Patch/."));
        // If two install chunks share a persistent index, the later one overwrites the earlier, so
        // a bundle resolves to the last catalog name seen.
        var catalogs = new Dictionary<uint, string>();
        foreach (var ic in layout.InstallChunks)
            catalogs[ic.PersistentIndex] = ic.Name;

        var result = new List<SuperBundleInfo>();
        int ok = 0, failed = 0;

        foreach (var raw in layout.SuperBundles)
        {
            // The normalized name serves two purposes: it is turned into the on-disk path, and it
            // is also the group's display and sort key.
            string name = LayoutToc.NormalizeSuperBundleName(raw);
            string rel = name.Replace('/', Path.DirectorySeparatorChar);
            string? toc = FirstExisting(
                Path.Combine(gameDir, "Patch", "Win32", rel + ".toc"),
                Path.Combine(gameDir, "Data", "Win32", rel + ".toc"));
            // A group whose toc exists in neither tree adds no entry at all and is not counted in
            // FailedBundles.
            if (toc == null) continue;

            byte[] tocBytes;
            SuperBundleToc stoc;
            try
            {
                tocBytes = File.ReadAllBytes(toc);
                stoc = SuperBundleToc.Parse(tocBytes);
            }
            catch
            {
                continue;   // truncated/unsupported toc — skip rest of this super-bundle
            }
            // Progress is reported only for groups whose toc parsed, after the parse.
            progress?.Invoke(name);

            // Names are decoded once per group before the bundle loop, so each bundle only needs a
            // dictionary lookup by its toc offset.
            Dictionary<ulong, string> decodedNames = DecodeBundleNames(stoc, tocBytes);

            var infos = new List<BundleInfo>(stoc.CasBundles.Count);
            foreach (var cb in stoc.CasBundles)
            {
                // A bundle whose catalog index is absent from the layout is dropped without
                // counting as a failure.
                if (!catalogs.TryGetValue(cb.Self.CasCatalog, out var catName)) continue;
                string casPath = CasPath(gameDir, catName, cb.Self.CasIndex, cb.Self.InPatch);
                if (!File.Exists(casPath)) continue;

                // The slice is [manifest(4)][payload]; count fields sit in the payload.
                // Size==4 is a manifest-only stub — no payload to count, not a parse failure.
                if (cb.Self.Size < 8) continue;
                // Skips the 4-byte manifest word. For Offset 0x1000 and Size 0x40, the header read
                // is 60 bytes starting at 0x1004.
                long metaOff = cb.Self.Offset + 4;
                int metaLen = (int)cb.Self.Size - 4;
                BundleMeta meta;
                // ReadAt throws when the CAS file is shorter than the requested slice, so
                // truncated files land in the failed count along with bad headers.
                try { meta = BundleMeta.Parse(ReadAt(casPath, metaOff, metaLen)); }
                catch { failed++; continue; }

                // Only bundles whose header parsed are counted, so BundleCount equals the total
                // number of BundleInfo entries across all groups.
                ok++;
                // The name falls back in order: first the decoded name, then the toc's inline
                // name, then a placeholder built from the hex toc offset.
                infos.Add(new BundleInfo(casPath, metaOff, metaLen)
                {
                    Name        = decodedNames.TryGetValue(cb.TocOffset, out var hn) ? hn
                                : (cb.Name ?? $"<bundle @0x{cb.TocOffset:X}>"),
                    EbxCount    = meta.Ebx.Count,
                    ResCount    = meta.Res.Count,
                    ChunkCount  = meta.Chunks.Count,
                });
            }
            infos.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            result.Add(new SuperBundleInfo { Name = name, Bundles = infos, TocChunkCount = stoc.Chunks.Count });
        }
        result.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return new BundleMap(result, ok, failed);
    }

    // ------------------------------------------------------------------
    /// <summary>
    /// Maps each bundle's toc offset to its name: Huffman-decoded from the Strings chunk when
    /// the toc's strings are compressed, otherwise the plain inline name. Bundles whose name
    /// fails to decode are left out.
    /// </summary>
    private static Dictionary<ulong, string> DecodeBundleNames(SuperBundleToc toc, byte[] tocBytes)
    {
        // Keys are bundle toc offsets, the same values the CAS bundle entries expose as TocOffset.
        // A later bundle with the same offset replaces an earlier one.
        var names = new Dictionary<ulong, string>(toc.Bundles.Count);
        if (toc.StringsCompressed && toc.Bundles.Count > 0)
        {
            // NamesLength is a count of 32-bit big-endian words, not bytes. Both arrays are read
            // at a fixed base of 556 plus the toc's stored offset.
            var stringData = new uint[toc.NamesLength];
            for (int i = 0; i < stringData.Length; i++)
                stringData[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(
                    tocBytes.AsSpan(556 + toc.NamesOffset + 4 * i));
            var table = new int[toc.DecodeTableLength];
            for (int i = 0; i < table.Length; i++) table[i] = System.Buffers.Binary.BinaryPrimitives
                .ReadInt32BigEndian(tocBytes.AsSpan(
                    556 + toc.DecodeTableOffset + 4 * i));
            foreach (var b in toc.Bundles)
            {
                try
                {
                    // NameOffset is passed as the start position into the word stream. Any
                    // exception leaves that bundle unnamed, so Build falls back to the inline name
                    // or the placeholder.
                    names[b.Offset] = HuffmanNames.Decode(stringData, table, (int)b.NameOffset);
                }
                catch { /* skip corrupt Huffman bundle */ }
            }
        }
        else
        {
            // Plain inline name per bundle
            foreach (var b in toc.Bundles)
                if (b.Name != null) names[b.Offset] = b.Name;
        }
        return names;
    }

    // CAS path: {Data|Patch}/Win32/{catalog}/cas_NN.cas.
    private static string CasPath(string gameDir, string catalog, byte casIndex, bool patch)
        => Path.Combine(gameDir, patch ? "Patch" : "Data", "Win32",
            catalog.Replace('/', Path.DirectorySeparatorChar), $"cas_{casIndex:D2}.cas");

    /// <summary>
    /// Opens the file fresh for every call and shares read access. ReadExactly throws rather than
    /// returning a short buffer.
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
    /// Argument order is priority order. The result is null when no path exists.
    /// </summary>
    private static string? FirstExisting(params string[] paths)
        => paths.FirstOrDefault(File.Exists);
}
