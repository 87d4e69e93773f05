/*
 * Writes modded payloads into new CAS files, one catalog at a time or in parallel, then rewrites
 * collector Ebx and bundle reference tables and handles the folder work around the layout.
 * ApplyModsUsingCacheAsync finds the first free CAS file number for each install chunk and groups
 * the cached superbundles by catalog. For each group it builds a PayloadWritePlan, writes it
 * through a CatalogWriteContext, and then walks the group's superbundles, collecting file links
 * and new CAS files per group. The group results are merged in group order once every worker is
 * done. Rewritten Ebx and Res data is compressed and stored in _generatedAssets under its SHA1,
 * and the rest of the file reads bundle manifests through a shared handle pool, creates hard
 * links, and moves or deletes folders with retries.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IO;
using Modding.Utilities;
using Sdk;
using Sdk.BundleRefTable;
using Sdk.Compression;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;
using Sdk.Resources;
using Sdk.SuperBundles.Toc;
using Modding.Bundles;
using Serilog;

namespace Modding
{
    /// <summary>
    /// Executes the mods and creates a layout
    /// </summary>
    public sealed partial class ModExecutor : IDisposable
    {
        /// <summary>
        /// Copies vanilla CAS-file payloads selected by <paramref name="cache"/>, imports modded CAS-file
        /// records required for the selected records, and stages small Ebx, Res, and Chunk records with Bundles.
        /// Catalog groups are processed in parallel and preserve CAS-file and manifest ordering.
        /// </summary>
        private async Task ApplyModsUsingCacheAsync(
            ModdingCache cache,
            string modPath,
            List<FileLink> fileLinksToCreate,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(cache);
            ArgumentNullException.ThrowIfNull(modPath);
            ArgumentNullException.ThrowIfNull(fileLinksToCreate);

            // Awaited to completion before any catalog group starts, so the parallel workers below
            // never run alongside it.
            await PreprocessChunkFileManifestsAsync(cancellationToken).ConfigureAwait(false);

            // For each install chunk, probes Patch/Win32/<path>/cas_01.cas, cas_02.cas and so on
            // until a file is missing. The first missing number is where new CAS files start. For
            // example, if cas_01 and cas_02 exist, the start number is 3. Add throws if two
            // catalogs share the same install chunk path.
            var casFileStarts = new Dictionary<string, (uint, byte)>(_fs.Catalogs.Count);
            foreach (var (catalogIndex, installChunkPath) in _fs.Catalogs)
            {
                var fileNumber = (byte)1;
                var candidatePath = Path.Combine(_fs.BasePath, "Patch", "Win32/", installChunkPath, $"cas_{fileNumber:D2}.cas");
                while (File.Exists(candidatePath))
                {
                    fileNumber++;
                    candidatePath = Path.Combine(_fs.BasePath, "Patch", "Win32/", installChunkPath, $"cas_{fileNumber:D2}.cas");
                }

                casFileStarts.Add(installChunkPath, (catalogIndex, fileNumber));
            }

            // Grouping by InstallChunkPersistentIndex gives one group per catalog, so each worker
            // writes to its own set of CAS files.
            var catalogGroups = cache.SuperBundles
                .GroupBy(static sb => sb.InstallChunkPersistentIndex)
                .ToArray();
            // Only a capacity hint for each plan. Math.Max keeps the divisor at 1 or more when
            // there are no groups: 300 modified entries over 4 groups gives 75.
            var estimatedEntriesPerCatalog = (_modifiedEbx.Count + _modifiedRes.Count + _modifiedChunks.Count)
                / Math.Max(catalogGroups.Length, 1);
            // Indexed by group position, so the merge below keeps group order no matter which
            // worker finishes first.
            var results = new (List<FileLink> FileLinks, List<LayeredInstallChunkFileEntry> NewCasFiles)[catalogGroups.Length];
            // Without an SSD the degree is 1, so catalogs are written one after another instead of
            // competing for the disk.
            var maximumDegreeOfParallelism = IsSSD ? Environment.ProcessorCount : 1;
            await Parallel.ForAsync(0, catalogGroups.Length, new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = maximumDegreeOfParallelism
                }, async (index, ct) =>
                {
                    var catalogGroup = catalogGroups[index];
                    var catalogIndex = catalogGroup.Key;
                    // The group key is the catalog index, which selects the install chunk path
                    // and, through casFileStarts, the first new CAS file number.
                    var installChunkPath = _fs.Catalogs[catalogIndex];
                    var startFileNumber = casFileStarts[installChunkPath].Item2;
                    // The plan is built before the context because its Count is passed in when the
                    // context is created.
                    var payloadPlan = BuildPayloadWritePlan(catalogGroup, estimatedEntriesPerCatalog);
                    // The using declaration disposes the context when this iteration ends,
                    // including on an exception or cancellation.
                    using var writeContext = new CatalogWriteContext(
                        this,
                        catalogIndex,
                        installChunkPath,
                        startFileNumber,
                        payloadPlan.Count);
                    // All planned payloads are written before any superbundle of the group is
                    // processed below.
                    await writeContext.WritePayloadPlanAsync(payloadPlan, ct).ConfigureAwait(false);

                    var localFileLinks = new List<FileLink>();

                    foreach (var superBundle in catalogGroup)
                    {
                        // Checked between superbundles, so cancellation takes effect at
                        // superbundle boundaries within a group.
                        ct.ThrowIfCancellationRequested();

                        await ProcessSuperBundleAsync(
                                writeContext,
                                superBundle,
                                modPath,
                                localFileLinks,
                                ct)
                            .ConfigureAwait(false);
                    }

                    // Each worker writes only its own slot, so the array needs no lock.
                    results[index] = (localFileLinks, writeContext.NewCasFiles);
                })
                .ConfigureAwait(false);

            // The shared lists are filled only here, after the parallel loop, so they are never
            // touched by two workers at once.
            foreach (var (localFileLinks, localNewCasFiles) in results)
            {
                fileLinksToCreate.AddRange(localFileLinks);
                _newCasFilesForLayout.AddRange(localNewCasFiles);
            }
        }

        /// <summary>
        /// Builds one catalog's exact sorted CAS payload plan before the first CAS record is written.
        /// </summary>
        private PayloadWritePlan BuildPayloadWritePlan(
            IEnumerable<ModdingCache.SuperBundleData> superBundles,
            int estimatedCount)
        {
            // The plan collects every modified payload the catalog group will need, in the order
            // the superbundles and bundles are visited.
            var plan = new PayloadWritePlan(estimatedCount);

            foreach (var superBundle in superBundles)
            {
                // Added bundles belong only to target superbundles. An added bundle hash
                // contributes payloads only if it also has an entry in _modifiedBundles.
                if (superBundle.IsTarget
                    && _addedBundles.TryGetValue(superBundle.Hash, out var addedBundleHashes))
                {
                    foreach (var bundleHash in addedBundleHashes.Keys)
                    {
                        if (_modifiedBundles.TryGetValue(bundleHash, out var addedBundle))
                        {
                            AddBundlePayloads(plan, addedBundle);
                        }
                    }
                }

                // Chunks added to a TOC are planned only for the target superbundle that owns
                // them.
                if (superBundle.IsTarget
                    && _addedTocChunksBySuperBundle.TryGetValue(superBundle.Hash, out var addedTocChunks))
                {
                    foreach (var chunk in addedTocChunks.Values)
                    {
                        plan.Add(chunk.Common);
                    }
                }

                // Modified chunks that the superbundle references directly, outside any bundle.
                foreach (var chunkId in superBundle.Chunks)
                {
                    if (_modifiedChunks.TryGetValue(chunkId, out var chunkFileChunk))
                    {
                        plan.Add(chunkFileChunk.Common);
                    }
                }

                // Bundles stored in the superbundle pass false, so a modified bundle reference
                // table Res is still planned as an ordinary Res here.
                foreach (var bundle in superBundle.SbBundles)
                {
                    AddExistingBundlePayloads(plan, bundle, canRewriteBundleRefTable: false);
                }

                // CAS bundles pass true, so modified bundle reference tables are left out of the
                // plan. Any content added to the same bundle hash is planned after the bundle's
                // existing payloads.
                foreach (var bundle in superBundle.CasBundles)
                {
                    AddExistingBundlePayloads(
                        plan,
                        bundle,
                        canRewriteBundleRefTable: true);

                    if (_modifiedBundles.TryGetValue(bundle.Hash, out var addedBundle))
                    {
                        AddBundlePayloads(plan, addedBundle);
                    }
                }
            }

            // Called once, after the last Add and before the plan is handed to the writer.
            plan.Complete();
            return plan;
        }

        /// <summary>
        /// Adds the modified Ebx, Res and Chunk payloads of one existing bundle, filtering out
        /// entries that are produced another way.
        /// </summary>
        private void AddExistingBundlePayloads(
            PayloadWritePlan plan,
            ModdingCache.BundleData bundle,
            bool canRewriteBundleRefTable)
        {
            foreach (var ebxHash in bundle.EbxEntryHashes)
            {
                // Ebx named in _modifiedChunkFileCollectorEbxNames is not planned, even when it
                // has a modified entry.
                if (_modifiedEbx.TryGetValue(ebxHash, out var ebx)
                    && !_modifiedChunkFileCollectorEbxNames.Contains(ebx.Name))
                {
                    plan.Add(ebx.Common);
                }
            }

            foreach (var resHash in bundle.ResEntryHashes)
            {
                if (!_modifiedRes.TryGetValue(resHash, out var res))
                {
                    continue;
                }

                // With canRewriteBundleRefTable false, every modified Res is planned. With true, a
                // Res whose name is in _modifiedBrts is skipped and all other modified Res are
                // planned.
                if (!canRewriteBundleRefTable || !_modifiedBrts.ContainsKey(res.Name))
                {
                    plan.Add(res.Common);
                }
            }

            foreach (var chunkId in bundle.ChunkIds)
            {
                if (_modifiedChunks.TryGetValue(chunkId, out var chunk))
                {
                    plan.Add(chunk.Common);
                }
            }
        }

        /// <summary>
        /// Adds every Ebx, Res and Chunk of an added bundle without any filtering.
        /// </summary>
        private static void AddBundlePayloads(PayloadWritePlan plan, AddedBundle bundle)
        {
            foreach (var ebx in bundle.Ebx.Values)
            {
                plan.Add(ebx.Common);
            }

            foreach (var res in bundle.Res.Values)
            {
                plan.Add(res.Common);
            }

            foreach (var chunk in bundle.Chunks.Values)
            {
                plan.Add(chunk.Common);
            }
        }

        /// <summary>
        /// Rewrites a ChunkFileCollector Ebx asset to point its ChunkId to a generated Chunk's data
        /// </summary>
        /// <param name="collectorEbxData">The data of the ChunkFileCollector Ebx asset</param>
        /// <param name="ebxName">The Ebx asset's name</param>
        /// <returns>Returns a <see cref="EbxIndexEntry"/> that represents the new entry of the ChunkFileCollector Ebx asset in the CAS data</returns>
        private async Task<EbxIndexEntry?> RewriteChunkFileCollectorEbxAsync(Stream collectorEbxData, string ebxName)
        {
            // Parses the collector partition so that the manifest sizes of its chunk can be
            // replaced.
            using var ebxReader = BaseEbxPartitionReader.CreateReader(collectorEbxData, _fs, GameInfo.FrostbiteVersion);
            var partition = ebxReader.ReadPartition<EbxPartition>();
            // The dynamic member access binds at run time, so a primary instance without Manifest
            // or ChunkId fails with a binder exception, not a compile error.
            dynamic primaryInstance = partition.PrimaryInstance;
            dynamic manifest = primaryInstance.Manifest;
            var chunkId = (Guid)manifest.ChunkId;

            // A collector whose chunk was not modified yields null with a warning, so callers must
            // handle a null entry.
            if (!_modifiedChunks.ContainsKey(chunkId))
            {
                Log.Warning($"Chunk {chunkId} not found in modified chunks for {ebxName}");
                return null;
            }

            // The indexer throws KeyNotFoundException if no sizes were recorded for this collector
            // name.
            var (manifestSize, fixupSize) = _manifestSizesByCollectorEbxName[ebxName];
            manifest.DataSize = manifestSize;
            manifest.FixupSize = fixupSize;

            // If Manifest is a value type, dynamic handed back a boxed copy, and the new sizes
            // reach the instance only through this assignment.
            primaryInstance.Manifest = manifest;
            using var ebxDataStream = RecyclableMemoryStreamManager.GetStream();
            using (var writer = BaseEbxPartitionWriter.CreateWriter(ebxDataStream, _fs, GameInfo.FrostbiteVersion, leaveOpen: false))
            {
                writer.WritePartition(partition);

                // Copy EBX asset with new manifest data
                ebxDataStream.Position = 0;

                // The uncompressed length becomes OriginalSize. A length above uint range would be
                // truncated by the cast.
                ulong unmodifiedSize = (uint)ebxDataStream.Length;
                var modifiedData = Compression.CompressParallel(ebxDataStream, GameInfo, GameInfo.EbxCodecMethod, CompressionLevel.Level1);
                var modifiedSha1 = Sha1Hash.Create(modifiedData);
                // Keyed by SHA1, so identical output from two collectors occupies one entry. The
                // returned entry carries FileOffset -1 and is located through this hash.
                _generatedAssets[modifiedSha1] = modifiedData;

                return new EbxIndexEntry
                {
                    Name = ebxName,
                    Common = new CommonIndex
                    {
                        FileOffset = -1,
                        Length = modifiedData.Length,
                        Sha1 = modifiedSha1,
                        OriginalSize = (uint)unmodifiedSize
                    }
                };
            }
        }

        /// <summary>
        /// Adds bundle references and asset lookups to one bundle reference table, then returns a
        /// new Res entry for the recompressed table.
        /// </summary>
        private async Task<ResIndexEntry?> ApplyBrtModificationsAsync(
            MemoryStream bundleRefTableData,
            string resName,
            Dictionary<string, BundleRefTableAddition> brtModifications,
            ResIndexEntry currentBundleEntry)
        {
            var bundleRefTable = BundleRefTableReader.Read(bundleRefTableData, GameInfo.FrostbiteVersion);
            // Wardrobe tables reject additions with a null parent path, as checked below.
            var isWardrobeBrt = bundleRefTable.BrtName.EndsWith("_wardrobe_brt", StringComparison.OrdinalIgnoreCase);
            // The entry keyed by the empty string is the top-level container. If it is missing,
            // index 0 is used in its place.
            var bundleRefsBundleIndex = bundleRefTable.BundleRefs.TryGetValue(string.Empty, out var bundleRefsBundle)
                ? bundleRefsBundle.Index
                : 0;
            foreach (var (assetHash, addition) in brtModifications)
            {
                var bundlePath = addition.BundleRefPath;
                // Parent choice: a null path uses MaxParentBundleIndex (or throws for wardrobe
                // tables), an empty path uses the top-level container, and any other path looks up
                // or creates that parent.
                var parentBundleIndex = bundleRefTable.MaxParentBundleIndex;
                if (addition.ParentBundleRefPath == string.Empty)
                {
                    // References in the image folder are parsed as a child of the top-level BundleRefs container.
                    parentBundleIndex = bundleRefsBundleIndex;
                }
                else if (!string.IsNullOrEmpty(addition.ParentBundleRefPath))
                {
                    if (!bundleRefTable.BundleRefs.TryGetValue(addition.ParentBundleRefPath!, out var parentBundleRef))
                    {
                        // A new parent is placed under the top-level container and takes the next
                        // index. With 12 existing refs, it gets index 12.
                        parentBundleRef = new() { Path = addition.ParentBundleRefPath, ParentBundleIndex = bundleRefsBundleIndex, Index = bundleRefTable.BundleRefs.Count };
                        bundleRefTable.BundleRefs[addition.ParentBundleRefPath!] = parentBundleRef;
                    }
                    parentBundleIndex = parentBundleRef.Index;
                }
                else if (isWardrobeBrt)
                {
                    throw new InvalidOperationException($"Wardrobe BRT requires explicit ParentBundleRefPath for '{bundlePath}'.");
                }

                // Set parent bundle reference
                if (!bundleRefTable.BundleRefs.TryGetValue(bundlePath, out var parentBundle))
                {
                    // Index = Count assumes the existing indexes are 0..Count-1, so the new ref
                    // takes the next one.
                    parentBundle = new()
                    {
                        Path = bundlePath,
                        ParentBundleIndex = parentBundleIndex,
                        Index = bundleRefTable.BundleRefs.Count
                    };
                    bundleRefTable.BundleRefs[bundlePath] = parentBundle;
                }
                else if (parentBundle.ParentBundleIndex != parentBundleIndex)
                {
                    // An existing ref whose parent differs is replaced by a new BundleRef that
                    // keeps its Path and Index and changes only the parent.
                    var updatedParent = new BundleRef
                    {
                        Path = parentBundle.Path,
                        ParentBundleIndex = parentBundleIndex,
                        Index = parentBundle.Index
                    };
                    bundleRefTable.BundleRefs[bundlePath] = updatedParent;
                }

                // BundleRefOnly additions only make sure the bundle refs exist and add no asset
                // lookup.
                if (addition.BundleRefOnly)
                {
                    continue;
                }

                // Hashes only the part after the last '/' (or '\' if there is no '/'). For
                // example, "a/b/c" hashes "c". A trailing separator, as in "a/b/", hashes the
                // whole string.
                int slashIndex = assetHash.LastIndexOf('/');
                if (slashIndex < 0)
                    slashIndex = assetHash.LastIndexOf('\\');
                var hashInput = slashIndex >= 0 && slashIndex + 1 < assetHash.Length
                    ? assetHash[(slashIndex + 1)..]
                    : assetHash;
                ulong finalHash =  FnvHash.HashString64(hashInput);
                // A duplicate name hash is logged and the whole addition is skipped, including the
                // full path lookup below.
                if (!bundleRefTable.AssetLookups.TryAdd(finalHash,
                    new AssetLookup
                    {
                        Hash = finalHash,
                        BundleRefIndex = parentBundle.Index,
                        AssetPath = assetHash
                    }))
                {
                    Log.Warning($"Asset Lookup {finalHash} for asset {assetHash} already exists in BRT {resName}");
                    continue;
                }
                // Tables that use path and name also get a second lookup keyed by the 64-bit FNV
                // hash of the full asset path.
                if (bundleRefTable.AssetLookupUsesPathAndName)
                {
                    ulong fullHash = FnvHash.HashString64(assetHash);
                    if (!bundleRefTable.AssetLookups.TryAdd(fullHash,
                        new AssetLookup
                        {
                            Hash = fullHash,
                            BundleRefIndex = parentBundle.Index,
                            AssetPath = assetHash
                        }))
                    {
                        Log.Warning($"Asset Lookup {fullHash} for asset {assetHash} already exists in BRT {resName}");
                    }
                }
            }
            // The writer returns the serialized table along with the chunk count and total chunk
            // length that are recorded in ResMeta.
            var (brtData, brtChunkCount, brtTotalChunkLength) = BundleRefTableWriter.Write(bundleRefTable, GameInfo.FrostbiteVersion);

            using var newBundleRefTableData = new MemoryStream(brtData, writable: false);
            var modifiedData = Compression.CompressParallel(newBundleRefTableData, GameInfo, GameInfo.ResCodecMethod, CompressionLevel.Level1);
            var modifiedSha1 = Sha1Hash.Create(modifiedData);
            _generatedAssets[modifiedSha1] = modifiedData;

            // ResMeta holds 16 bytes: the chunk count as little-endian uint32 at offset 0, the
            // total chunk length at offset 4, and zeros after that.
            var resMeta = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(resMeta, (uint)brtChunkCount);
            BinaryPrimitives.WriteUInt32LittleEndian(resMeta.AsSpan(4), (uint)brtTotalChunkLength);
            // ResType and ResRid are kept from the current entry. OriginalSize is the uncompressed
            // table length.
            return new ResIndexEntry
            {
                Name = resName,
                ResType = currentBundleEntry.ResType,
                ResRid = currentBundleEntry.ResRid,
                ResMeta = resMeta,
                Common = new CommonIndex
                {
                    FileOffset = -1,
                    Length = modifiedData.Length,
                    OriginalSize = (uint)brtData.Length,
                    Sha1 = modifiedSha1,
                    AddBundleNameHashes64 = [],
                }
            };
        }

        /// <summary>
        /// Reads one bundle of bundleLength bytes at bundleOffset from a superbundle file through
        /// the pooled handle, then parses it. An empty file yields null.
        /// </summary>
        private ModExecutorBundleReader.SbBundleData? GetSbBundle(CasHandlePool casPool, string? superBundlePath, long bundleOffset, int bundleLength)
        {
            ArgumentNullException.ThrowIfNull(casPool);
            ArgumentNullException.ThrowIfNull(superBundlePath);

            if (bundleOffset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bundleOffset), bundleOffset, "Bundle offset cannot be negative.");
            }
            if (bundleLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bundleLength), bundleLength, "Bundle length cannot be negative.");
            }

            // Retrieve or open shared file handle
            var handle = casPool.GetHandle(superBundlePath);
            var fileLength = RandomAccess.GetLength(handle);
            if (fileLength == 0)
            {
                return null;
            }

            // Rent buffer from shared pool
            using var owner = MemoryPool<byte>.Shared.Rent(bundleLength);
            // Rent can return a larger buffer, so the memory is sliced to the exact bundle length
            // before reading.
            var buffer = owner.Memory.Slice(0, bundleLength);

            // Read bundle data
            var bytesRead = RandomAccess.Read(handle, buffer.Span, bundleOffset);
            if (bytesRead != bundleLength)
            {
                throw new IOException($"Partial read of bundle data: expected {bundleLength} bytes, got {bytesRead}.");
            }

            // Read bundle
            return ModExecutorBundleReader.ReadSbBundle(buffer.Span, GameInfo.FrostbiteVersion);
        }

        /// <summary>
        /// Reads a bundle manifest from a CAS file, skipping its 4-byte length prefix. Returns null
        /// if the CAS file is empty.
        /// </summary>
        private static ModExecutorBundleReader.CasBundleData? GetCasBundle(CasHandlePool casPool, MutableSuperBundleToc.InlineReadBundle inlineReadBundle)
        {
            ArgumentNullException.ThrowIfNull(casPool);
            ArgumentNullException.ThrowIfNull(inlineReadBundle);

            if (inlineReadBundle.ManifestSize < sizeof(uint))
            {
                throw new InvalidDataException("A CAS bundle manifest is smaller than its length prefix.");
            }

            // Retrieve or open shared file handle
            var handle = casPool.GetHandle(
                inlineReadBundle.InstallChunkPersistentIndex,
                inlineReadBundle.CasFileNumber,
                inlineReadBundle.InPatch);
            var fileLength = RandomAccess.GetLength(handle);
            if (fileLength == 0)
            {
                return null;
            }

            // With a ManifestSize of 100, this reads 96 bytes starting at ManifestOffset + 4. The
            // checked context throws OverflowException if the size does not fit in int.
            var bundleLength = checked((int)inlineReadBundle.ManifestSize - sizeof(int));

            // Rent buffer from shared pool
            using var owner = MemoryPool<byte>.Shared.Rent(bundleLength);
            var buffer = owner.Memory.Slice(0, bundleLength);

            // Read bundle data
            var bytesRead = RandomAccess.Read(handle, buffer.Span, inlineReadBundle.ManifestOffset + 4);
            if (bytesRead != bundleLength)
            {
                throw new IOException($"Partial read of bundle data: expected {bundleLength} bytes, got {bytesRead}.");
            }

            // Read bundle
            return ModExecutorBundleReader.ReadCasBundle(buffer.Span);
        }

        /// <summary>
        /// Retries a directory move after an IO or access error while the source still exists, for
        /// 7 attempts in all.
        /// </summary>
        internal static async Task MoveDirectoryWithRetryAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
        {
            var retry = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    Directory.Move(sourcePath, destinationPath);
                    break;
                }
                catch (Exception ex) when (retry < 6 && Directory.Exists(sourcePath) && ex is IOException or UnauthorizedAccessException)
                {
                    // Delays double each time: 15, 30, 60, 120, 240 and 480 ms, 945 ms in total
                    // across the six retries.
                    await Task.Delay(15 * (1 << retry), cancellationToken).ConfigureAwait(false);
                }
                retry++;
            }
        }

        /// <summary>
        /// Does nothing for an empty list. On an SSD the links are created on the thread pool,
        /// otherwise on the caller's thread.
        /// </summary>
        private async Task CreateFileLinksAsync(
            IReadOnlyList<FileLink> fileLinks,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(fileLinks);

            if (fileLinks.Count == 0)
            {
                return;
            }

            if (IsSSD)
            {
                await Task.Run(() => CreateFileLinks(fileLinks, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                CreateFileLinks(fileLinks, cancellationToken);
            }
        }

        /// <summary>
        /// Creates the links in list order. A failure other than a missing source stops the loop
        /// and leaves the earlier links in place.
        /// </summary>
        private static void CreateFileLinks(
            IReadOnlyList<FileLink> fileLinks,
            CancellationToken cancellationToken)
        {
            foreach (var fileLink in fileLinks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    HardLink.Create(fileLink.Source, fileLink.Destination);
                }
                catch when (!File.Exists(fileLink.Source))
                {
                    Log.Information("ModData file link refers to a source that doesn't exist: {File}", fileLink.Source);
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to create hard link from {Source} to {Destination}", fileLink.Source, fileLink.Destination);
                    throw new FileLinkException(ex);
                }

                // Success from Create is not trusted on its own. A missing destination is logged
                // and raised as FileLinkException.
                if (!File.Exists(fileLink.Destination))
                {
                    var exception = new IOException(
                        $"Hard link destination was not created: {fileLink.Destination}");
                    Log.Error(exception,
                        "Failed to create hard link from {Source} to {Destination}",
                        fileLink.Source,
                        fileLink.Destination);
                    throw new FileLinkException(exception);
                }
            }
        }

        /// <summary>
        /// Deletes recursively with up to MaxIOAttempts tries, off the caller's thread only on an
        /// SSD.
        /// </summary>
        private async Task DeleteDirectoryBestEffortAsync(string path)
        {
            if (IsSSD)
            {
                await Task.Run(Delete).ConfigureAwait(false);
            }
            else
            {
                Delete();
            }

            void Delete() => Utilities.IOUtil.DeleteDirectoryRecursiveWithRetry(path, MaxIOAttempts);
        }
    }
}
