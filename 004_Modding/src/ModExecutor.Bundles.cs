/*
 * Builds one superbundle of the mod's data folder, writing changed and new assets into CAS
 * archives and rewriting the .toc and .sb index files that point at them. BuildBundleAsync runs
 * fixed phases in order: brand-new bundles, chunks listed only in the toc, toc chunks that appear
 * in superbundle chunk lists, bundles stored in the .sb, and bundles whose manifests live inline
 * in CAS. The parsed toc, each parsed bundle and each inline-read bundle are loaded lazily, at
 * most once, and shared by later phases. If nothing was written, the original .toc, and for patch
 * superbundles the .sb, are queued as links instead of being copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IO;
using Modding.Bundles;
using Modding.Utilities;
using Sdk.BundleRefTable;
using Sdk.DbObject;
using Sdk.IO;
using Sdk.Managers;
using Sdk.Utilities;
using Serilog;
using Sdk;
using Sdk.Games;
using Sdk.SuperBundles;
using Sdk.SuperBundles.Toc;

namespace Modding;

public sealed partial class ModExecutor : IDisposable {
    /// <summary>
    /// The caller collects FileLink entries in fileLinksToCreate. ctx provides the CAS writer that
    /// every new or changed asset goes through. Cancellation is checked between phases, so a
    /// cancelled build stops at a phase boundary or inside one of the awaited writes.
    /// </summary>
    private async Task BuildBundleAsync(CancellationToken cancellationToken, string modPath, GameModifiedSuperBundle superBundle, List<FileLink> fileLinksToCreate, IndexContext? ctx) {
        bool anyFileCreated = false;
        bool anySbFileWritten = false;
        bool anyBundleAdded = false;
        var installChunkPersistentIndex = ctx.InstallChunkPersistentIndex;
        _ = ctx.CatalogName;

        // The source toc comes from the Patch or Data folder, depending on InPatch. A superbundle
        // without a toc on disk is skipped entirely, and no link is queued for it.
        string tocFilePath = Path.Join(_fs.BasePath, superBundle.InPatch ? "Patch" : "Data", "Win32/", $"{superBundle.Name}.toc");
        if (!File.Exists(tocFilePath))
            return;

        string sbFilePath = Path.ChangeExtension(tocFilePath, ".sb");

        // The output toc mirrors the source folder layout under modPath.
        string linkedTocPath = Path.Combine(
            modPath,
            superBundle.InPatch ? "Patch" : "Data",
            "Win32/",
            $"{superBundle.Name}.toc");
        // The output .sb path is always under Patch, whatever InPatch is. The final linking step
        // also only handles patch superbundles.
        string linkedSbPath = Path.Combine(modPath, "Patch", "Win32/", $"{superBundle.Name}.sb");

        // The pool is handed to every GetTocFile call and is disposed when the method returns.
        using var casPool = new CasHandlePool(_fs);
        // Stays null until some phase needs the toc. Every later use goes through ??=, so the file
        // is parsed at most once. If it is still null at the end, nothing changed and the toc is
        // linked rather than rewritten.
        MutableSuperBundleToc? parsedTocFile = null;
        cancellationToken.ThrowIfCancellationRequested();

        // Only target superbundles receive brand-new bundles. Capacity is reserved for all of them
        // up front, even though empty ones are skipped below.
        if (superBundle.IsTarget && _addedBundles.TryGetValue(superBundle.Hash, out var addedBundles)) {
            parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath);
            parsedTocFile.Bundles.EnsureCapacity(parsedTocFile.Bundles.Count + addedBundles.Count);
            parsedTocFile.InlineReadBundles.EnsureCapacity(parsedTocFile.InlineReadBundles.Count + addedBundles.Count);
            anyBundleAdded = true;

            foreach ((ulong bundleHash, string bundleName) in addedBundles) {
                // A bundle is skipped with a warning when it has no AddedBundle record, or when
                // that record holds no EBX, res or chunk.
                if (!_modifiedBundles.TryGetValue(bundleHash, out AddedBundle addedBundle) ||
                    (addedBundle.Ebx.Count == 0 && addedBundle.Res.Count == 0 && addedBundle.Chunks.Count == 0)) {
                    Log.Warning($"Added bundle {bundleName} has no assets to add, skipping");
                    continue;
                }

                // We need to write all assets in this Bundle to an InlineReadBundle
                int assetCount = addedBundle.Ebx.Count + addedBundle.Res.Count + addedBundle.Chunks.Count;
                // Entries are added in the order EBX, then res, then chunks. BundleManifestWriter
                // receives the same three arrays in that order below, so the manifest lists and
                // the entry list line up one to one.
                var inlineReadBundleEntries = new List<MutableSuperBundleToc.InlineReadBundleEntry>(assetCount);

                // write the Ebx
                EbxIndexEntry[] ebxEntries = addedBundle.Ebx.Values.ToArray();
                foreach (EbxIndexEntry ebxEntry in ebxEntries) {
                    MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = new();
                    // WriteModifiedAssetAsync writes the asset data and fills the location fields
                    // of the new entry it is given.
                    await ctx.WriteModifiedAssetAsync(ebxEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);
                    inlineReadBundleEntries.Add(inlineReadBundleEntry);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // write the Res
                ResIndexEntry[] resEntries = addedBundle.Res.Values.ToArray();
                foreach (ResIndexEntry resEntry in resEntries) {
                    MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = new();
                    await ctx.WriteModifiedAssetAsync(resEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);
                    inlineReadBundleEntries.Add(inlineReadBundleEntry);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Write the Chunks
                ChunkIndexEntry[] chunkEntries = addedBundle.Chunks.Values
                    .OrderBy(static c => c.Id, Comparer<Guid>.Create(CompareGuidByRawBytes))
                    .ToArray();
                Dictionary<Guid, ulong> chunkH64ById = new(chunkEntries.Length);
                foreach (ChunkIndexEntry chunkEntry in chunkEntries) {
                    MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = new();
                    await ctx.WriteAddedBundleChunkAsync(chunkEntry, inlineReadBundleEntry).ConfigureAwait(false);
                    inlineReadBundleEntries.Add(inlineReadBundleEntry);
                    // Assigning through the indexer means a repeated Id overwrites the earlier
                    // value instead of throwing. The map is handed to
                    // BuildChunkMetaForFinalEntries together with the sorted chunks.
                    chunkH64ById[chunkEntry.Id] = chunkEntry.H32;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // write the Manifest
                using RecyclableMemoryStream ms = RecyclableMemoryStreamManager.GetStream();
                // The first 4 bytes of the stream are skipped, and the manifest is written from
                // offset 4. For a 100-byte manifest the stream ends at 104, sbManifestSize is 100
                // and totalWriteSize is 104. Only bytes from manifestStart onward are copied,
                // after a separate 4-byte size prefix.
                ms.Position = 4;
                long manifestStart = ms.Position;
                DbObject chunkMetaDbObject = BuildChunkMetaForFinalEntries(chunkEntries, chunkH64ById);
                BundleManifestWriter.Write(ms, ebxEntries, resEntries, chunkEntries, chunkMetaDbObject);
                uint sbManifestSize = (uint)(ms.Position - manifestStart);
                int totalWriteSize = (int)sbManifestSize + 4;

                // Writer.Position, CasFileNumber and InPatch are all read after this call. The
                // recorded manifest location therefore matches the writer state this call leaves
                // behind.
                ctx.EnsureCasWriter(totalWriteSize);

                long writeOffset = ctx.Writer.Position;
                // The size prefix is big-endian and counts only the manifest bytes, not the prefix
                // itself.
                ctx.Writer.WriteUInt32BigEndian(sbManifestSize);

                ms.Position = manifestStart;
                await ms.CopyToAsync(ctx.Writer.BaseStream, cancellationToken).ConfigureAwait(false);

                // Size and Offset stay zero on the toc bundle. The manifest's location is recorded
                // on the InlineReadBundle below.
                MutableSuperBundleToc.Bundle bundle = new MutableSuperBundleToc.Bundle {
                    Name       = "Win32/".ToLowerInvariant() + bundleName,
                    NameOffset = 0,
                    Size       = 0,
                    Offset     = 0,
                    Flags      = SuperBundleTocBundleFlags.GEN_IS_ADDED,
                };

                MutableSuperBundleToc.InlineReadBundle inlineReadBundle = new() {
                    Bundle                     = bundle,
                    InstallChunkPersistentIndex = installChunkPersistentIndex,
                    CasFileNumber               = ctx.CasFileNumber,
                    InPatch                     = ctx.InPatch,
                    ManifestSize                = sbManifestSize + 4,
                    ManifestOffset              = (uint)writeOffset,
                    Entries                     = inlineReadBundleEntries,
                };

                parsedTocFile.AddBundle(bundle);
                parsedTocFile.AddInlineReadBundle(inlineReadBundle);
                anyFileCreated = true;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // check for changed chunks (toc only)
        if (superBundle.IsTarget && _addedTocChunksBySuperBundle.TryGetValue(superBundle.Hash, out Dictionary<Guid, ChunkIndexEntry>? tocChunks)) {
            parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath);
            parsedTocFile.Chunks.EnsureCapacity(parsedTocFile.Chunks.Count + tocChunks.Count);
            foreach ((Guid key, ChunkIndexEntry value) in tocChunks) {
                // The load-plan flag value depends only on whether the game's Frostbite version is
                // older than V2022_2_1.
                byte loadPlanFlags = GameInfo.FrostbiteVersion < FrostbiteVersions.V2022_2_1
                    ? (byte)0x01
                    : (byte)0x80;

                // The chunk starts with zeroed location fields. WriteModifiedChunkAsync fills them
                // in, and only then is the chunk added to the toc.
                MutableSuperBundleToc.Chunk chunk = new(key, false, 0, 0, 0, 0) { LoadPlanFlags = loadPlanFlags };
                await ctx.WriteModifiedChunkAsync(value.Common, chunk).ConfigureAwait(false);
                parsedTocFile.AddChunk(chunk);
                anyFileCreated = true;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // check for changed chunks (from SBs)
        foreach (Guid chunkId in superBundle.Chunks) {
            if (!_modifiedChunks.TryGetValue(chunkId, out ChunkIndexEntry value))
                continue;

            MutableSuperBundleToc.Chunk chunk = GetChunk(chunkId, parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath));
            await ctx.WriteModifiedChunkAsync(value.Common, chunk).ConfigureAwait(false);
            anyFileCreated = true;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // check for changed EBX, Res & Chunks (SBs)
        foreach (ModdingCache.BundleData cacheSbBundle in superBundle.SbBundles) {
            bool anyModifiedEntry = false;
            ModExecutorBundleReader.SbBundleData? parsedSbBundleData = null;

            for (int i = 0; i < cacheSbBundle.EbxEntryHashes.Length; i++) {
                ulong ebxHash = cacheSbBundle.EbxEntryHashes[i];

                // check for changes
                if (!_modifiedEbx.TryGetValue(ebxHash, out EbxIndexEntry modifiedEbxEntry))
                    continue;

                parsedSbBundleData ??= GetParsedSbBundle(superBundle, cacheSbBundle);
                // Index i is shared between the cached hash arrays and the parsed entry and
                // load-plan lists, so they must keep the same order.
                EbxIndexEntry ebxIndexEntry = parsedSbBundleData.EbxEntries[i];

                string ebxName = ebxIndexEntry.Name;
                // A hash match alone is not enough. If the names differ, the original entry is
                // left untouched.
                if (!string.Equals(modifiedEbxEntry.Name, ebxName, StringComparison.Ordinal))
                    continue;

                LoadPlanEntry loadPlanEntry = parsedSbBundleData.EbxLoadPlanEntries[i];

                // rewrite chunk file collector
                if (_modifiedChunkFileCollectorEbxNames.Contains(ebxName)) {
                    string casFilePath = _fs.GetCasFilePath(loadPlanEntry.InstallChunkPersistentIndex, loadPlanEntry.CasFileNumber, loadPlanEntry.InPatch);
                    using ResourceData ebxResourceData = ResourceManager.GetResourceData(casFilePath, loadPlanEntry.Offset, loadPlanEntry.Size, true, 0, (int)loadPlanEntry.Size);

                    if (await RewriteChunkFileCollectorEbxAsync(ebxResourceData, ebxName).ConfigureAwait(false) is not { } modifiedEntry)
                        continue;

                    modifiedEbxEntry = modifiedEntry;
                }

                // The returned load-plan entry replaces the original, so the rewritten .sb points
                // at the new CAS location.
                LoadPlanEntry modifiedLoadPlanEntry = await ctx.WriteModifiedLoadPlanEntryAsync(modifiedEbxEntry.Common).ConfigureAwait(false);

                parsedSbBundleData.EbxLoadPlanEntries[i] = modifiedLoadPlanEntry;
                parsedSbBundleData.EbxEntries[i] = modifiedEbxEntry;

                anyModifiedEntry = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            for (int i = 0; i < cacheSbBundle.ResEntryHashes.Length; i++) {
                ulong resHash = cacheSbBundle.ResEntryHashes[i];

                // check for changes
                if (!_modifiedRes.TryGetValue(resHash, out ResIndexEntry modifiedResEntry))
                    continue;

                parsedSbBundleData ??= GetParsedSbBundle(superBundle, cacheSbBundle);
                ResIndexEntry resIndexEntry = parsedSbBundleData.ResEntries[i];

                string resName = resIndexEntry.Name;
                if (!string.Equals(modifiedResEntry.Name, resName, StringComparison.Ordinal))
                    continue;

                // keep the original resType + resRid
                if (modifiedResEntry.Common.AddBundleNameHashes64.Length == 0) {
                    modifiedResEntry.ResType = resIndexEntry.ResType;
                    modifiedResEntry.ResRid = resIndexEntry.ResRid;
                }

                LoadPlanEntry modifiedLoadPlanEntry = await ctx.WriteModifiedLoadPlanEntryAsync(modifiedResEntry.Common).ConfigureAwait(false);

                parsedSbBundleData.ResLoadPlanEntries[i] = modifiedLoadPlanEntry;
                parsedSbBundleData.ResEntries[i] = modifiedResEntry;

                anyModifiedEntry = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            for (int i = 0; i < cacheSbBundle.ChunkIds.Length; i++) {
                Guid chunkId = cacheSbBundle.ChunkIds[i];

                // check for changes
                if (!_modifiedChunks.TryGetValue(chunkId, out ChunkIndexEntry chunkIndexEntry))
                    continue;

                parsedSbBundleData ??= GetParsedSbBundle(superBundle, cacheSbBundle);
                // Chunks have no name check. Any chunk id found in _modifiedChunks is replaced.
                LoadPlanEntry modifiedLoadPlanEntry = await ctx.WriteModifiedLoadPlanEntryAsync(chunkIndexEntry.Common).ConfigureAwait(false);

                parsedSbBundleData.ChunkLoadPlanEntries[i] = modifiedLoadPlanEntry;
                parsedSbBundleData.ChunkEntries[i] = chunkIndexEntry;

                anyModifiedEntry = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (anyModifiedEntry) {
                // we don't want to copy the .sb if it exists
                try {
                    // The original .sb is copied to the mod path only once per build. Later
                    // bundles append to that copy.
                    if (!File.Exists(linkedSbPath)) {
                        string? dir = Path.GetDirectoryName(linkedSbPath);
                        if (!string.IsNullOrEmpty(dir)) {
                            Directory.CreateDirectory(dir);
                        }

                        File.Copy(sbFilePath, linkedSbPath);
                    }
                }
                catch (IOException ex) {
                    Log.Error(ex, $"Failed to copy {sbFilePath} to {linkedSbPath}");
                    throw;
                }

                using FileStream modifiedSbFileStream = File.Open(linkedSbPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                // The rewritten bundle is appended at the end of the file. Its old bytes stay in
                // the copy, but nothing points to them once the toc entry below is updated.
                modifiedSbFileStream.Position = modifiedSbFileStream.Length;

                ModExecutorBundleReader.SbBundleData finalSbBundleData = parsedSbBundleData ??= GetParsedSbBundle(superBundle, cacheSbBundle);

                long dataOffset = modifiedSbFileStream.Position;
                SuperBundleWriter.Write(
                    modifiedSbFileStream,
                    GameInfo.FrostbiteVersion,
                    finalSbBundleData.EbxEntries,
                    finalSbBundleData.ResEntries,
                    finalSbBundleData.ChunkEntries,
                    finalSbBundleData.ChunkMeta,
                    finalSbBundleData.EbxLoadPlanEntries,
                    finalSbBundleData.ResLoadPlanEntries,
                    finalSbBundleData.ChunkLoadPlanEntries);
                int dataLength = (int)(modifiedSbFileStream.Position - dataOffset);

                MutableSuperBundleToc tocData = parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath);
                // The toc bundle is looked up by the cached bundle name and repointed at the
                // appended data. For example, if the data is written at offset 5000 and is 1200
                // bytes long, Offset becomes 5000 and Size becomes 1200.
                MutableSuperBundleToc.Bundle bundle = tocData.Bundles[cacheSbBundle.Name];
                bundle.Size = (uint)dataLength;
                bundle.Offset = (ulong)dataOffset;

                anySbFileWritten = true;
                anyFileCreated = true;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // check for changed EBX, Res & Chunks (Cas)
        foreach (ModdingCache.BundleData cacheCasBundle in superBundle.CasBundles) {
            bool anyModifiedEntry = false;
            AddedBundle? appendedBundle = null;
            MutableSuperBundleToc.InlineReadBundle? cachedInlineReadBundle = null;
            ModExecutorBundleReader.CasBundleData? parsedCasBundle = null;

            for (int i = 0; i < cacheCasBundle.EbxEntryHashes.Length; i++) {
                ulong ebxHash = cacheCasBundle.EbxEntryHashes[i];

                // check for changes
                if (!_modifiedEbx.TryGetValue(ebxHash, out EbxIndexEntry modifiedEbxEntry))
                    continue;

                parsedCasBundle ??= GetParsedCasBundle(superBundle, cacheCasBundle);
                EbxIndexEntry ebxIndexEntry = parsedCasBundle.EbxEntries[i];

                string ebxName = ebxIndexEntry.Name;
                if (!string.Equals(modifiedEbxEntry.Name, ebxName, StringComparison.Ordinal))
                    continue;

                // The inline-read bundle is looked up once per CAS bundle and cached. Entry i is
                // overwritten in place with the new asset location.
                MutableSuperBundleToc.InlineReadBundle inlineReadBundle = cachedInlineReadBundle ??= GetInlineReadBundle(parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath), cacheCasBundle);
                MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = inlineReadBundle.Entries[i];

                // rewrite chunk file collector
                if (_modifiedChunkFileCollectorEbxNames.Contains(ebxName)) {
                    string casFilePath = _fs.GetCasFilePath(inlineReadBundleEntry.InstallChunkPersistentIndex, inlineReadBundleEntry.CasFileNumber, inlineReadBundleEntry.InPatch);
                    using ResourceData ebxResourceData = ResourceManager.GetResourceData(casFilePath, inlineReadBundleEntry.Offset, inlineReadBundleEntry.Size, true, 0, (int)inlineReadBundleEntry.Size);

                    if (await RewriteChunkFileCollectorEbxAsync(ebxResourceData, ebxName).ConfigureAwait(false) is not { } modifiedEntry)
                        continue;

                    modifiedEbxEntry = modifiedEntry;
                }

                await ctx.WriteModifiedAssetAsync(modifiedEbxEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);

                parsedCasBundle.EbxEntries[i] = modifiedEbxEntry;
                anyModifiedEntry = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            for (int i = 0; i < cacheCasBundle.ResEntryHashes.Length; i++) {
                ulong resHash = cacheCasBundle.ResEntryHashes[i];

                // check for changes
                if (!_modifiedRes.TryGetValue(resHash, out ResIndexEntry modifiedResEntry))
                    continue;

                int ebxCount = cacheCasBundle.EbxEntryHashes.Length;

                MutableSuperBundleToc.InlineReadBundle inlineReadBundle = cachedInlineReadBundle ??= GetInlineReadBundle(parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath), cacheCasBundle);
                // Inline entries are ordered EBX, then res, then chunks, so res i sits at EBX
                // count + i. These offsets use the original layout, which is why every per-entry
                // loop runs before any appended entries are inserted.
                MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = inlineReadBundle.Entries[ebxCount + i];

                parsedCasBundle ??= GetParsedCasBundle(superBundle, cacheCasBundle);
                ResIndexEntry resIndexEntry = parsedCasBundle.ResEntries[i];

                string resName = resIndexEntry.Name;
                if (!string.Equals(modifiedResEntry.Name, resName, StringComparison.Ordinal))
                    continue;

                // apply the bundle ref table additions to the original data
                if (_modifiedBrts.TryGetValue(resName, out Dictionary<string, BundleRefTableAddition>? bundleRefTableAdditions)) {
                    string casFilePath = _fs.GetCasFilePath(inlineReadBundleEntry.InstallChunkPersistentIndex, inlineReadBundleEntry.CasFileNumber, inlineReadBundleEntry.InPatch);
                    using ResourceData resData = ResourceManager.GetResourceData(casFilePath, inlineReadBundleEntry.Offset, inlineReadBundleEntry.Size, true, (int)resIndexEntry.Common.OriginalSize, 0);
                    modifiedResEntry = (await ApplyBrtModificationsAsync(resData, resName, bundleRefTableAdditions, resIndexEntry).ConfigureAwait(false)).Value;
                }

                // keep the original resType + resRid
                if (modifiedResEntry.Common.AddBundleNameHashes64.Length == 0) {
                    modifiedResEntry.ResType = resIndexEntry.ResType;
                    modifiedResEntry.ResRid = resIndexEntry.ResRid;
                }

                await ctx.WriteModifiedAssetAsync(modifiedResEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);

                parsedCasBundle.ResEntries[i] = modifiedResEntry;
                anyModifiedEntry = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            for (int i = 0; i < cacheCasBundle.ChunkIds.Length; i++) {
                Guid chunkId = cacheCasBundle.ChunkIds[i];

                // check for changes
                if (!_modifiedChunks.TryGetValue(chunkId, out ChunkIndexEntry chunkIndexEntry))
                    continue;

                // Chunk i sits after all original EBX and res entries in the inline entry list.
                int ebxResCount = cacheCasBundle.EbxEntryHashes.Length + cacheCasBundle.ResEntryHashes.Length;

                MutableSuperBundleToc.InlineReadBundle inlineReadBundle = cachedInlineReadBundle ??= GetInlineReadBundle(parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath), cacheCasBundle);
                MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = inlineReadBundle.Entries[ebxResCount + i];
                await ctx.WriteModifiedAssetAsync(chunkIndexEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);

                parsedCasBundle ??= GetParsedCasBundle(superBundle, cacheCasBundle);
                parsedCasBundle.ChunkEntries[i] = chunkIndexEntry;
                anyModifiedEntry = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // check for changed bundles (added files to cas)
            if (_modifiedBundles.TryGetValue(cacheCasBundle.Hash, out AddedBundle? addedBundle)) {
                anyModifiedEntry = true;
                appendedBundle = addedBundle;

                MutableSuperBundleToc.InlineReadBundle originalInlineReadBundle = cachedInlineReadBundle ??= GetInlineReadBundle(parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath), cacheCasBundle);
                ModExecutorBundleReader.CasBundleData parsedAddedCasBundle = parsedCasBundle ??= GetParsedCasBundle(superBundle, cacheCasBundle);

                originalInlineReadBundle.Entries.EnsureCapacity(originalInlineReadBundle.Entries.Count + addedBundle.Ebx.Count + addedBundle.Res.Count + addedBundle.Chunks.Count);

                // New EBX entries go right after the original EBX entries.
                int inlineReadBundleCasEntryIndex = parsedAddedCasBundle.EbxEntries.Count;
                if (addedBundle.Ebx.Count > 0) {
                    MutableSuperBundleToc.InlineReadBundleEntry[] entries = new MutableSuperBundleToc.InlineReadBundleEntry[addedBundle.Ebx.Count];
                    int i = 0;
                    foreach (EbxIndexEntry ebxEntry in addedBundle.Ebx.Values) {
                        MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = new();
                        await ctx.WriteModifiedAssetAsync(ebxEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);
                        entries[i++] = inlineReadBundleEntry;
                    }

                    originalInlineReadBundle.Entries.InsertRange(inlineReadBundleCasEntryIndex, entries);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Example: 3 EBX, 2 res and 1 chunk originally, with 2 EBX, 1 res and 1 chunk
                // added. The new EBX go in at 3, the new res at 3+2+2=7, and the new chunk at
                // 3+2+2+1+1=9, giving 10 entries in EBX, res, chunk order.
                int resEntryStartIndex = parsedAddedCasBundle.EbxEntries.Count + addedBundle.Ebx.Count + parsedAddedCasBundle.ResEntries.Count;
                if (addedBundle.Res.Count > 0) {
                    MutableSuperBundleToc.InlineReadBundleEntry[] entries = new MutableSuperBundleToc.InlineReadBundleEntry[addedBundle.Res.Count];
                    int i = 0;
                    foreach (ResIndexEntry resEntry in addedBundle.Res.Values) {
                        MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = new();
                        await ctx.WriteModifiedAssetAsync(resEntry.Common, inlineReadBundleEntry).ConfigureAwait(false);
                        entries[i++] = inlineReadBundleEntry;
                    }

                    originalInlineReadBundle.Entries.InsertRange(resEntryStartIndex, entries);
                }

                cancellationToken.ThrowIfCancellationRequested();

                int chunkEntryStartIndex = parsedAddedCasBundle.EbxEntries.Count + addedBundle.Ebx.Count + parsedAddedCasBundle.ResEntries.Count + addedBundle.Res.Count + parsedAddedCasBundle.ChunkEntries.Count;
                if (addedBundle.Chunks.Count > 0) {
                    MutableSuperBundleToc.InlineReadBundleEntry[] entries = new MutableSuperBundleToc.InlineReadBundleEntry[addedBundle.Chunks.Count];
                    int i = 0;
                    foreach (ChunkIndexEntry chunkIndexEntry in addedBundle.Chunks.Values) {
                        MutableSuperBundleToc.InlineReadBundleEntry inlineReadBundleEntry = new();
                        await ctx.WriteAddedBundleChunkAsync(chunkIndexEntry, inlineReadBundleEntry).ConfigureAwait(false);
                        entries[i++] = inlineReadBundleEntry;
                    }

                    originalInlineReadBundle.Entries.InsertRange(chunkEntryStartIndex, entries);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (anyModifiedEntry) {
                ModExecutorBundleReader.CasBundleData finalCasBundleData = parsedCasBundle ??= GetParsedCasBundle(superBundle, cacheCasBundle);
                MutableSuperBundleToc.InlineReadBundle finalInlineReadBundle = cachedInlineReadBundle ??= GetInlineReadBundle(parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath), cacheCasBundle);
                if (appendedBundle != null) {
                    // Appending to the parsed lists in the same type order keeps the manifest
                    // aligned with the entry insertions above.
                    finalCasBundleData.EbxEntries.AddRange(appendedBundle.Ebx.Values);
                    finalCasBundleData.ResEntries.AddRange(appendedBundle.Res.Values);
                    finalCasBundleData.ChunkEntries.AddRange(appendedBundle.Chunks.Values);
                }

                using RecyclableMemoryStream ms = RecyclableMemoryStreamManager.GetStream();

                ms.Position = 4;
                long bundleDataOffset = ms.Position;

                // Appended chunks need chunk meta records. Missing meta becomes a new array.
                // Object-shaped meta is redirected to its "chunkMeta" child array, which is
                // created if absent.
                var mergedChunkMeta = finalCasBundleData.ChunkMeta;
                if (appendedBundle != null && appendedBundle.Chunks.Count > 0) {
                    bool use64BitHash = Uses64BitChunkMetaHash;
                    mergedChunkMeta ??= DbObject.CreateArray();
                    if (mergedChunkMeta.IsObject) {
                        var chunkMetaArray = mergedChunkMeta.GetValue<DbObject>("chunkMeta");
                        if (chunkMetaArray == null) {
                            chunkMetaArray = DbObject.CreateArray();
                            mergedChunkMeta.SetValue("chunkMeta", chunkMetaArray);
                        }

                        mergedChunkMeta = chunkMetaArray;
                    }

                    foreach (ChunkIndexEntry chunk in appendedBundle.Chunks.Values) {
                        DbObject chunkObject = DbObject.CreateObject();
                        if (use64BitHash) {
                            // With 64-bit hashes the full value goes under ChunkMetaHashFieldName.
                            // Otherwise only the low 32 bits are stored as "h32", so 0x1_0000_0002
                            // becomes 2.
                            chunkObject.AddValue(ChunkMetaHashFieldName, chunk.H32);
                        }
                        else {
                            chunkObject.AddValue("h32", (uint)chunk.H32);
                        }
                        // Each appended chunk gets an empty meta object.
                        chunkObject.AddValue("meta", DbObject.CreateObject());
                        mergedChunkMeta.AddItem(chunkObject);
                    }
                }

                // The manifest is written from offset 4, after the reserved prefix space, in the
                // same way as for brand-new bundles.
                long manifestEnd = BundleManifestWriter.Write(
                    ms,
                    finalCasBundleData.EbxEntries,
                    finalCasBundleData.ResEntries,
                    finalCasBundleData.ChunkEntries,
                    mergedChunkMeta);
                int dataLength = (int)(ms.Position - bundleDataOffset);
                int writeLength = dataLength + 4;

                ctx.EnsureCasWriter(writeLength);

                long writeOffset = ctx.Writer.Position;
                // The prefix holds dataLength, the bytes written after offset 4, and excludes the
                // prefix itself.
                ctx.Writer.WriteInt32BigEndian(dataLength);

                ms.Position = bundleDataOffset;
                await ms.CopyToAsync(ctx.Writer.BaseStream, cancellationToken).ConfigureAwait(false);

                // The size comes from the manifest end returned by the writer, plus the 4-byte
                // prefix. The offset points at the prefix.
                finalInlineReadBundle.ManifestSize = (uint)(manifestEnd - bundleDataOffset + 4);
                finalInlineReadBundle.ManifestOffset = (uint)writeOffset;
                finalInlineReadBundle.CasFileNumber = ctx.CasFileNumber;
                finalInlineReadBundle.InPatch = ctx.InPatch;
                // The bundle's location fields are replaced, because its manifest now lives in the
                // CAS file ctx is writing.
                finalInlineReadBundle.InstallChunkPersistentIndex = installChunkPersistentIndex;
                anyFileCreated = true;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // toc handling
        if (anyFileCreated) {
            // Any change in any phase means the whole toc is rewritten from the parsed copy.
            FileInfo linkedTocInfo = new(linkedTocPath);
            if (!string.IsNullOrEmpty(linkedTocInfo.DirectoryName) && !Directory.Exists(linkedTocInfo.DirectoryName)) {
                Directory.CreateDirectory(linkedTocInfo.DirectoryName);
            }

            using FileStream fs = new(linkedTocInfo.FullName, FileMode.CreateNew, FileAccess.ReadWrite);
            MutableSuperBundleToc toc = parsedTocFile ??= GetTocFile(casPool, tocFilePath, sbFilePath);
            // The key bytes are zeroed before the table is written out.
            Array.Clear(toc.XorKey);
            // anyBundleAdded is passed so the writer knows whether brand-new bundles were added to
            // this toc.
            SuperBundleTocWriter.Write(fs, toc, GameInfo, anyBundleAdded);
        }
        else {
            FileInfo linkedTocInfo = new(linkedTocPath);
            if (!string.IsNullOrEmpty(linkedTocInfo.DirectoryName) && !Directory.Exists(linkedTocInfo.DirectoryName)) {
                Directory.CreateDirectory(linkedTocInfo.DirectoryName);
            }
            // An unchanged toc is linked to the original. No link is queued when
            // OfflineQaSkipBaseFileLinks is set or the target already exists.
            if (!OfflineQaSkipBaseFileLinks && !File.Exists(linkedTocInfo.FullName)) {
                fileLinksToCreate.Add(new FileLink(linkedTocInfo.FullName, tocFilePath));
            }
        }

        // The .sb needs a link only when no rewritten copy was written, the superbundle is a patch
        // one, and the original .sb exists.
        if (anySbFileWritten || !superBundle.InPatch || !File.Exists(sbFilePath))
            return;

        // check to see if we need to link the .sb file
        string linkedSbFilePath = Path.Combine(modPath, "Patch", "Win32/", $"{superBundle.Name}.sb");
        // This path is the same one linkedSbPath built, so an .sb copied earlier in the build
        // blocks a duplicate link.
        if (OfflineQaSkipBaseFileLinks || File.Exists(linkedSbFilePath))
            return;

        FileInfo linkedSbInfo = new(linkedSbFilePath);
        if (!string.IsNullOrEmpty(linkedSbInfo.DirectoryName) && !Directory.Exists(linkedSbInfo.DirectoryName)) {
            Directory.CreateDirectory(linkedSbInfo.DirectoryName);
        }

        // Only the link request is recorded here. The caller creates the actual file links later
        // from fileLinksToCreate.
        fileLinksToCreate.Add(new FileLink(linkedSbInfo.FullName, sbFilePath));
    }
}
