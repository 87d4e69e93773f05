/*
 * Loads asset metadata for every super bundle by reading its patch TOC and then its data TOC,
 * registering bundles, assets and chunks in the asset manager. LoadAsync picks a parallelism level
 * from a drive check and calls ReadToc for each TOC that exists. ReadToc turns each newly
 * registered bundle into a BundleJob, reads and parses all jobs in parallel into an array indexed
 * by job, then applies the results on one thread in job order. CAS handles come from a pool that
 * is shared by all TOCs and disposed when loading ends. All work runs synchronously, and the
 * returned task is already complete.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Sdk.Assets;
using Sdk.Bundles;
using Sdk.IO;
using Sdk.SuperBundles;
using Sdk.SuperBundles.Toc;
using Serilog;

namespace Sdk.Managers;

public static class AssetLoader {
    public static Task LoadAsync(AssetManager assetManager, FileSystem fileSystem, CancellationToken cancellationToken) {
        using var casPool = new CasHandlePool(fileSystem);
        // If the drive check fails or throws, the drive is treated as an SSD. Only a confirmed
        // non-SSD drive gives a parallelism of 1, so its bundle reads run one at a time.
        var isSSD = true;
        try {
            var basePath = fileSystem.BasePath;
            // The first character of the base path is passed as the drive to check.
            if (!string.IsNullOrEmpty(basePath) && !SsdCheck.TryCheckSSD(basePath[0], out isSSD)) {
                isSSD = true;
            }
        } catch {
            isSSD = true;
        }

        var maxParallelism = isSSD ? Environment.ProcessorCount : 1;

        foreach (var superBundle in fileSystem.SuperBundles) {
            cancellationToken.ThrowIfCancellationRequested();

            // patch tocs
            var tocPath = Path.Join(fileSystem.BasePath, "Patch", "Win32/", superBundle.Name + ".toc");
            // Both TOCs of a super bundle register their bundles under this same index.
            var sbBundleIndex = fileSystem.GetSuperBundleIndex(superBundle.Name);

            if (Path.Exists(tocPath)) {
                ReadToc(tocPath, sbBundleIndex, fileSystem, assetManager, casPool, maxParallelism, cancellationToken);
            }

            // data tocs
            var tocPath2 = Path.Join(fileSystem.BasePath, "Data", "Win32/", superBundle.Name + ".toc");
            if (File.Exists(tocPath2)) {
                cancellationToken.ThrowIfCancellationRequested();
                ReadToc(tocPath2, sbBundleIndex, fileSystem, assetManager, casPool, maxParallelism, cancellationToken);
            }
        }

        return Task.CompletedTask;
    }

    private static void ReadToc(
        string tocPath,
        byte sbBundleIndex,
        FileSystem fileSystem,
        AssetManager assetManager,
        CasHandlePool casPool,
        int maxParallelism,
        CancellationToken cancellationToken = default) {
        List<BundleJob> jobs;
        Version frostbiteVersion;

        using var sbStream = new FileStream(tocPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var superBundleToc = SuperBundleTocReader.Read(sbStream, assetManager.GameInfo);
        frostbiteVersion = assetManager.GameInfo.FrostbiteVersion;

        jobs = new List<BundleJob>(superBundleToc.Bundles.Length + superBundleToc.InlineReadBundles.Length);

        SafeFileHandle sbHandle = null;
        try {
            // The .sb file is opened only when the TOC lists bundles and they are not all
            // inline-read bundles.
            if (superBundleToc.Bundles.Length != 0 && superBundleToc.Bundles.Length != superBundleToc.InlineReadBundles.Length) {
                sbHandle = File.OpenHandle(Path.ChangeExtension(tocPath, ".sb"), FileMode.Open, FileAccess.Read, FileShare.Read);
                // An empty .sb file produces no jobs from the TOC bundle list.
                if (RandomAccess.GetLength(sbHandle) != 0) {
                    foreach (var x in superBundleToc.Bundles) {
                        var name = x.Name.Substring("Win32/".Length);
                        // The six-character Win32/ prefix is stripped. The hash is XxHash3 with
                        // seed 0 over the UTF-16 bytes of the lower-cased name, so names that
                        // differ only in case hash the same.
                        var entry = new BundleEntry { Name = name, SuperBundleIndex = sbBundleIndex, NameHash = XxHash3.HashToUInt64(MemoryMarshal.AsBytes(name.ToLowerInvariant().AsSpan()), 0) };
                        if (assetManager.InternalAddBundle(entry)) {
                            // BundleCount - 1 is used as the id of the bundle just added. The
                            // checked casts throw OverflowException instead of truncating the
                            // offset or the size.
                            jobs.Add(new BundleJob(assetManager.BundleCount - 1, sbHandle, checked((long)x.Offset), checked((int)x.Size)));
                        }
                    }
                }
            }

            foreach (var x in superBundleToc.InlineReadBundles) {
                // An inline-read bundle whose CAS file is missing is skipped before it is
                // registered.
                if (!File.Exists(fileSystem.GetCasFilePath(x.InstallChunkPersistentIndex, x.CasFileNumber, x.InPatch))) {
                    continue;
                }

                var name = x.Name.Substring("Win32/".Length);
                var entry = new BundleEntry { Name = name, SuperBundleIndex = sbBundleIndex, NameHash = XxHash3.HashToUInt64(MemoryMarshal.AsBytes(name.ToLowerInvariant().AsSpan()), 0) };
                if (!assetManager.InternalAddBundle(entry)) {
                    continue;
                }

                // The manifest starts with a 4-byte length prefix, which the job skips. For
                // example, offset 1000 and size 260 read 256 bytes starting at 1004.
                if (x.ManifestSize < sizeof(uint)) {
                    throw new InvalidDataException("A CAS bundle manifest is smaller than its length prefix.");
                }

                var casHandle = casPool.GetHandle(x.InstallChunkPersistentIndex, x.CasFileNumber, x.InPatch);
                jobs.Add(new BundleJob(assetManager.BundleCount - 1, casHandle, x.ManifestOffset + sizeof(uint), checked((int)x.ManifestSize - sizeof(uint)), x.Entries));
            }

            cancellationToken.ThrowIfCancellationRequested();

            var parsed = new BundleManifests.BundleManifest[jobs.Count];
            // Each worker writes only its own slot of parsed, so the array needs no locking.
            Parallel.For(0, jobs.Count, new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = maxParallelism }, idx => {
                var job = jobs[idx];
                // The rented block may be larger than requested, so it is sliced to the exact job
                // length. A short read throws instead of parsing incomplete data.
                using var owner = MemoryPool<byte>.Shared.Rent(job.Length);
                var buffer = owner.Memory[..job.Length];
                if (RandomAccess.Read(job.Handle, buffer.Span, job.Offset) != job.Length) {
                    throw new IOException("Partial read of bundle data.");
                }

                try {
                    // Jobs with inline-read entries use the TOC bundle parser. Jobs from the .sb
                    // file use the super bundle reader.
                    parsed[idx] = job.InlineReadEntries != null
                        ? SuperBundleTocBundleProcessor.ParseBundle(buffer.Span, job.InlineReadEntries)
                        : SuperBundleReader.ReadBundle(buffer.Span, frostbiteVersion, patchOnly: false);
                } catch (Exception e) when (e is not OperationCanceledException) {
                    Log.Error(e, "Invalid bundle data in TOC {TOC} at offset {Offset}, length {Length}.", tocPath, job.Offset, job.Length);
                    throw;
                }
            });

            // Results are applied in job order on one thread, so the asset manager sees the same
            // sequence regardless of thread timing.
            for (var jobIndex = 0; jobIndex < jobs.Count; jobIndex++) {
                var manifest = parsed[jobIndex];
                var bundleId = jobs[jobIndex].BundleId;
                foreach (var x in manifest.EbxEntries) {
                    assetManager.AddOrUpdateEbxEntry(x, bundleId);
                }

                foreach (var x in manifest.ResEntries) {
                    assetManager.AddOrUpdateResEntry(x, bundleId);
                }

                foreach (var x in manifest.ChunkEntries) {
                    assetManager.AddOrUpdateChunkEntry(x, bundleId);
                }
            }
        } finally {
            // Only the .sb handle is closed here. CAS handles stay open in the pool for later
            // TOCs.
            sbHandle?.Dispose();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // An unknown chunk is added. A known chunk is overwritten in place, unless the existing
        // one is in the patch and the new one is not. For example, after the patch TOC, a data TOC
        // chunk with the same id leaves the patch entry unchanged.
        foreach (var chunk in superBundleToc.Chunks) {
            var assetChunk = assetManager.GetChunkEntry(chunk.Id);
            if (assetChunk == null) {
                assetManager.InternalAddChunk(chunk);
            } else {
                if (assetChunk.AssetLocation.InPatch) {
                    if (!chunk.AssetLocation.InPatch) {
                        continue;
                    }
                }

                assetChunk.Id = chunk.Id;
                assetChunk.Size = chunk.Size;
                assetChunk.AssetLocation = chunk.AssetLocation;
            }
        }
    }

    /// <summary>
    /// Describes one byte range to read and parse: the handle, the offset and length, and the
    /// bundle id that receives the parsed entries. InlineReadEntries is null for bundles read from
    /// the .sb file.
    /// </summary>
    private readonly struct BundleJob {
        public BundleJob(int bundleId, SafeFileHandle handle, long offset, int length, SuperBundleTocInlineReadBundleEntry[] inlineReadEntries = null) {
            BundleId = bundleId;
            Handle = handle;
            Offset = offset;
            Length = length;
            InlineReadEntries = inlineReadEntries;
        }

        public int BundleId { get; }
        public SafeFileHandle Handle { get; }
        public long Offset { get; }
        public int Length { get; }
        public SuperBundleTocInlineReadBundleEntry[] InlineReadEntries { get; }
    }
}
