/*
 * Builds a ModdingCache with two entries for every superbundle the FileSystem lists: one read from
 * the Patch folder and one from the Data folder. CreateCacheAsync first parses all Patch tables of
 * contents in parallel and collects the name of every bundle found there. It then parses the Data
 * tables of contents in parallel, dropping inline bundles whose names were already seen in Patch.
 * Bundles come either from a .sb file next to the .toc or from manifests stored inside CAS files.
 * Each becomes a BundleData of hashed asset names and chunk ids, and the finished entries are
 * sorted by install chunk index with Patch entries first.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Sdk;
using Sdk.BundleManifests;
using Sdk.Games;
using Sdk.SuperBundles;
using Sdk.SuperBundles.Toc;
using Sdk.Utils;

namespace Modding;

public sealed class ModdingCacheGenerator
{
    private readonly FileSystem _fs;
    private readonly GameInfo _gameInfo;

    /// <summary>
    /// Both arguments are required, so a null throws at construction rather than during the first
    /// cache build.
    /// </summary>
    public ModdingCacheGenerator(FileSystem fs, GameInfo gameInfo)
    {
        _fs = fs ?? throw new ArgumentNullException(nameof(fs));
        _gameInfo = gameInfo ?? throw new ArgumentNullException(nameof(gameInfo));
    }

    public async Task<ModdingCache> CreateCacheAsync(CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(_fs);

        var superBundleCount = _fs.SuperBundles.Count;

        // Build input list using FileSystem enumeration
        var results = new ModdingCache.SuperBundleData[superBundleCount * 2];

        var sbInputs = new List<(string name, uint hash, bool inPatch, uint installChunkPersistentIndex, int resultIndex)>(superBundleCount);
        var dataInputs = new List<(string name, uint hash, bool inData, uint installChunkPersistentIndex, int resultIndex)>(superBundleCount);
        var i = 0;
        foreach (var superBundle in _fs.SuperBundles)
        {
            var name = superBundle.Name;
            var hash = superBundle.NameHash;
            var installChunkPersistentIndex = superBundle.InstallChunkPersistentIndex;

            // Check if present in Patch and Data directories based on file existence
            var presentInPatch = File.Exists(Path.Join(_fs.BasePath, "Patch", "Win32/", name + ".toc"));
            var presentInData = File.Exists(Path.Join(_fs.BasePath, "Data", "Win32/", name + ".toc"));

            var inPatch = presentInPatch;
            // Data is the target only when no Patch copy exists. A superbundle in both folders
            // gets inPatch true and inData false, and one in neither folder gets both false.
            var inData = presentInData && !presentInPatch; // target base is Data when not in Patch

            // Each superbundle takes two consecutive result slots, the even one for the Patch pass
            // and the odd one for the Data pass. For example, the third superbundle gets slots 4
            // and 5, so parallel workers never write the same slot and need no locking.
            sbInputs.Add((name, hash, inPatch, installChunkPersistentIndex, i++));
            dataInputs.Add((name, hash, inData, installChunkPersistentIndex, i++));
        }

        // Parallel file parsing is capped at six workers, or fewer on machines with fewer cores.
        // The token makes both loops stop and throw on cancellation.
        var maxConcurrency = Math.Min(Environment.ProcessorCount, 6);
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxConcurrency,
            CancellationToken = cancellationToken
        };

        // Phase 1: Process all SB superbundles (collects patch bundle names)
        await Parallel.ForEachAsync(sbInputs, options,
            (input, ct) =>
            {
                // Phase 1 always passes inPatch true, so every superbundle is read from the Patch
                // folder, and the Patch-existence flag is stored only as isTarget.
                var sb = BuildSuperBundleData(input.name, input.hash, true, input.inPatch, input.installChunkPersistentIndex, ct);
                results[input.resultIndex] = sb;
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

        // Collect all bundle names that exist in Patch (superbundle-level + inline-level)
        var patchBundleNames = new HashSet<string>();
        // At this point only the even slots are filled and the odd ones are still null, hence the
        // null check. Every phase-1 entry has InPatch true, and one without a Patch .toc has no
        // bundles, so it adds nothing. The set is not changed after this loop, so phase 2 workers
        // only read it.
        foreach (var sb in results.Where(s => s != null && s.InPatch))
        {
            foreach (var b in sb.SbBundles)
                patchBundleNames.Add(b.Name);
            foreach (var b in sb.CasBundles)
                patchBundleNames.Add(b.Name);
        }

        // Phase 2: Process data SBs, skipping bundles already covered by Patch
        await Parallel.ForEachAsync(dataInputs, options,
            (input, ct) =>
            {
                // This has to run after patchBundleNames is complete. Inline bundles whose names
                // appear in it are left out of the Data entries.
                var sb = BuildDataSuperBundleDataSelective(input.name, input.hash, input.inData, input.installChunkPersistentIndex, patchBundleNames, ct);
                results[input.resultIndex] = sb;
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

        // Both builders return an object for every input, so no slot is null here. Entries sort by
        // install chunk index, and within one index the Patch entry comes before the Data entry.
        // OrderBy is stable, so any remaining ties keep slot order.
        var sorted = results.OrderBy(r => r.InstallChunkPersistentIndex).ThenBy(r => r.InPatch ? 0 : 1).ToArray();

        // Create new cache
        var cache = new ModdingCache(
            _fs.Base,
            _fs.Head,
            _fs.ExeChangelist,
            sorted);

        return cache;
    }

    /// <summary>
    /// Reads the Data .toc of one superbundle and returns an entry with InPatch false. Only inline,
    /// CAS-stored bundles whose names are absent from patchBundleNames are parsed, so sbBundles
    /// stays empty. A missing .toc gives an entry with no chunks and no bundles.
    /// </summary>
    private ModdingCache.SuperBundleData BuildDataSuperBundleDataSelective(string name, uint hash, bool isTarget, uint installChunkPersistentIndex, HashSet<string> patchBundleNames, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var chunkIds = Array.Empty<Guid>();
        var sbBundles = Array.Empty<ModdingCache.BundleData>();

        var tocPath = Path.Join(_fs.BasePath, "Data", "Win32/", name + ".toc");
        if (!File.Exists(tocPath))
        {
            return new ModdingCache.SuperBundleData(name, hash, false, isTarget, installChunkPersistentIndex, chunkIds, sbBundles, Array.Empty<ModdingCache.BundleData>());
        }

        using var tocStream = new FileStream(tocPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var toc = SuperBundleTocReader.Read(tocStream, _gameInfo);

        chunkIds = AllocateArray<Guid>(toc.Chunks.Length);
        var dci = 0;
        foreach (var c in toc.Chunks)
        {
            chunkIds[dci++] = c.Id;
        }

        // Grouping by install chunk, CAS file number and the per-bundle folder flag lets each CAS
        // file be opened once for all of its bundles. The folder flag is part of the key because
        // GetCasFilePath uses it to choose the file.
        var casFileNumberToBundles = toc.InlineReadBundles
            .Where(b => !patchBundleNames.Contains(b.Name))
            .GroupBy(b => (b.InstallChunkPersistentIndex, b.CasFileNumber, b.InPatch))
            .OrderBy(g => g.Key.InstallChunkPersistentIndex)
            .ThenBy(g => g.Key.CasFileNumber);

        var casBundlesData = new List<ModdingCache.BundleData>(toc.InlineReadBundles.Length);
        foreach (var group in casFileNumberToBundles)
        {
            var casFilePath = _fs.GetCasFilePath(group.Key.InstallChunkPersistentIndex, group.Key.CasFileNumber, group.Key.InPatch);
            // A missing or empty CAS file drops every bundle of its group instead of failing the
            // whole build.
            if (!File.Exists(casFilePath))
                continue;

            using var handle = File.OpenHandle(casFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
            var fileLength = RandomAccess.GetLength(handle);

            if (fileLength == 0)
                continue;

            // Bundles are visited by ascending manifest offset, so the reads move forward through
            // the file.
            foreach (var bundle in group.OrderBy(b => b.ManifestOffset))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first four bytes at ManifestOffset are a prefix and are skipped. For
                // example, a ManifestSize of 100 at offset 4096 reads 96 bytes from offset 4100. A
                // size of four or less leaves nothing to parse, so the bundle is skipped.
                var manifestSize = (int)bundle.ManifestSize - sizeof(uint);
                var readOffset = bundle.ManifestOffset + sizeof(uint);

                if (manifestSize <= 0)
                    continue;

                // Rent may return a larger block, so the memory is sliced to exactly manifestSize
                // before reading. The block goes back to the pool at the end of each iteration.
                using var memoryOwner = MemoryPool<byte>.Shared.Rent(manifestSize);
                var manifestMemory = memoryOwner.Memory[..manifestSize];

                var bytesRead = RandomAccess.Read(handle, manifestMemory.Span, readOffset);
                // A short read means the file ends before the recorded manifest does, and it
                // aborts the whole cache build.
                if (bytesRead != manifestSize)
                    throw new IOException("Partial read of bundle data.");

                var manifest = BundleManifestReader.Read(manifestMemory.Span);
                casBundlesData.Add(CreateBundleData(bundle.Name, manifest));
            }
        }

        return new ModdingCache.SuperBundleData(name, hash, false, isTarget, installChunkPersistentIndex, chunkIds, sbBundles, casBundlesData.ToArray());
    }

    /// <summary>
    /// Reads the Patch .toc when inPatch is true and the Data .toc otherwise; isTarget is only
    /// copied into the result. If the .toc is missing, the entry has no chunks and no bundles.
    /// </summary>
    private ModdingCache.SuperBundleData BuildSuperBundleData(string name, uint hash, bool inPatch, bool isTarget, uint installChunkPersistentIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var chunkIds = Array.Empty<Guid>();
        var sbBundles = Array.Empty<ModdingCache.BundleData>();
        var casBundles = Array.Empty<ModdingCache.BundleData>();

        if (inPatch)
        {
            var tocPath = Path.Join(_fs.BasePath, "Patch", "Win32/", name + ".toc");
            if (File.Exists(tocPath))
            {
                // load TOC (chunk IDs and SB bundle list)
                using var tocStream = new FileStream(tocPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var toc = SuperBundleTocReader.Read(tocStream, _gameInfo);

                // record chunk IDs early
                chunkIds = AllocateArray<Guid>(toc.Chunks.Length);
                var dci = 0;
                foreach (var c in toc.Chunks)
                {
                    chunkIds[dci++] = c.Id;
                }

                // If SB bundles exist in the TOC, read From SB file
                if (toc.Bundles.Length != 0 && toc.Bundles.Length != toc.InlineReadBundles.Length)
                {
                    var sbPath = Path.ChangeExtension(tocPath, ".sb");
                    var bundlesData = new ModdingCache.BundleData[toc.Bundles.Length];
                    var bundleIndex = 0;

                    // FileMode.Open throws if the .sb file is absent, so this path requires it to
                    // exist, whereas missing CAS files are skipped.
                    using var sbHandle = File.OpenHandle(sbPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
                    var sbLength = RandomAccess.GetLength(sbHandle);

                    if (sbLength > 0)
                    {
                        // Each bundle's bytes are read whole at its recorded offset, in ascending
                        // offset order, and parsed with the version from _gameInfo.
                        foreach (var b in toc.Bundles.OrderBy(b => b.Offset))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var bundleSize = (int)b.Size;
                            using var memoryOwner = MemoryPool<byte>.Shared.Rent(bundleSize);
                            var bundleMemory = memoryOwner.Memory;
                            var bundleBuffer = bundleMemory[..bundleSize];
                            
                            var bytesRead = RandomAccess.Read(sbHandle, bundleBuffer.Span, (long)b.Offset);

                            if (bytesRead != bundleSize)
                                throw new IOException("Partial read of bundle data.");

                            var parsed = SuperBundleReader.ReadBundle(bundleBuffer.Span, _gameInfo.FrostbiteVersion);

                            bundlesData[bundleIndex++] = CreateBundleData(b.Name, parsed);
                        }
                    }

                    // If the .sb file is empty, no bundle is read and bundleIndex stays zero, so
                    // the slice is empty. The early return leaves casBundles empty on this path.
                    sbBundles = bundlesData[..bundleIndex];
                    return new ModdingCache.SuperBundleData(name, hash, inPatch, isTarget, installChunkPersistentIndex, chunkIds, sbBundles, casBundles);
                }

                // Group inline bundles by (InstallChunkPersistentIndex, CasFileNumber) and parse manifests from CAS files
                var casFileNumberToBundles = toc.InlineReadBundles
                    .GroupBy(b => (b.InstallChunkPersistentIndex, b.CasFileNumber, b.InPatch))
                    .OrderBy(g => g.Key.InstallChunkPersistentIndex)
                    .ThenBy(g => g.Key.CasFileNumber);

                // This follows the same CAS manifest reading as the Data builder but with no name
                // filter, so every inline bundle of the Patch table is kept.
                var casBundlesData = new List<ModdingCache.BundleData>(toc.InlineReadBundles.Length);
                foreach (var group in casFileNumberToBundles)
                {
                    var casFilePath = _fs.GetCasFilePath(group.Key.InstallChunkPersistentIndex, group.Key.CasFileNumber, group.Key.InPatch);
                    if (!File.Exists(casFilePath))
                        continue;

                    using var handle = File.OpenHandle(casFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
                    var fileLength = RandomAccess.GetLength(handle);

                    if (fileLength == 0)
                        continue;

                    foreach (var bundle in group.OrderBy(b => b.ManifestOffset))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var manifestSize = (int)bundle.ManifestSize - sizeof(uint);
                        var readOffset = bundle.ManifestOffset + sizeof(uint); // skip the 4-byte offset prefix

                        if (manifestSize <= 0)
                            continue;

                        using var memoryOwner = MemoryPool<byte>.Shared.Rent(manifestSize);
                        var manifestMemory = memoryOwner.Memory[..manifestSize];

                        var bytesRead = RandomAccess.Read(handle, manifestMemory.Span, readOffset);

                        if (bytesRead != manifestSize)
                            throw new IOException("Partial read of bundle data.");

                        var manifest = BundleManifestReader.Read(manifestMemory.Span);
                        casBundlesData.Add(CreateBundleData(bundle.Name, manifest));
                    }
                }
                casBundles = casBundlesData.ToArray();
            }
        }
        else
        {
            // This branch is reached only when inPatch is false. It reads the Data .toc without
            // filtering by name.
            var tocPath = Path.Join(_fs.BasePath, "Data", "Win32/", name + ".toc");
            if (File.Exists(tocPath))
            {
                // load TOC (chunk IDs and SB bundle list)
                using var tocStream = new FileStream(tocPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var toc = SuperBundleTocReader.Read(tocStream, _gameInfo);

                // record chunk IDs early
                chunkIds = AllocateArray<Guid>(toc.Chunks.Length);
                var dci = 0;
                foreach (var c in toc.Chunks)
                {
                    chunkIds[dci++] = c.Id;
                }

                // Data superbundles are always CAS-only (no .sb files)
                // Group inline bundles by (InstallChunkPersistentIndex, CasFileNumber) and parse manifests from CAS files
                var casFileNumberToBundles = toc.InlineReadBundles
                    .GroupBy(b => (b.InstallChunkPersistentIndex, b.CasFileNumber, b.InPatch))
                    .OrderBy(g => g.Key.InstallChunkPersistentIndex)
                    .ThenBy(g => g.Key.CasFileNumber);

                var casBundlesData = new List<ModdingCache.BundleData>(toc.InlineReadBundles.Length);
                foreach (var group in casFileNumberToBundles)
                {
                    var casFilePath = _fs.GetCasFilePath(group.Key.InstallChunkPersistentIndex, group.Key.CasFileNumber, group.Key.InPatch);
                    if (!File.Exists(casFilePath))
                        continue;

                    using var handle = File.OpenHandle(casFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
                    var fileLength = RandomAccess.GetLength(handle);

                    if (fileLength == 0)
                        continue;

                    foreach (var bundle in group.OrderBy(b => b.ManifestOffset))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var manifestSize = (int)bundle.ManifestSize - sizeof(uint);
                        var readOffset = bundle.ManifestOffset + sizeof(uint); // skip the 4-byte offset prefix

                        if (manifestSize <= 0)
                            continue;

                        using var memoryOwner = MemoryPool<byte>.Shared.Rent(manifestSize);
                        var manifestMemory = memoryOwner.Memory[..manifestSize];

                        var bytesRead = RandomAccess.Read(handle, manifestMemory.Span, readOffset);

                        if (bytesRead != manifestSize)
                            throw new IOException("Partial read of bundle data.");

                        var manifest = BundleManifestReader.Read(manifestMemory.Span);
                        casBundlesData.Add(CreateBundleData(bundle.Name, manifest));
                    }
                }
                casBundles = casBundlesData.ToArray();
            }
        }

        return new ModdingCache.SuperBundleData(name, hash, inPatch, isTarget, installChunkPersistentIndex, chunkIds, sbBundles, casBundles);
    }

    /// <summary>
    /// Turns a parsed manifest into three arrays in the manifest's own order: 64-bit hashes of the
    /// ebx names, hashes of the res names, and the chunk ids. A hash of the bundle name is added
    /// alongside them.
    /// </summary>
    private static ModdingCache.BundleData CreateBundleData(string name, BundleManifest parsed)
    {
        var ebxHashes = AllocateArray<ulong>(parsed.EbxEntries.Length);
        for (var k = 0; k < ebxHashes.Length; k++)
        {
            ebxHashes[k] = AssetNameHash.Compute(parsed.EbxEntries[k].Name);
        }

        var resHashes = AllocateArray<ulong>(parsed.ResEntries.Length);
        for (var k = 0; k < resHashes.Length; k++)
        {
            resHashes[k] = AssetNameHash.Compute(parsed.ResEntries[k].Name);
        }

        var chunkIds2 = AllocateArray<Guid>(parsed.ChunkEntries.Length);
        for (var k = 0; k < chunkIds2.Length; k++)
        {
            chunkIds2[k] = parsed.ChunkEntries[k].Id;
        }

        return new ModdingCache.BundleData(name, ComputeBundleHash(name), ebxHashes, resHashes, chunkIds2);
    }

    private static T[] AllocateArray<T>(int length)
    {
        // Zero length returns the shared empty array. Otherwise the array is left uninitialized,
        // and every caller here writes each element before the array is used.
        return length == 0 ? [] : GC.AllocateUninitializedArray<T>(length);
    }

    private static ulong ComputeBundleHash(string name)
    {
        // Drops the first six characters, the length of "Win32/", without checking them, so the
        // name has to start with that prefix, and a name shorter than six characters throws. For
        // example, "Win32/UI/Menu" hashes the 14 bytes of "ui/menu".
        var nameSpan = name.AsSpan()["Win32/".Length..];
        // Names of up to 256 characters are lowercased into a stack buffer, and longer ones into a
        // heap array.
        Span<char> lcBuf = nameSpan.Length <= 256
            ? stackalloc char[256]
            : new char[nameSpan.Length];
        // ToLowerInvariant returns the number of characters written, which bounds the slice. The
        // UTF-16 code units are then hashed in memory byte order with 64-bit XXH3.
        return XxHash3.HashToUInt64(MemoryMarshal.AsBytes(lcBuf[..nameSpan.ToLowerInvariant(lcBuf)]));
    }
}
