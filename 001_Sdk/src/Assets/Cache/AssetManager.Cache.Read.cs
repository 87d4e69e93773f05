/*
 * Loads the asset cache file. The header is read directly from the file, and the body is
 * Zstandard-decompressed into native memory on a background task while its sections are parsed in
 * parallel blocks. When the cache matches the game's head and exe changelist, it adds bundles,
 * ebx, res, chunk, bundle ref table and legacy file entries to the asset manager and returns true.
 * When the cache is outdated, it keeps only the ebx entries and the legacy hashes for the caller
 * as pre-patch data and returns false. The legacy work waits on the ebx and chunk tasks because it
 * looks up entries those tasks add.
 */
using Sdk.Assets;
using Sdk.IO;
using Sdk.Legacy;
using Sdk.Reflection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Sdk.Assets.Cache;

internal sealed partial class AssetManagerCacheReader {
    /// <summary>
    /// Returns an already completed task, because the read runs synchronously on the caller's
    /// thread and an async method cannot have out parameters. A missing file, or any failure other
    /// than cancellation, gives false so that the caller rebuilds. Cancellation is rethrown so that
    /// it is not mistaken for a bad cache.
    /// </summary>
    public static Task<bool> ReadAsync(
        Managers.AssetManager assetManager,
        bool forceRecreate,
        Dictionary<ulong, string> legacyHashNameMapping,
        out EbxAssetEntry[]? prePatchCache,
        out uint cacheHeadVersion,
        out Dictionary<ulong, Sha1Hash>? legacyHashesFromCache,
        out Dictionary<string, Sha1Hash>? legacyHashesFromCacheViaNames,
        CancellationToken cancellationToken) {
        // Assigned up front because the missing-file return below leaves before Read would set
        // them.
        prePatchCache = null;
        cacheHeadVersion = 0;
        legacyHashesFromCache = null;
        legacyHashesFromCacheViaNames = null;

        // The cache file sits beside the application binaries, under the name the game info gives.
        string cachePath = Path.Combine(AppContext.BaseDirectory, assetManager.GameInfo.CacheName);
        if (!File.Exists(cachePath)) {
            return Task.FromResult(false);
        }

        try {
            return Task.FromResult(Read(
                assetManager,
                cachePath,
                forceRecreate,
                legacyHashNameMapping,
                out prePatchCache,
                out cacheHeadVersion,
                out legacyHashesFromCache,
                out legacyHashesFromCacheViaNames,
                cancellationToken));
        }
        catch (OperationCanceledException) {
            throw;
        }
        catch (Exception e) {
            // This also covers a malformed body and the AggregateException raised when a parsing
            // task fails.
            Serilog.Log.Error(e, "Failed to read the cache; rebuilding.");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns true only when the header is valid and the cache is current. An outdated cache still
    /// returns false, but only after filling prePatchCache and one of the two legacy hash
    /// dictionaries. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    private static bool Read(
        Managers.AssetManager assetManager,
        string cachePath,
        bool forceRecreate,
        Dictionary<ulong, string> legacyHashNameMapping,
        out EbxAssetEntry[]? prePatchCache,
        out uint cacheHeadVersion,
        out Dictionary<ulong, Sha1Hash>? legacyHashesFromCache,
        out Dictionary<string, Sha1Hash>? legacyHashesFromCacheViaNames,
        CancellationToken cancellationToken) {
        // Out parameters must be definitely assigned before any return, including the header
        // failure just below.
        prePatchCache = null;
        legacyHashesFromCache = null;
        legacyHashesFromCacheViaNames = null;

        using FileStream stream = new(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 19);
        // The file stream above uses a 512 KiB buffer (1 << 19). A bad magic, version or size is
        // reported as an unusable cache with a zero head version.
        if (!CacheHeader.TryRead(stream, out CacheHeader header)) {
            cacheHeadVersion = 0;
            return false;
        }

        // Reported even for an outdated cache, so the caller learns which head the cache was built
        // for.
        cacheHeadVersion = header.Head;

        // A zero changelist on either side counts as unknown and matches anything. For example,
        // header 0 against 12345 matches, while 100 against 101 does not and marks the cache
        // outdated.
        bool exeMatches = header.ExeChangelist == 0 ||
                          assetManager.FileSystem.ExeChangelist == 0 ||
                          header.ExeChangelist == assetManager.FileSystem.ExeChangelist;
        bool outdated = forceRecreate || header.Head != assetManager.FileSystem.Head || !exeMatches;

        Dictionary<ulong, Sha1Hash>? legacyHashesByHash = null;
        Dictionary<string, Sha1Hash>? legacyHashesByName = null;
        if (outdated) {
            // Sized from the header. The ebx task parses straight into this array, so the array is
            // full once that task finishes.
            prePatchCache = new EbxAssetEntry[header.EbxCount];
            // Only one dictionary is created. Hashed-manifest games key legacy hashes by name
            // hash; other games key them by name, compared case-insensitively.
            if (assetManager.GameInfo.UsesHashedChunkFileManifestFormat) {
                legacyHashesFromCache = legacyHashesByHash = new Dictionary<ulong, Sha1Hash>(header.LegacyCount);
            }
            else {
                legacyHashesFromCacheViaNames = legacyHashesByName =
                    new Dictionary<string, Sha1Hash>(header.LegacyCount, StringComparer.OrdinalIgnoreCase);
            }
        }

        // Called on this thread before any parsing task starts, so whatever it sets up is in place
        // before entries are added.
        assetManager.AllocateCollections(
            header.BundleCount,
            header.EbxCount,
            header.ResCount,
            header.ChunkCount,
            header.BundleRefTableCount,
            outdated);
        assetManager.LegacyFileManager.AllocateCollections(header.LegacyCount);

        using BodyPipeline body = new(stream, header.BodySize, cancellationToken);

        // One options object carries the token into every Parallel.ForEach below.
        ParallelOptions parallelOptions = new() { CancellationToken = cancellationToken };
        // Parsed here, before the tasks start, because every ebx entry stores an index into this
        // table. Its range ends where the ebx section begins.
        string[] ebxTypes = ParseTypeTable(body.GetRange(header.TypeTableStart, header.EbxStart));
        // Copied to a local because out parameters cannot be captured by the lambdas below. The
        // two dictionary locals exist for the same reason.
        EbxAssetEntry[] prePatch = prePatchCache;

        // An outdated cache only yields the ebx entries and the legacy hashes for the pre-patch cache, so
        // everything else is skipped then.
        Task bundlesTask = outdated
            ? Task.CompletedTask
            : Task.Run(() => {
                // Bundles occupy the body from offset 0 up to the type table and have no block
                // table. They are therefore read sequentially on one reader and added in file
                // order.
                SpanReader reader = new(body.GetRange(0, header.TypeTableStart));
                for (int i = 0; i < header.BundleCount; i++) {
                    assetManager.InternalAddBundle(new() {
                        Name = reader.ReadLengthPrefixedAsciiString(),
                        NameHash = reader.ReadUInt64LittleEndian(),
                        SuperBundleIndex = reader.ReadByte(),
                        Type = (Sdk.Bundles.BundleType)reader.ReadByte()
                    });
                }
            }, cancellationToken);

        Task ebxTask = Task.Run(() => {
            // When outdated, entries go into the pre-patch array handed back to the caller.
            // Otherwise they go into a fresh array that is then bulk-added.
            EbxAssetEntry[] ebxEntries = ParseBlocks(body, header.EbxBlocks, parallelOptions,
                (ref SpanReader reader) => ParseEbxEntry(ref reader, ebxTypes),
                outdated ? prePatch! : new EbxAssetEntry[header.EbxCount]);
            if (!outdated) {
                assetManager.BulkAddEbx(ebxEntries);
            }
        }, cancellationToken);

        Task resTask = outdated
            ? Task.CompletedTask
            : Task.Run(() => {
                assetManager.BulkAddRes(ParseBlocks(body, header.ResBlocks, parallelOptions,
                    ParseResEntry, new ResAssetEntry[header.ResCount]));
            }, cancellationToken);

        Task chunksTask = outdated
            ? Task.CompletedTask
            : Task.Run(() => {
                ChunkAssetEntry[] chunkEntries = ParseBlocks(body, header.ChunkBlocks, parallelOptions,
                    ParseChunkEntry, new ChunkAssetEntry[header.ChunkCount]);
                // Chunks are added one at a time, in section order.
                foreach (ref readonly ChunkAssetEntry chunk in chunkEntries.AsSpan()) {
                    assetManager.InternalAddChunk(chunk);
                }
            }, cancellationToken);

        Task tailTask = Task.Run(async () => {
            // When outdated, the tail head is skipped. Its null arrays are never touched, because
            // that path returns before using them.
            TailHead tailHead = outdated
                ? new TailHead(default, default, default)
                : ParseTailHead(body.GetRange(header.TailStart, header.LegacyStart), header.BundleRefTableCount);

            bool newFormat = assetManager.GameInfo.UsesHashedChunkFileManifestFormat;
            // Legacy entries are parsed at once, without waiting for the other tasks. Only their
            // resolution further down needs ebx and chunk entries.
            LegacyRaw[] legacyRaws = ParseBlocks(body, header.LegacyBlocks, parallelOptions,
                (ref SpanReader reader) => ParseLegacyEntry(ref reader, newFormat),
                new LegacyRaw[header.LegacyCount]);

            if (outdated) {
                // Assigning through the indexer means a repeated key keeps the last entry's hash
                // instead of throwing.
                foreach (ref LegacyRaw raw in legacyRaws.AsSpan()) {
                    if (newFormat) {
                        legacyHashesByHash![raw.NameHash] = raw.Sha1;
                    }
                    else {
                        legacyHashesByName![raw.Name!] = raw.Sha1;
                    }
                }

                return;
            }

            // The legacy side needs the ebx and chunk entries, so wait for them here, while the
            // blocks above were parsed straight away.
            await ebxTask.ConfigureAwait(false);

            // Bundle ref tables are added only after the ebx entries are in place, and Setup then
            // runs before the collectors are assigned.
            foreach ((uint ebxHash, Guid ebxGuid) in tailHead.BundleRefTables) {
                assetManager.InternalAddBundleRefTable(ebxHash, ebxGuid);
            }

            assetManager.LegacyFileManager.Setup();

            EbxAssetEntry[] collectorEbxEntries = new EbxAssetEntry[tailHead.Collectors.Length];
            for (int i = 0; i < tailHead.Collectors.Length; i++) {
                // Looked up among the entries the ebx task added. The position in this array is
                // the collector index that each legacy entry stores.
                collectorEbxEntries[i] = assetManager.GetEbxEntry(tailHead.Collectors[i].NameHash)!;
            }

            // Chunk entries are needed from here on, both for the collectors' chunk ids and for
            // each legacy entry's chunk.
            await chunksTask.ConfigureAwait(false);

            // Keyed by the collector's ebx entry, so if two collectors resolve to the same entry,
            // the later one wins.
            Dictionary<EbxAssetEntry, (ChunkAssetEntry ChunkEntry, uint BundleChunkOffset)> collectors =
                new(tailHead.Collectors.Length);
            for (int i = 0; i < tailHead.Collectors.Length; i++) {
                collectors[collectorEbxEntries[i]] = (
                    assetManager.GetChunkEntry(tailHead.Collectors[i].ChunkId)!,
                    tailHead.Collectors[i].BundleChunkOffset);
            }

            assetManager.LegacyFileManager.ChunkFileManifestsByCollector = collectors;

            foreach (ref readonly LegacyRaw raw in legacyRaws.AsSpan()) {
                // ChunkIndex indexes the tail's chunk id list, and CollectorIndex indexes the
                // collector list. An entry whose chunk or collector ebx entry is missing is
                // dropped without an error.
                ChunkAssetEntry? chunkEntry = assetManager.GetChunkEntry(tailHead.ChunkIds[raw.ChunkIndex]);
                EbxAssetEntry? collectorEbxEntry = collectorEbxEntries[raw.CollectorIndex];
                if (chunkEntry == null || collectorEbxEntry == null) {
                    continue;
                }

                string name;
                bool hasResolvedName;
                // A hashed-format entry takes its name from the mapping when the hash is known.
                // Otherwise the name is the hash in invariant decimal and HasResolvedName is
                // false, so a hash of 42 becomes the name "42".
                if (newFormat) {
                    hasResolvedName = legacyHashNameMapping.TryGetValue(raw.NameHash, out string? resolved);
                    name = hasResolvedName ? resolved! : raw.NameHash.ToString(CultureInfo.InvariantCulture);
                }
                else {
                    // The older format stores the name itself, so that name always counts as
                    // resolved.
                    name = raw.Name!;
                    hasResolvedName = true;
                }

                assetManager.LegacyFileManager.InternalAddLegacyFileEntry(new() {
                    Name = name,
                    NameHash = raw.NameHash,
                    HasResolvedName = hasResolvedName,
                    CompressedStartOffset = raw.CompressedStartOffset,
                    Offset = raw.Offset,
                    Size = raw.Size,
                    ChunkEntry = chunkEntry,
                    ChunkFileCollectorEntry = collectorEbxEntry
                });
            }
        }, cancellationToken);

        try {
            // WaitAll waits for every task even when some fail. No parser is therefore still
            // reading the native body when the using declarations dispose it.
            Task.WaitAll(
                bundlesTask,
                ebxTask,
                resTask,
                chunksTask,
                tailTask);
        }
        catch (AggregateException aggregate) when (AllCancelled(aggregate)) {
            // When every failure is a cancellation, one OperationCanceledException replaces the
            // aggregate. Mixed failures keep the AggregateException.
            throw new OperationCanceledException(cancellationToken);
        }

        // Disposal runs in reverse declaration order: the body waits for its decompress task and
        // frees its buffer before the file stream it reads from is closed.
        return !outdated;
    }

    /// <summary>A run of consecutive entries and the body range that holds them once decompressed.</summary>
    private readonly record struct CacheBlock(int Start, int End, int FirstIndex, int Count);

    /// <summary>
    /// The header: the counts and section offsets of the body, followed by a block table for each entry
    /// section, which is what makes the sections readable without touching the rest of the body.
    /// </summary>
    private readonly struct CacheHeader {
        /// <summary>
        /// The head version the cache was built for, stored in three bytes.
        /// </summary>
        public uint Head { get; init; }
        /// <summary>
        /// Zero is treated as unknown when comparing against the running exe.
        /// </summary>
        public uint ExeChangelist { get; init; }
        /// <summary>
        /// The decompressed body size in bytes, which is also where the legacy section ends.
        /// </summary>
        public int BodySize { get; init; }
        public int BundleCount { get; init; }
        public int EbxCount { get; init; }
        public int ResCount { get; init; }
        public int ChunkCount { get; init; }
        public int LegacyCount { get; init; }
        public int BundleRefTableCount { get; init; }
        /// <summary>
        /// These section starts are offsets into the decompressed body. The res and chunk starts
        /// are not kept; they only close the preceding block tables.
        /// </summary>
        public int TypeTableStart { get; init; }
        public int EbxStart { get; init; }
        public int TailStart { get; init; }
        public int LegacyStart { get; init; }
        /// <summary>
        /// The four block tables follow the fixed fields, in the order ebx, res, chunk, legacy.
        /// </summary>
        public CacheBlock[] EbxBlocks { get; init; }
        public CacheBlock[] ResBlocks { get; init; }
        public CacheBlock[] ChunkBlocks { get; init; }
        public CacheBlock[] LegacyBlocks { get; init; }

        /// <summary>
        /// The file is rejected on a wrong magic or version, a non-positive body size or block
        /// entry count, or zero bundles. Sizes are read as uint and cast to int, so a value of 2^31
        /// or more turns negative and fails the check.
        /// </summary>
        public static bool TryRead(FileStream stream, out CacheHeader header) {
            header = default;

            const uint FileMagic = 0x43544546;
            const byte Version = 3;

            using FileReader file = new(stream, false, true);
            if (file.ReadUInt32LittleEndian() != FileMagic) {
                return false;
            }

            if (file.ReadByte() != Version) {
                return false;
            }

            // Three bytes, so the head cannot exceed 16,777,215.
            uint head = file.ReadUInt24LittleEndian();
            uint exeChangelist = file.ReadUInt32LittleEndian();

            int bodySize = (int)file.ReadUInt32LittleEndian();
            int blockEntryCount = (int)file.ReadUInt32LittleEndian();
            if (bodySize <= 0 || blockEntryCount <= 0) {
                return false;
            }

            int bundleCount = (int)file.ReadUInt32LittleEndian();
            int ebxCount = (int)file.ReadUInt32LittleEndian();
            int resCount = (int)file.ReadUInt32LittleEndian();
            int chunkCount = (int)file.ReadUInt32LittleEndian();
            int legacyCount = (int)file.ReadUInt32LittleEndian();
            int bundleRefTableCount = (int)file.ReadUInt32LittleEndian();
            if (bundleCount == 0) {
                return false;
            }

            int typeTableStart = (int)file.ReadUInt32LittleEndian();
            int ebxStart = (int)file.ReadUInt32LittleEndian();
            int resStart = (int)file.ReadUInt32LittleEndian();
            int chunkStart = (int)file.ReadUInt32LittleEndian();
            int tailStart = (int)file.ReadUInt32LittleEndian();
            int legacyStart = (int)file.ReadUInt32LittleEndian();

            header = new() {
                Head = head,
                ExeChangelist = exeChangelist,
                BodySize = bodySize,
                BundleCount = bundleCount,
                EbxCount = ebxCount,
                ResCount = resCount,
                ChunkCount = chunkCount,
                LegacyCount = legacyCount,
                BundleRefTableCount = bundleRefTableCount,
                TypeTableStart = typeTableStart,
                EbxStart = ebxStart,
                TailStart = tailStart,
                LegacyStart = legacyStart,
                EbxBlocks = ReadBlockTable(file, ebxCount, blockEntryCount, resStart),
                ResBlocks = ReadBlockTable(file, resCount, blockEntryCount, chunkStart),
                ChunkBlocks = ReadBlockTable(file, chunkCount, blockEntryCount, tailStart),
                LegacyBlocks = ReadBlockTable(file, legacyCount, blockEntryCount, bodySize)
            };
            return true;
        }

        /// <summary>
        /// Reads one start offset per block, where the block count is the entry count divided by
        /// the block size, rounded up. For example, 2500 entries at 1024 per block give 3 blocks,
        /// with first indexes 0, 1024 and 2048 and counts 1024, 1024 and 452. A section with no
        /// entries has no blocks.
        /// </summary>
        private static CacheBlock[] ReadBlockTable(
            FileReader reader,
            int entryCount,
            int blockEntryCount,
            int sectionEnd) {
            int blockCount = (entryCount + blockEntryCount - 1) / blockEntryCount;
            int[] starts = new int[blockCount];
            for (int i = 0; i < blockCount; i++) {
                starts[i] = (int)reader.ReadUInt32LittleEndian();
            }

            // A block ends where the next one starts, and the last one ends where its section does.
            CacheBlock[] blocks = new CacheBlock[blockCount];
            for (int i = 0; i < blockCount; i++) {
                int end = i + 1 < blockCount ? starts[i + 1] : sectionEnd;
                int firstIndex = i * blockEntryCount;
                // Math.Min trims only the last block, which may hold fewer entries.
                blocks[i] = new(starts[i], end, firstIndex, Math.Min(blockEntryCount, entryCount - firstIndex));
            }

            return blocks;
        }
    }

    /// <summary>An entry's fields as they appear in the legacy section, before the names are resolved.</summary>
    private readonly record struct LegacyRaw(
        ulong NameHash,
        string? Name,
        Sha1Hash Sha1,
        uint Offset,
        uint Size,
        uint CompressedStartOffset,
        int ChunkIndex,
        byte CollectorIndex);

    /// <summary>
    /// The sections parsed after the bodies: the bundle refs, the chunk ids and the collectors, each of
    /// which is needed before the legacy entries can be resolved.
    /// </summary>
    private readonly record struct TailHead(
        (uint BundleRefTableHash, Guid BundleRefTableGuid)[] BundleRefTables,
        Guid[] ChunkIds,
        (string NameHash, Guid ChunkId, uint BundleChunkOffset)[] Collectors);

    /// <summary>
    /// Holds the decompressed body, which is inflated on its own thread while the entries are parsed.
    /// </summary>
    private sealed unsafe partial class BodyPipeline : IDisposable {
        /// <summary>
        /// Native memory sized to the whole body. It is written only by the decompress task and
        /// freed in Dispose.
        /// </summary>
        private readonly byte* _buffer;
        private readonly int _size;
        private readonly Task _decompressTask;
        private readonly CancellationToken _cancellationToken;

        // Shared with the decompress task; written and read through Volatile.
        private long _bytesAvailable;
        /// <summary>
        /// Written before _bytesAvailable is forced to its maximum. A thread that sees the maximum
        /// through a Volatile read therefore also sees the error.
        /// </summary>
        private Exception? _error;

        /// <summary>
        /// Decompression starts wherever header reading left the stream, and it leaves the stream
        /// open because Read owns it.
        /// </summary>
        public BodyPipeline(FileStream compressedSource, int bodySize, CancellationToken cancellationToken) {
            _buffer = (byte*)NativeMemory.Alloc((nuint)bodySize);
            _size = bodySize;
            _cancellationToken = cancellationToken;

            _decompressTask = Task.Run(() => {
                try {
                    using ZstandardStream decompressStream = new(compressedSource, CompressionMode.Decompress, true);

                    int decompressedBytesTotal = 0;
                    // Reads slices of at most 4 MiB (1 << 22) straight into the native buffer.
                    // After each slice it publishes the running total, so other threads can tell
                    // how much of the body is ready.
                    while (decompressedBytesTotal < _size) {
                        _cancellationToken.ThrowIfCancellationRequested();

                        int read = decompressStream.Read(new(_buffer + decompressedBytesTotal,
                            Math.Min(1 << 22, _size - decompressedBytesTotal)));
                        // A stream that ends before BodySize bytes have been read counts as a
                        // broken cache.
                        if (read <= 0) {
                            throw new EndOfStreamException("Cache body ended early.");
                        }

                        decompressedBytesTotal += read;
                        Volatile.Write(ref _bytesAvailable, decompressedBytesTotal);
                    }
                }
                catch (Exception exception) {
                    // Failures, cancellation included, are stored instead of thrown. The byte
                    // count is then set to long.MaxValue so that it holds back no range any
                    // longer.
                    Volatile.Write(ref _error, exception);
                    Volatile.Write(ref _bytesAvailable, long.MaxValue);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Waits for the decompress task before freeing the buffer, since that task writes into it.
        /// The task catches its own failures, so waiting throws only if the task was cancelled
        /// before it began. The buffer is freed either way.
        /// </summary>
        public void Dispose() {
            try {
                _decompressTask.GetAwaiter().GetResult();
            }
            finally {
                NativeMemory.Free(_buffer);
            }
        }
    }

    /// <summary>
    /// Parses the blocks of a section in parallel, each block on its own reader and each entry into its own
    /// slot of the output.
    /// </summary>
    private static T[] ParseBlocks<T>(
        BodyPipeline body,
        CacheBlock[] blocks,
        ParallelOptions options,
        EntryParser<T> parseEntry,
        T[] entries) {
        // Each block writes only its own slots, from FirstIndex up to FirstIndex + Count, so no
        // locking is needed. Cancellation through options surfaces as OperationCanceledException.
        // The array that was passed in is returned, now filled.
        _ = Parallel.ForEach(blocks, options, block => {
            SpanReader reader = new(body.GetRange(block.Start, block.End));
            for (int i = 0; i < block.Count; i++) {
                entries[block.FirstIndex + i] = parseEntry(ref reader);
            }
        });

        return entries;
    }

    /// <summary>
    /// The reader is passed by ref, so the position one parser advances to carries over to the next
    /// entry of the block.
    /// </summary>
    private delegate T EntryParser<T>(ref SpanReader reader);

    /// <summary>
    /// A 7-bit encoded count followed by that many strings. Each string is interned, so equal type
    /// names share one instance across the process.
    /// </summary>
    private static string[] ParseTypeTable(ReadOnlySpan<byte> range) {
        SpanReader reader = new(range);
        int count = reader.Read7BitEncodedInt();

        string[] types = new string[count];
        for (int i = 0; i < count; i++) {
            types[i] = string.Intern(reader.ReadLengthPrefixedAsciiString());
        }

        return types;
    }

    private static EbxAssetEntry ParseEbxEntry(ref SpanReader reader, string[] ebxTypes) {
        // Object initializers assign in textual order, so the order of these reads is the field
        // order in the cache. Type is an index into the type table.
        EbxAssetEntry entry = new() {
            Name = reader.ReadLengthPrefixedAsciiString(),
            Sha1 = reader.ReadSha1Hash(),
            Size = (uint)reader.Read7BitEncodedInt(),
            OriginalSize = (uint)reader.Read7BitEncodedInt(),
            Type = ebxTypes[reader.Read7BitEncodedInt()],
            PartitionGuid = reader.ReadGuidLittleEndian(),
            AssetLocation = new() {
                Offset = (uint)reader.Read7BitEncodedInt(),
                InstallChunkPersistentIndex = reader.ReadUInt32LittleEndian(),
                CasFileNumber = reader.ReadByte(),
                InPatch = reader.ReadByte() != 0
            }
        };

        int bundlesCount = reader.Read7BitEncodedInt();
        int[] bundles = new int[bundlesCount];
        for (int i = 0; i < bundlesCount; i++) {
            bundles[i] = reader.Read7BitEncodedInt();
        }

        int dependencyCount = reader.Read7BitEncodedInt();
        // Dependencies are set only when there are some, while the bundle list is always set, even
        // when empty.
        if (dependencyCount > 0) {
            Guid[] dependencies = new Guid[dependencyCount];
            for (int i = 0; i < dependencyCount; i++) {
                dependencies[i] = reader.ReadGuidLittleEndian();
            }

            entry.SetDependencies(dependencies);
        }

        entry.SetBundles(bundles);
        return entry;
    }

    private static ResAssetEntry ParseResEntry(ref SpanReader reader) {
        ResAssetEntry entry = new() {
            Name = reader.ReadLengthPrefixedAsciiString(),
            Sha1 = reader.ReadSha1Hash(),
            Size = (uint)reader.Read7BitEncodedInt(),
            OriginalSize = (uint)reader.Read7BitEncodedInt(),
            ResRid = reader.ReadUInt64LittleEndian(),
            ResType = reader.ReadUInt32LittleEndian()
        };

        // Copied out of the span because the body buffer is freed once the read ends.
        entry.ResMeta = reader.ReadBytesSpan(16).ToArray();
        entry.AssetLocation = new() {
            Offset = (uint)reader.Read7BitEncodedInt(),
            InstallChunkPersistentIndex = reader.ReadUInt32LittleEndian(),
            CasFileNumber = reader.ReadByte(),
            InPatch = reader.ReadByte() != 0
        };

        int bundlesCount = reader.Read7BitEncodedInt();
        int[] bundles = new int[bundlesCount];
        for (int i = 0; i < bundlesCount; i++) {
            bundles[i] = reader.Read7BitEncodedInt();
        }

        entry.SetBundles(bundles);
        return entry;
    }

    private static ChunkAssetEntry ParseChunkEntry(ref SpanReader reader) {
        ChunkAssetEntry entry = new() {
            Id = reader.ReadGuidLittleEndian(),
            Size = (uint)reader.Read7BitEncodedInt()
        };

        uint offset = (uint)reader.Read7BitEncodedInt();
        uint installChunkPersistentIndex = reader.ReadUInt32LittleEndian();
        byte casFileNumber = reader.ReadByte();
        // Bit 0 of the flags gives InPatch. For example, 3 means in patch with the extra fields,
        // and 1 means in patch without them.
        byte flags = reader.ReadByte();

        entry.AssetLocation = new() {
            Offset = offset,
            InstallChunkPersistentIndex = installChunkPersistentIndex,
            CasFileNumber = casFileNumber,
            InPatch = (flags & 1) == 1
        };

        // The second flag bit marks the sha1, the logical range and the bundles as present.
        if ((flags & 2) != 0) {
            entry.Sha1 = reader.ReadSha1Hash();
            entry.LogicalOffset = (uint)reader.Read7BitEncodedInt();
            entry.LogicalSize = (uint)reader.Read7BitEncodedInt();

            int bundlesCount = reader.Read7BitEncodedInt();
            int[] bundles = new int[bundlesCount];
            for (int i = 0; i < bundlesCount; i++) {
                bundles[i] = reader.Read7BitEncodedInt();
            }

            entry.SetBundles(bundles);
        }

        return entry;
    }

    /// <summary>
    /// NameHash is always present, and Name is read only in the older format. CollectorIndex is a
    /// single byte, so at most 256 collectors can be referenced.
    /// </summary>
    private static LegacyRaw ParseLegacyEntry(ref SpanReader reader, bool newFormat) {
        ulong nameHash = reader.ReadUInt64LittleEndian();
        string? name = newFormat ? null : reader.ReadLengthPrefixedAsciiString();
        Sha1Hash sha1 = reader.ReadSha1Hash();
        uint offset = (uint)reader.Read7BitEncodedInt();
        uint size = (uint)reader.Read7BitEncodedInt();
        uint compressedStartOffset = (uint)reader.Read7BitEncodedInt();
        int chunkIndex = reader.Read7BitEncodedInt();
        byte collectorIndex = reader.ReadByte();
        return new LegacyRaw(nameHash, name, sha1, offset, size, compressedStartOffset, chunkIndex, collectorIndex);
    }

    /// <summary>
    /// Parses the tail from its start up to the legacy section. It reads the header's count of
    /// bundle ref pairs, then the type registry section, then the 7-bit-counted chunk ids and
    /// collectors. This runs only for a current cache, so the type registry section is read only
    /// then.
    /// </summary>
    private static TailHead ParseTailHead(ReadOnlySpan<byte> range, int bundleRefTableCount) {
        SpanReader reader = new(range);

        (uint, Guid)[] bundleRefTables = new (uint, Guid)[bundleRefTableCount];
        for (int i = 0; i < bundleRefTableCount; i++) {
            bundleRefTables[i] = (reader.ReadUInt32LittleEndian(), reader.ReadGuidLittleEndian());
        }

        // The type registry's cached section sits between the bundle refs and the chunk ids.
        TypeRegistry.ReadCache(ref reader);

        int chunkCount = reader.Read7BitEncodedInt();
        Guid[] chunkIds = new Guid[chunkCount];
        for (int i = 0; i < chunkCount; i++) {
            chunkIds[i] = reader.ReadGuidLittleEndian();
        }

        int collectorCount = reader.Read7BitEncodedInt();
        (string, Guid, uint)[] collectors = new (string, Guid, uint)[collectorCount];
        for (int i = 0; i < collectorCount; i++) {
            collectors[i] = (
                reader.ReadLengthPrefixedAsciiString(),
                reader.ReadGuidLittleEndian(),
                reader.ReadUInt32LittleEndian());
        }

        return new TailHead(bundleRefTables, chunkIds, collectors);
    }

    /// <summary>
    /// Flatten unwraps nested aggregates. TaskCanceledException counts as a cancellation because it
    /// derives from OperationCanceledException.
    /// </summary>
    private static bool AllCancelled(AggregateException aggregate) {
        foreach (Exception inner in aggregate.Flatten().InnerExceptions) {
            if (inner is not OperationCanceledException) {
                return false;
            }
        }

        return true;
    }
}
