/*
 * The executor's state and its run. ExecuteAsync gathers what the mods change (the last mod in the
 * list wins an asset that several mods change), merges the overlay registries and appends the
 * mods' Lua changes to the scripts they go into, builds the modding cache, rewrites chunk file
 * manifests, writes the new CAS files, tables of contents and superbundles into the mod data
 * folder, links every unchanged game file beside them, and records the result in Patch/mods.json.
 * RevertInstallation then swaps the folders. CatalogWriteContext writes one catalog's new CAS
 * files.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.IO;
using Modding.Bundles;
using Modding.ChunkFile;
using Sdk;
using Sdk.BundleRefTable;
using Sdk.Compression;
using Sdk.DbObject;
using Sdk.Games;
using Sdk.Utils;
using Sdk.IO;
using Sdk.Managers;
using Sdk.SuperBundles;
using Sdk.SuperBundles.Toc;
using Serilog;

namespace Modding;

public sealed partial class ModExecutor
{
    private const int MaxIOAttempts = 5;

    /// <summary>New CAS files are split before they pass 1 GiB.</summary>
    private const uint MaxCasFileSize = 0x4000_0000;

    private const string ChunkMetaHashFieldName = "h64";

    private static readonly RecyclableMemoryStreamManager RecyclableMemoryStreamManager = new();

    private readonly FileSystem _fs;
    private readonly string _modDataPath;
    private IReadOnlyList<Mod> _mods = [];

    private readonly Dictionary<ulong, EbxIndexEntry> _modifiedEbx = new();
    private readonly Dictionary<ulong, ResIndexEntry> _modifiedRes = new();
    private readonly Dictionary<Guid, ChunkIndexEntry> _modifiedChunks = new();
    /// <summary>Assets added to bundles, by bundle name hash.</summary>
    private readonly Dictionary<ulong, AddedBundle> _modifiedBundles = new();
    /// <summary>New bundles, by superbundle hash, then bundle name hash to bundle name.</summary>
    private readonly Dictionary<uint, Dictionary<ulong, string>> _addedBundles = new();
    private readonly Dictionary<uint, Dictionary<Guid, ChunkIndexEntry>> _addedTocChunksBySuperBundle = new();
    /// <summary>Bundle reference table additions, by table Res name, then asset name.</summary>
    private readonly Dictionary<string, Dictionary<string, BundleRefTableAddition>> _modifiedBrts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _modifiedChunkFileCollectorEbxNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (uint ManifestSize, uint FixupSize)> _manifestSizesByCollectorEbxName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Sha1Hash, byte[]> _generatedAssets = new();
    private readonly List<LayeredInstallChunkFileEntry> _newCasFilesForLayout = new();

    public ModExecutor(FileSystem fileSystem, GameInfo gameInfo, string modDataPath = "ModData", string? appBaseDirectory = null)
    {
        _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        GameInfo = gameInfo ?? throw new ArgumentNullException(nameof(gameInfo));
        _modDataPath = modDataPath ?? throw new ArgumentNullException(nameof(modDataPath));
        AppBaseDirectory = appBaseDirectory ?? AppContext.BaseDirectory;
        var isSsd = true;
        try
        {
            if (!SsdCheck.TryCheckSSD(_fs.BasePath[0], out isSsd))
                isSsd = true;
        }
        catch
        {
            isSsd = true;
        }
        IsSSD = isSsd;
    }

    public GameInfo GameInfo { get; }

    /// <summary>The folder of the host program, where its Tools and Logs folders are.</summary>
    public string AppBaseDirectory { get; }

    /// <summary>Opens a mod file to read payloads from it.</summary>
    public Func<string, Stream> SourceStreamFactory { get; init; } = File.OpenRead;

    public bool IsSSD { get; init; }

    /// <summary>Leaves unchanged game files unlinked, for a run that only inspects the written data.</summary>
    public bool OfflineQaSkipBaseFileLinks { get; init; }

    private bool Uses64BitChunkMetaHash => GameInfo.FrostbiteVersion >= FrostbiteVersions.V2024_1_2;

    /// <summary>
    /// Writes the mod data folder for <paramref name="mods"/> under the game folder and returns 0.
    /// </summary>
    public async Task<int> ExecuteAsync(IReadOnlyList<Mod> mods, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mods);
        CollectModifications(mods);
        MergeOverlayRegistries(mods);
        MergeLuaModifications(mods);

        var modPath = Path.Combine(_fs.BasePath, _modDataPath);
        if (Directory.Exists(modPath))
            await DeleteDirectoryBestEffortAsync(modPath).ConfigureAwait(false);
        Directory.CreateDirectory(modPath);

        var cache = await new ModdingCacheGenerator(_fs, GameInfo).CreateCacheAsync(cancellationToken).ConfigureAwait(false);
        var fileLinks = new List<FileLink>();
        await ApplyModsUsingCacheAsync(cache, modPath, fileLinks, cancellationToken).ConfigureAwait(false);
        AddBaseFileLinks(modPath, fileLinks);
        await CreateFileLinksAsync(fileLinks, cancellationToken).ConfigureAwait(false);
        WriteModsJson(modPath);
        Log.Information("Applied {Count} mods into {Path}", mods.Count, modPath);
        return 0;
    }

    /// <summary>
    /// Fills the modification tables in mod order, so a later mod replaces an earlier one's entry.
    /// </summary>
    private void CollectModifications(IReadOnlyList<Mod> mods)
    {
        _mods = mods;
        for (var sourceId = 0; sourceId < mods.Count; sourceId++)
        {
            var mod = mods[sourceId];
            foreach (var bundle in mod.AddedBundles)
            {
                if (!_addedBundles.TryGetValue(bundle.SuperBundleHash, out var bundles))
                    _addedBundles[bundle.SuperBundleHash] = bundles = new();
                bundles[bundle.NameHash] = bundle.Name;
            }

            foreach (var entry in mod.Ebx)
            {
                var ebx = entry;
                ebx.Common = WithSource(ebx.Common, sourceId);
                var hash = AssetNameHash.Compute(ebx.Name);
                foreach (var bundleHash in ebx.Common.AddBundleNameHashes64)
                    GetModifiedBundle(bundleHash).Ebx[hash] = ebx;
                if (ebx.BundleRefTableAddition.BundleRefPath is not null
                    && mod.BundleRefTables.TryGetValue(ebx.BundleRefTableAddition.BundleId, out var brtName))
                {
                    if (!_modifiedBrts.TryGetValue(brtName, out var additions))
                        _modifiedBrts[brtName] = additions = new(StringComparer.OrdinalIgnoreCase);
                    additions[ebx.Name] = ebx.BundleRefTableAddition;
                    // The bundle pass rewrites only Res it finds modified; the table's new data
                    // is generated there from the game's table and these additions.
                    _modifiedRes.TryAdd(AssetNameHash.Compute(brtName), new ResIndexEntry { Name = brtName, Common = new CommonIndex { AddBundleNameHashes64 = [] } });
                }
                if (!ebx.BundleAssignmentOnly)
                    _modifiedEbx[hash] = ebx;
            }

            foreach (var entry in mod.Res)
            {
                var res = entry;
                res.Common = WithSource(res.Common, sourceId);
                var hash = AssetNameHash.Compute(res.Name);
                foreach (var bundleHash in res.Common.AddBundleNameHashes64)
                    GetModifiedBundle(bundleHash).Res[hash] = res;
                if (!res.BundleAssignmentOnly)
                    _modifiedRes[hash] = res;
            }

            foreach (var entry in mod.Chunks)
            {
                var chunk = entry;
                chunk.Common = WithSource(chunk.Common, sourceId);
                foreach (var bundleHash in chunk.Common.AddBundleNameHashes64)
                    GetModifiedBundle(bundleHash).Chunks[chunk.Id] = chunk;
                if (chunk.BundleAssignmentOnly)
                    continue;
                if (chunk.SuperBundleHash != 0)
                {
                    if (!_addedTocChunksBySuperBundle.TryGetValue(chunk.SuperBundleHash, out var chunks))
                        _addedTocChunksBySuperBundle[chunk.SuperBundleHash] = chunks = new();
                    chunks[chunk.Id] = chunk;
                }
                else
                {
                    _modifiedChunks[chunk.Id] = chunk;
                }
            }
        }

        static CommonIndex WithSource(CommonIndex common, int sourceId)
        {
            common.SourceId = checked((ushort)sourceId);
            common.AddBundleNameHashes64 ??= [];
            return common;
        }

        AddedBundle GetModifiedBundle(ulong bundleHash)
        {
            if (!_modifiedBundles.TryGetValue(bundleHash, out var bundle))
                _modifiedBundles[bundleHash] = bundle = new AddedBundle { NameHash = bundleHash };
            return bundle;
        }
    }

    /// <summary>
    /// When several mods ship the scoreboard overlay registry, the merged registry replaces the
    /// one the last mod shipped, so every mod's routes stay reachable.
    /// </summary>
    private void MergeOverlayRegistries(IReadOnlyList<Mod> mods)
    {
        if (OverlayRegistryMerger.Build(_fs, GameInfo, mods, SourceStreamFactory) is not { Changed: true } merged)
            return;
        var data = Compression.CompressParallel(merged.Bytes, GameInfo, GameInfo.EbxCodecMethod, CompressionLevel.Level1);
        var sha1 = Sha1Hash.Create(data);
        _generatedAssets[sha1] = data;
        var hash = AssetNameHash.Compute(OverlayRegistryMerger.RegistryName);
        var registry = _modifiedEbx[hash];
        registry.Common = new CommonIndex { FileOffset = -1, Length = data.Length, OriginalSize = (uint)merged.Bytes.Length, Sha1 = sha1, AddBundleNameHashes64 = registry.Common.AddBundleNameHashes64 };
        _modifiedEbx[hash] = registry;
    }

    /// <summary>
    /// Appends each mod's Lua changes, mod by mod under a comment naming the mod, to the legacy
    /// script they go into, as the last mod shipping that script has it: player kit lists and
    /// version 2 targets named by a player kit key go into the player kit script, a file name
    /// ending in .lua into the shipped script of that name, the
    /// rest into the player script. A change is a caller with its arguments, or a version 1 text.
    /// A script that no mod ships is not read here: its changes are logged and left out.
    /// </summary>
    private void MergeLuaModifications(IReadOnlyList<Mod> mods)
    {
        var tables = _addedTocChunksBySuperBundle.Values.Prepend(_modifiedChunks).ToList();
        var legacyNames = tables.SelectMany(static t => t.Values).Where(static c => c.LegacyFileName is not null).ToList();
        var appended = new Dictionary<ulong, StringBuilder>();
        foreach (var mod in mods)
        {
            var headed = new HashSet<ulong>();
            foreach (var (fileName, callers) in mod.ModDetails.LuaModifications.Files)
            {
                foreach (var (caller, texts) in callers)
                {
                    var script = caller == LuaModifications.LegacyPlayerKitCaller
                        || caller != LuaModifications.LegacyPlayerCaller && typeof(PlayerKitLuaModification.Keys).GetField(fileName) is not null ? ModExecutorHelperData.PlayerKitLuaHash
                        : !fileName.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) ? ModExecutorHelperData.PlayerLuaHash
                        : legacyNames.FirstOrDefault(c => c.LegacyFileName!.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                            || c.LegacyFileName.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase)).LegacyFileNameHash;
                    if (!appended.TryGetValue(script, out var text))
                        appended[script] = text = new StringBuilder();
                    if (headed.Add(script))
                        text.Append("-- ").Append(mod.Filename).Append('\n');
                    if (caller is LuaModifications.LegacyPlayerCaller or LuaModifications.LegacyPlayerKitCaller)
                        texts.ForEach(line => text.Append(line).Append('\n'));
                    else
                        text.Append(texts.Count > 0 ? $"{caller}({string.Join(", ", texts)})" : caller).Append('\n');
                }
            }
        }

        foreach (var (script, text) in appended)
        {
            var merged = false;
            foreach (var chunks in tables)
            {
                foreach (var (id, chunk) in chunks.Where(c => c.Value.LegacyFileName is not null && c.Value.LegacyFileNameHash == script).ToList())
                {
                    var block = new byte[chunk.Common.Length];
                    using (var source = SourceStreamFactory(_mods[chunk.Common.SourceId].FilePath))
                    {
                        source.Position = chunk.Common.FileOffset;
                        source.ReadExactly(block);
                    }
                    var original = Encoding.UTF8.GetString(Decompression.Decompress(new MemoryStream(block)).ToArray());
                    var bytes = Encoding.UTF8.GetBytes(original.Length == 0 || original.EndsWith('\n') ? original + text : original + "\n" + text);
                    var data = Compression.Compress(bytes, GameInfo, GameInfo.LegacyCodecMethod, CompressionLevel.Level1);
                    var sha1 = Sha1Hash.Create(data);
                    _generatedAssets[sha1] = data;
                    var updated = chunk;
                    updated.LogicalSize = (uint)bytes.Length;
                    updated.Common = new CommonIndex { FileOffset = -1, Length = data.Length, OriginalSize = (uint)bytes.Length, Sha1 = sha1, AddBundleNameHashes64 = chunk.Common.AddBundleNameHashes64, SourceId = chunk.Common.SourceId };
                    chunks[id] = updated;
                    merged = true;
                }
            }
            if (!merged)
                Log.Warning("No mod ships the Lua script {Hash}; its changes are left out", script);
        }
    }

    /// <summary>
    /// Rewrites each chunk file manifest that a mod's legacy files go into: every legacy chunk
    /// becomes the record of its file, the manifest chunk is replaced, and its collector Ebx is
    /// marked to be rewritten with the new manifest sizes.
    /// </summary>
    private Task PreprocessChunkFileManifestsAsync(CancellationToken cancellationToken)
    {
        var targets = new Dictionary<string, ChunkFileManifestTarget>(StringComparer.OrdinalIgnoreCase);
        var legacyChunks = new List<ChunkIndexEntry>();
        foreach (var mod in _mods)
        {
            foreach (var (collector, target) in mod.ChunkFileManifestsByCollector)
                targets[collector] = target;
        }
        foreach (var chunk in _modifiedChunks.Values.Concat(_addedTocChunksBySuperBundle.Values.SelectMany(static c => c.Values)))
        {
            if (chunk.LegacyFileName is not null)
                legacyChunks.Add(chunk);
        }
        if (targets.Count == 0 || legacyChunks.Count == 0)
            return Task.CompletedTask;

        foreach (var (collector, target) in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ReadGameChunk(target) is not { } manifestData)
            {
                Log.Warning("Chunk file manifest {Id} of {Collector} not found", target.ManifestChunkId, collector);
                continue;
            }

            MutableChunkFileManifest manifest;
            using (var manifestStream = new MemoryStream(manifestData, writable: false))
                manifest = MutableChunkFileManifest.Read(manifestStream, GameInfo);
            manifest.EnsureCapacity(legacyChunks.Count);
            foreach (var chunk in legacyChunks)
            {
                manifest.AddFileRecord(new MutableChunkFileManifest.FileRecord
                {
                    NameHash = chunk.LegacyFileNameHash,
                    Name = chunk.LegacyFileName,
                    ChunkId = chunk.Id,
                    Offset = chunk.LogicalOffset,
                    Size = chunk.LogicalSize,
                    CompressedStartOffset = 0,
                    CompressedEndOffset = (uint)chunk.Common.Length,
                });
            }

            using var output = RecyclableMemoryStreamManager.GetStream();
            var (headerSize, manifestSize) = manifest.Write(output, GameInfo);
            output.Position = 0;
            var compressed = Compression.CompressParallel(output, GameInfo, GameInfo.ChunkCodecMethod, CompressionLevel.Level1);
            var sha1 = Sha1Hash.Create(compressed);
            _generatedAssets[sha1] = compressed;
            _modifiedChunks[target.ManifestChunkId] = new ChunkIndexEntry
            {
                Id = target.ManifestChunkId,
                LogicalSize = (uint)output.Length,
                Common = new CommonIndex { FileOffset = -1, Length = compressed.Length, OriginalSize = (uint)output.Length, Sha1 = sha1, AddBundleNameHashes64 = [] },
            };
            _manifestSizesByCollectorEbxName[collector] = (manifestSize, headerSize);
            _modifiedChunkFileCollectorEbxNames.Add(collector);
            // The bundle pass rewrites only Ebx it finds modified; the collector's new data is
            // generated there, so its entry here carries no payload.
            _modifiedEbx.TryAdd(AssetNameHash.Compute(collector), new EbxIndexEntry { Name = collector, Common = new CommonIndex { AddBundleNameHashes64 = [] } });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Finds a chunk in the table of contents of the superbundle a manifest target names and reads
    /// its decompressed data from the game's CAS file.
    /// </summary>
    private byte[]? ReadGameChunk(ChunkFileManifestTarget target)
    {
        foreach (var superBundle in _fs.SuperBundles)
        {
            if (superBundle.NameHash != target.SuperBundleHash)
                continue;
            foreach (var inPatch in target.InPatch ? new[] { true, false } : [false])
            {
                var tocPath = Path.Join(_fs.BasePath, inPatch ? "Patch" : "Data", "Win32/", superBundle.Name + ".toc");
                if (!File.Exists(tocPath))
                    continue;
                MutableSuperBundleToc toc;
                using (var tocStream = File.OpenRead(tocPath))
                    toc = MutableSuperBundleTocReader.Read(tocStream, GameInfo);
                if (!toc.Chunks.TryGetValue(target.ManifestChunkId, out var chunk))
                    continue;
                var casPath = _fs.GetCasFilePath(chunk.InstallChunkPersistentIndex, chunk.CasFileNumber, chunk.InPatch);
                using var data = ResourceManager.GetResourceData(casPath, chunk.Offset, chunk.Size, true, 0, (int)chunk.Size);
                return data.ToArray();
            }
        }
        return null;
    }

    private Task ProcessSuperBundleAsync(CatalogWriteContext writeContext, ModdingCache.SuperBundleData superBundle, string modPath, List<FileLink> fileLinks, CancellationToken cancellationToken)
        => BuildBundleAsync(cancellationToken, modPath, superBundle, fileLinks, writeContext);

    private MutableSuperBundleToc GetTocFile(CasHandlePool casPool, string tocFilePath, string sbFilePath)
    {
        using var stream = File.OpenRead(tocFilePath);
        return MutableSuperBundleTocReader.Read(stream, GameInfo);
    }

    private static MutableSuperBundleToc.Chunk GetChunk(Guid chunkId, MutableSuperBundleToc toc)
        => toc.Chunks.TryGetValue(chunkId, out var chunk)
            ? chunk
            : throw new InvalidDataException($"Chunk {chunkId} is not in the table of contents.");

    private static MutableSuperBundleToc.InlineReadBundle GetInlineReadBundle(MutableSuperBundleToc toc, ModdingCache.BundleData bundle)
        => toc.InlineReadBundles.TryGetValue(bundle.Name, out var inlineReadBundle)
            ? inlineReadBundle
            : throw new InvalidDataException($"Bundle {bundle.Name} has no inline read entries in the table of contents.");

    private ModExecutorBundleReader.SbBundleData GetParsedSbBundle(ModdingCache.SuperBundleData superBundle, ModdingCache.BundleData bundle)
    {
        var tocPath = Path.Join(_fs.BasePath, superBundle.InPatch ? "Patch" : "Data", "Win32/", $"{superBundle.Name}.toc");
        using var casPool = new CasHandlePool(_fs);
        var tocBundle = GetTocFile(casPool, tocPath, Path.ChangeExtension(tocPath, ".sb")).Bundles[bundle.Name];
        return GetSbBundle(casPool, Path.ChangeExtension(tocPath, ".sb"), (long)tocBundle.Offset, (int)tocBundle.Size)
            ?? throw new InvalidDataException($"Superbundle file of {superBundle.Name} is empty.");
    }

    private ModExecutorBundleReader.CasBundleData GetParsedCasBundle(ModdingCache.SuperBundleData superBundle, ModdingCache.BundleData bundle)
    {
        var tocPath = Path.Join(_fs.BasePath, superBundle.InPatch ? "Patch" : "Data", "Win32/", $"{superBundle.Name}.toc");
        using var casPool = new CasHandlePool(_fs);
        var inlineReadBundle = GetInlineReadBundle(GetTocFile(casPool, tocPath, Path.ChangeExtension(tocPath, ".sb")), bundle);
        return GetCasBundle(casPool, inlineReadBundle)
            ?? throw new InvalidDataException($"CAS file of bundle {bundle.Name} is empty.");
    }

    /// <summary>Chunk metadata of a new bundle, one record per chunk in the given order.</summary>
    private DbObject BuildChunkMetaForFinalEntries(ChunkIndexEntry[] chunks, Dictionary<Guid, ulong> chunkH64ById)
    {
        var meta = DbObject.CreateArray();
        foreach (var chunk in chunks)
        {
            var record = DbObject.CreateObject();
            var hash = chunkH64ById[chunk.Id];
            if (Uses64BitChunkMetaHash)
                record.AddValue(ChunkMetaHashFieldName, hash);
            else
                record.AddValue("h32", (uint)hash);
            record.AddValue("meta", DbObject.CreateObject());
            meta.AddItem(record);
        }
        return meta;
    }

    private static int CompareGuidByRawBytes(Guid x, Guid y)
    {
        Span<byte> a = stackalloc byte[16];
        Span<byte> b = stackalloc byte[16];
        x.TryWriteBytes(a);
        y.TryWriteBytes(b);
        return a.SequenceCompareTo(b);
    }

    /// <summary>
    /// Links every game file of the layer folders that the run did not write, so the mod data
    /// folder can stand in for the game's folders.
    /// </summary>
    private void AddBaseFileLinks(string modPath, List<FileLink> fileLinks)
    {
        if (OfflineQaSkipBaseFileLinks)
            return;
        var queued = fileLinks.Select(static link => Path.GetFullPath(link.Destination)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in FileSystem.BuildLayerRootDirectories)
        {
            var source = Path.Combine(_fs.BasePath, folder);
            if (!Directory.Exists(source))
                continue;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.GetFullPath(Path.Combine(modPath, folder, Path.GetRelativePath(source, file)));
                if (File.Exists(destination) || !queued.Add(destination))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                fileLinks.Add(new FileLink(destination, file));
            }
        }
    }

    /// <summary>
    /// Patch/mods.json records what the folder was built from: the game head, the mods in order
    /// and the CAS files the run added.
    /// </summary>
    private void WriteModsJson(string modPath)
    {
        var path = Path.Combine(modPath, "Patch", "mods.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var document = new
        {
            game = GameInfo.Name,
            head = _fs.Head,
            mods = _mods.Select(static mod => new { mod.Filename, mod.ModDetails?.Title, mod.ModDetails?.Version }).ToArray(),
            casFiles = _newCasFilesForLayout.ToArray(),
        };
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(document, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Dispose()
    {
        _generatedAssets.Clear();
    }

    /// <summary>One new CAS file, relative to the mod data folder.</summary>
    public sealed record LayeredInstallChunkFileEntry(uint InstallChunkPersistentIndex, string InstallChunkPath, byte CasFileNumber, string Path, long Size);

    /// <summary>
    /// Writes the payloads of one catalog into new Patch CAS files, starting at the first free
    /// number, and remembers where each SHA-1 went so a payload is written once.
    /// </summary>
    internal sealed class CatalogWriteContext : IDisposable
    {
        private readonly ModExecutor _owner;
        private readonly string _modPath;
        private readonly Dictionary<Sha1Hash, (byte CasFileNumber, uint Offset, uint Size)> _written;
        private FileStream? _stream;

        public CatalogWriteContext(ModExecutor owner, uint installChunkPersistentIndex, string catalogName, byte startFileNumber, int expectedCount)
        {
            _owner = owner;
            _modPath = Path.Combine(owner._fs.BasePath, owner._modDataPath);
            InstallChunkPersistentIndex = installChunkPersistentIndex;
            CatalogName = catalogName;
            CasFileNumber = startFileNumber;
            _written = new(Math.Max(expectedCount, 0));
        }

        public uint InstallChunkPersistentIndex { get; }
        public string CatalogName { get; }
        public byte CasFileNumber { get; private set; }
        public bool InPatch => true;
        public FileWriter Writer { get; private set; }
        public List<LayeredInstallChunkFileEntry> NewCasFiles { get; } = new();

        /// <summary>
        /// Opens the current CAS file, or the next one when <paramref name="size"/> more bytes
        /// would pass the size limit.
        /// </summary>
        public void EnsureCasWriter(int size)
        {
            if (Writer is not null && Writer.Position + size <= MaxCasFileSize)
                return;
            if (Writer is not null)
            {
                CloseFile();
                CasFileNumber++;
            }
            var relative = Path.Combine("Patch", "Win32", CatalogName, $"cas_{CasFileNumber:D2}.cas");
            var path = Path.Combine(_modPath, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            Writer = new FileWriter(_stream, false, true);
            NewCasFiles.Add(new LayeredInstallChunkFileEntry(InstallChunkPersistentIndex, CatalogName, CasFileNumber, relative, 0));
        }

        public async Task WritePayloadPlanAsync(PayloadWritePlan plan, CancellationToken cancellationToken)
        {
            var index = 0;
            while (index < plan.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var first = plan[index];
                EnsureCasWriter(first.Length);
                var end = plan.GetCopyRunEnd(index, Writer.Position, MaxCasFileSize);
                if (first.FileOffset < 0)
                {
                    Record(first.Sha1, _owner._generatedAssets[first.Sha1]);
                }
                else
                {
                    long length = 0;
                    for (var i = index; i < end; i++)
                        length += plan[i].Length;
                    var run = new byte[length];
                    await using (var source = _owner.SourceStreamFactory(_owner._mods[first.SourceId].FilePath))
                    {
                        source.Position = first.FileOffset;
                        await source.ReadExactlyAsync(run, cancellationToken).ConfigureAwait(false);
                    }
                    var offset = 0;
                    for (var i = index; i < end; i++)
                    {
                        Record(plan[i].Sha1, run.AsMemory(offset, plan[i].Length));
                        offset += plan[i].Length;
                    }
                }
                index = end;
            }
        }

        private (byte CasFileNumber, uint Offset, uint Size) Record(Sha1Hash sha1, ReadOnlyMemory<byte> data)
        {
            if (_written.TryGetValue(sha1, out var location))
                return location;
            EnsureCasWriter(data.Length);
            location = (CasFileNumber, (uint)Writer.Position, (uint)data.Length);
            Writer.Write(data.Span);
            _written[sha1] = location;
            return location;
        }

        /// <summary>
        /// Where a payload lies in the new CAS files; one the plan did not hold is read now.
        /// </summary>
        private (byte CasFileNumber, uint Offset, uint Size) Locate(CommonIndex common)
        {
            if (_written.TryGetValue(common.Sha1, out var location))
                return location;
            if (common.FileOffset < 0)
                return Record(common.Sha1, _owner._generatedAssets[common.Sha1]);
            var data = new byte[common.Length];
            using (var source = _owner.SourceStreamFactory(_owner._mods[common.SourceId].FilePath))
            {
                source.Position = common.FileOffset;
                source.ReadExactly(data);
            }
            return Record(common.Sha1, data);
        }

        public Task WriteModifiedAssetAsync(CommonIndex common, MutableSuperBundleToc.InlineReadBundleEntry entry)
        {
            var (casFileNumber, offset, size) = Locate(common);
            entry.InstallChunkPersistentIndex = InstallChunkPersistentIndex;
            entry.CasFileNumber = casFileNumber;
            entry.InPatch = InPatch;
            entry.Offset = offset;
            entry.Size = size;
            return Task.CompletedTask;
        }

        public Task WriteAddedBundleChunkAsync(ChunkIndexEntry chunk, MutableSuperBundleToc.InlineReadBundleEntry entry)
            => WriteModifiedAssetAsync(chunk.Common, entry);

        public Task WriteModifiedChunkAsync(CommonIndex common, MutableSuperBundleToc.Chunk chunk)
        {
            var (casFileNumber, offset, size) = Locate(common);
            chunk.InstallChunkPersistentIndex = InstallChunkPersistentIndex;
            chunk.CasFileNumber = casFileNumber;
            chunk.InPatch = InPatch;
            chunk.Offset = offset;
            chunk.Size = size;
            return Task.CompletedTask;
        }

        public Task<LoadPlanEntry> WriteModifiedLoadPlanEntryAsync(CommonIndex common)
        {
            var (casFileNumber, offset, size) = Locate(common);
            return Task.FromResult(new LoadPlanEntry(InPatch, InstallChunkPersistentIndex, casFileNumber, offset, size));
        }

        private void CloseFile()
        {
            Writer?.Dispose();
            if (_stream is not null)
            {
                var last = NewCasFiles[^1];
                NewCasFiles[^1] = last with { Size = _stream.Length };
                _stream.Dispose();
            }
            _stream = null;
            Writer = null;
        }

        public void Dispose() => CloseFile();
    }
}
