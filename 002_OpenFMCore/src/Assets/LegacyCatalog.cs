/*
 * Lists files that are stored only as raw chunks and reads their bytes. LegacyChunkIndex reads
 * layout.toc and every SuperBundle TOC into a map from chunk GUID to a location in a cas file.
 * LegacyCatalog scans collector EBX for the GUID of a manifest chunk, parses each manifest once,
 * and keeps one entry per name hash. It then names each entry through the dictionary, counts
 * chunks that several entries share, and sorts the result by path. Reading a file goes from the
 * GUID to its cas location, then to a decompressed chunk, then to a slice at the entry's offset
 * and size.
 */
using System.Buffers.Binary;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>
/// Result of a legacy build: files that carry no path of their own and are
/// addressed only as raw chunks through the file collector manifests. Each
/// entry gets its name back from the name dictionaries where one is known.
/// </summary>
public sealed record LegacyBuildResult(
    IReadOnlyList<LegacyFile> Files,
    IReadOnlyList<LegacyCollectorInfo> Collectors,
    LegacyChunkIndex Reader,
    int Resolved,
    int PackedChunks)
{
    public int Count => Files.Count;
    /// <summary>Share of entries the dictionaries gave a real path.</summary>
    public double ResolvedPercent => Files.Count == 0 ? 0 : 100.0 * Resolved / Files.Count;
}

/// <summary>
/// Builds legacy file lists on top of an AssetCatalog and a LegacyChunkIndex; it holds no state
/// between calls.
/// </summary>
public static class LegacyCatalog
{
    /// <summary>
    /// Tree folder for a file no dictionary names. The file keeps its exact
    /// 16-hex hash as its name.
    /// </summary>
    public const string UnresolvedRoot = "unresolved";

    /// <summary>
    /// Builds the legacy file list for a game directory, using the default
    /// name dictionaries.
    /// </summary>
    public static IReadOnlyList<LegacyFile> Build(string gameDir) =>
        BuildDetailed(gameDir, names: null).Files;

    /// <summary>
    /// <paramref name="names"/> = the name dictionary to resolve against; when
    /// null, the default dictionary is built for the hashes the collector
    /// manifests contain.
    /// </summary>
    public static LegacyBuildResult BuildDetailed(string gameDir, LegacyNameDictionary? names = null)
    {
        // Loads the codecs before anything is read, so that both the catalog build and the chunk
        // reads below run with Oodle and the EBX dictionary in place.
        EnsureCodecs(gameDir);
        // Only the catalog is needed here; the second item of the tuple is discarded.
        var (catalog, _) = AssetCatalog.Build(gameDir, null);
        var reader = LegacyChunkIndex.Build(gameDir);
        return BuildDetailed(catalog, reader, names);
    }

    /// <summary>
    /// View over an already-built <see cref="AssetCatalog"/>.
    /// </summary>
    public static IReadOnlyList<LegacyFile> Build(AssetCatalog catalog, LegacyNameDictionary? names = null) =>
        BuildDetailed(catalog, LegacyChunkIndex.Build(catalog.GameDir), names).Files;

    public static LegacyBuildResult BuildDetailed(AssetCatalog catalog, LegacyChunkIndex reader, LegacyNameDictionary? names = null)
    {
        // Entries from all manifests arrive in one list, in manifest discovery order.
        var (entries, collectors) = DiscoverManifests(catalog, reader);
        // TryAdd keeps the first entry for each name hash. If two manifests list hash 0x1F, only
        // the first manifest's entry survives.
        var byName = new Dictionary<ulong, ChunkCollector.Entry>(entries.Count);
        foreach (var e in entries)
            byName.TryAdd(e.NameHash, e);
        // The default dictionary is built only for the hashes actually present, not for every hash
        // it could know.
        names ??= LegacyNameDictionary.BuildDefault(new HashSet<ulong>(byName.Keys));

        // More than one entry sharing a chunk id means several files are packed
        // into the same chunk.
        var multiEntryChunks = new Dictionary<Guid, int>();
        // Counts entries per chunk after deduplication. For example, three name hashes pointing at
        // chunk A give A a count of 3.
        foreach (var e in byName.Values)
            multiEntryChunks[e.ChunkId] = multiEntryChunks.GetValueOrDefault(e.ChunkId) + 1;

        var files = new List<LegacyFile>(byName.Count);
        var resolved = 0;
        var packedChunks = new HashSet<Guid>();
        foreach (var e in byName.Values)
        {
            // A hash the dictionary cannot name still yields a file; only its path and the
            // Resolved flag differ.
            var hasPath = names.TryResolve(e.NameHash, out var path);
            if (hasPath) resolved++;
            // packedChunks is a set, so chunk A with three entries adds one to PackedChunks, not
            // three.
            if (multiEntryChunks[e.ChunkId] > 1) packedChunks.Add(e.ChunkId);
            // An unnamed hash 0x1F becomes the path "unresolved/000000000000001f": lowercase hex,
            // padded to 16 digits.
            files.Add(new LegacyFile
            {
                Path = hasPath ? path! : $"{UnresolvedRoot}/{e.NameHash:x16}",
                NameHash = e.NameHash,
                ChunkId = e.ChunkId,
                Size = e.Size,
                Resolved = hasPath,
                Offset = e.Offset,
            });
        }
        // Tree order
        files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        // Resolved counts files and PackedChunks counts distinct chunks, so the two are on
        // different scales.
        return new LegacyBuildResult(files, collectors, reader, resolved, packedChunks.Count);
    }

    /// <summary>Zero-reparse view over an opened <see cref="LegacyChunkIndex"/>.</summary>
    public static byte[] ReadBytes(LegacyChunkIndex reader, LegacyFile file) => reader.Read(file);

    /// <summary>
    /// The <see cref="AssetCatalog"/> view of a legacy build: every file becomes
    /// a chunk asset named by its path.
    /// </summary>
    public static IReadOnlyList<CatalogAsset> ToTreeAssets(IEnumerable<LegacyFile> files) =>
        files.Select(f => new CatalogAsset
        {
            Kind = AssetKind.Chunk,
            Name = f.Path,
            Size = f.Size,
            Id = f.ChunkId,
            Location = new AssetLocation("", null, 0, 0, false, 0, 0),
        }).ToList();

    /// <summary>
    /// Tries Patch and then Data, and stops at the first initfs that contains
    /// Dictionaries/ebx.dict. A missing or unreadable initfs is skipped silently, which can leave
    /// the dictionary unset.
    /// </summary>
    internal static void EnsureCodecs(string gameDir)
    {
        Oodle.TryLoadFromGame(gameDir);
        foreach (var system in new[] { "Patch", "Data" })
        {
            var initfs = Path.Combine(gameDir, system, "initfs_win32");
            if (!File.Exists(initfs))
                continue;
            try
            {
                var f = InitFs.Load(initfs).Find("Dictionaries/ebx.dict");
                if (f != null)
                {
                    Decompression.SetEbxDictionary(f.Payload);
                    // The break keeps a Patch dictionary from being replaced by the Data one.
                    break;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads every collector manifest out of the game. The collector EBX is
    /// scanned structurally for a GUID of a known chunk followed by a
    /// <c>{u32, u32}</c> header that looks like a manifest. Only EBX whose
    /// name marks it as a collector is scanned.
    /// </summary>
    private static (List<ChunkCollector.Entry> Entries, List<LegacyCollectorInfo> Collectors) DiscoverManifests(AssetCatalog catalog, LegacyChunkIndex index)
    {
        var entries = new List<ChunkCollector.Entry>();
        var collectors = new List<LegacyCollectorInfo>();
        // Several collector EBX can point at the same manifest chunk; this set makes sure each
        // manifest is read and parsed only once.
        var seen = new HashSet<Guid>();
        foreach (var ebx in catalog.Ebx)
        {
            if (!IsCollectorName(ebx.Name))
                continue;
            byte[] bytes;
            // An EBX that fails to read is skipped rather than aborting the whole build.
            try { bytes = catalog.ReadBytes(ebx); }
            catch { continue; }
            var found = FindManifestGuid(bytes, index);
            // Guid.Empty is FindManifestGuid's marker for "no manifest header found".
            if (found == Guid.Empty || !seen.Add(found))
                continue;
            byte[] manifest;
            try { manifest = index.ReadChunk(found); }
            catch { continue; }
            ChunkCollector parsed;
            try { parsed = ChunkCollector.Parse(manifest); }
            catch { continue; } // unparseable manifest
            entries.AddRange(parsed.Entries);
            // Records which EBX led to which manifest chunk and how many entries that manifest
            // declared.
            collectors.Add(new LegacyCollectorInfo(ebx.Name, found, parsed.EntryCount));
        }
        return (entries, collectors);
    }

    /// <summary>
    /// Case-insensitive test: a name matches if it sits under core/chunkfiles/ or contains
    /// "filecollector" anywhere.
    /// </summary>
    private static bool IsCollectorName(string name) =>
        name.StartsWith("core/chunkfiles/", StringComparison.OrdinalIgnoreCase)
        || name.Contains("filecollector", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Slides a 24-byte window one byte at a time, so a GUID is found at any alignment. A 30-byte
    /// EBX is probed at offsets 0 through 6, and the first hit wins.
    /// </summary>
    private static Guid FindManifestGuid(byte[] ebx, LegacyChunkIndex index)
    {
        for (var offset = 0; offset + 16 + 8 <= ebx.Length; offset++)
        {
            var g = new Guid(ebx.AsSpan(offset, 16));
            // The GUID must name a chunk in the index before the bytes after it are trusted as a
            // header.
            if (g == Guid.Empty || !index.Contains(g))
                continue;
            var partition = BinaryPrimitives.ReadUInt32LittleEndian(ebx.AsSpan(offset + 16));
            var count = BinaryPrimitives.ReadUInt32LittleEndian(ebx.AsSpan(offset + 20));
            // Partition 16 with count 3 passes. Partition 10 fails because it is not a multiple of
            // 4, and count 0 always fails.
            if (partition is >= 8 and <= 8192 && partition % 4 == 0 && count > 0)
                return g;
        }
        return Guid.Empty;
    }
}

/// <summary>On-demand reader over a title's TOC-indexed chunks.</summary>
public sealed class LegacyChunkIndex
{
    private readonly string _gameDir;
    /// <summary>
    /// Maps a persistent index from layout.toc to the install chunk name, which is used as the
    /// folder of the cas files.
    /// </summary>
    private readonly Dictionary<uint, string> _catalogs;
    /// <summary>
    /// Maps a chunk GUID to where its raw bytes sit in a cas file.
    /// </summary>
    private readonly Dictionary<Guid, Loc> _map;

    private LegacyChunkIndex(string gameDir, Dictionary<uint, string> catalogs, Dictionary<Guid, Loc> map)
    {
        _gameDir = gameDir;
        _catalogs = catalogs;
        _map = map;
    }

    public int Count => _map.Count;

    public bool Contains(Guid chunkId) => _map.ContainsKey(chunkId);

    /// <summary>
    /// One pass over <c>Patch/</c> and <c>Data/</c>: layout.toc gives the catalog
    /// names, then every SuperBundle TOC contributes its chunk table. Patch entries
    /// win on collisions.
    /// </summary>
    public static LegacyChunkIndex Build(string gameDir)
    {
        Oodle.TryLoadFromGame(gameDir);
        // Prefers the Patch layout.toc; if neither copy exists the build throws
        // FileNotFoundException.
        var layout = LayoutToc.Load(FirstExisting(
            Path.Combine(gameDir, "Patch", "layout.toc"),
            Path.Combine(gameDir, "Data", "layout.toc")) ?? throw new FileNotFoundException("layout.toc not found under Data/ or Patch/."));

        var catalogs = new Dictionary<uint, string>();
        // If two install chunks share a persistent index, the later one overwrites the earlier.
        foreach (var ic in layout.InstallChunks)
            catalogs[ic.PersistentIndex] = ic.Name;

        var map = new Dictionary<Guid, Loc>();
        foreach (var sys in new[] { "Patch", "Data" }) // Patch first: its entries win
        {
            var win32 = Path.Combine(gameDir, sys, "Win32");
            if (!Directory.Exists(win32))
                continue;
            foreach (var toc in Directory.EnumerateFiles(win32, "*.toc", SearchOption.AllDirectories))
            {
                SuperBundleToc parsed;
                // A TOC that fails to load is skipped, so its chunks are simply absent from the
                // index.
                try { parsed = SuperBundleToc.Load(toc, true, true); }
                catch { continue; }
                foreach (var c in parsed.Chunks)
                    map.TryAdd(c.Id, new Loc(c.CatalogId, c.CasIndex, c.Patch, c.DataOffset, c.Size));
            }
        }
        return new LegacyChunkIndex(gameDir, catalogs, map);
    }

    /// <summary>Decompressed bytes of one chunk.</summary>
    public byte[] ReadChunk(Guid chunkId)
    {
        if (!_map.TryGetValue(chunkId, out var loc))
            throw new InvalidOperationException($"Chunk {chunkId} is not present in this install.");
        // A chunk whose catalog id is missing from layout.toc cannot be located, so reading it
        // throws.
        if (!_catalogs.TryGetValue(loc.CatalogId, out var catalog))
            throw new InvalidOperationException($"Unknown catalog 0x{loc.CatalogId:X8} for chunk {chunkId}.");

        // Catalog "sb/core", Patch false and CasIndex 3 give
        // gameDir/Data/Win32/sb/core/cas_03.cas.
        var casPath = Path.Combine(_gameDir,
            loc.Patch ? "Patch" : "Data", "Win32",
            catalog.Replace('/', Path.DirectorySeparatorChar),
            $"cas_{loc.CasIndex:D2}.cas");
        // Size is the stored length on disk; the decompressed chunk can be a different length.
        var raw = ReadAt(casPath, loc.DataOffset, (int)loc.Size);
        return Decompression.DecompressResource(raw);
    }

    /// <summary>One collector-addressed file inside its chunk, offset and size applied.</summary>
    public byte[] Read(LegacyFile file)
    {
        var chunk = ReadChunk(file.ChunkId);
        // Offsets and sizes are untrusted manifest data: validate them against the actual
        // chunk before slicing.
        var start = checked((int)file.Offset);
        if (start < 0 || start > chunk.Length)
            throw new InvalidDataException($"Legacy file '{file.Path}': offset {start} outside its {chunk.Length}-byte chunk.");
        // Size 0 means the rest of the chunk. Otherwise the size is clamped: a 1000-byte chunk
        // read at offset 900 with size 200 yields 100 bytes.
        var count = file.Size > 0 ? (int)Math.Min(file.Size, (long)chunk.Length - start) : chunk.Length - start;
        // When the slice covers the whole chunk, the decompressed array itself is returned with no
        // copy.
        return start == 0 && count == chunk.Length ? chunk : chunk.AsSpan(start, count).ToArray();
    }

    private static byte[] ReadAt(string path, long offset, int count)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Position = offset;
        var buf = new byte[count];
        // ReadExactly throws EndOfStreamException if the cas file ends before count bytes.
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>
    /// Returns null when none of the paths exist, which lets the caller throw its own error.
    /// </summary>
    private static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);

    /// <summary>
    /// CatalogId selects the folder, and Patch picks Patch/ or Data/. CasIndex picks the cas file,
    /// and DataOffset and Size give the raw byte range.
    /// </summary>
    internal readonly record struct Loc(uint CatalogId, byte CasIndex, bool Patch, uint DataOffset, uint Size);
}
