/*
 * Parses a bundle manifest into lists of ebx, resource and chunk index entries. For superbundle
 * data, it also reads one load-plan entry for each manifest entry. ReadSbBundle wraps the bytes in
 * a load-plan view and takes the manifest from that view. It checks that the two agree on the
 * entry count, then reads the manifest and the load-plan entries in ebx, resource, chunk order.
 * ReadCasBundle reads only the manifest, and both paths share ReadManifest.
 */
using System;
using System.Collections.Generic;
using FileWriter = Sdk.IO.FileWriter;
using DbObject = Sdk.DbObject.DbObject;
using Sdk.SuperBundles;
using Sdk.BundleManifests;

namespace Modding.Bundles;

public static class ModExecutorBundleReader
{
    /// <summary>
    /// Each load-plan array runs parallel to its entry list: element i of EbxLoadPlanEntries was
    /// read in the same position as EbxEntries[i], and likewise for resources and chunks.
    /// </summary>
    public sealed record SbBundleData(
        List<EbxIndexEntry> EbxEntries,
        List<ResIndexEntry> ResEntries,
        List<ChunkIndexEntry> ChunkEntries,
        LoadPlanEntry[] EbxLoadPlanEntries,
        LoadPlanEntry[] ResLoadPlanEntries,
        LoadPlanEntry[] ChunkLoadPlanEntries,
        DbObject ChunkMeta);

    public static SbBundleData ReadSbBundle(ReadOnlySpan<byte> data, Version frostbiteVersion)
    {
        var loadPlan = new SuperBundleLoadPlanView(data);
        var manifest = new PecmBundleManifestView(loadPlan.ManifestData);

        // Rejects data whose load plan and manifest disagree on the entry count, before any entry
        // is read.
        if (loadPlan.DecodeCount != manifest.EntryCount)
        {
            throw new System.IO.InvalidDataException(
                $"The load plan DecodeCount is {loadPlan.DecodeCount}, but the bundle manifest contains {manifest.EntryCount} entries.");
        }

        var casBundle = ReadManifest(manifest);
        var entryReader = loadPlan.CreateEntryReader(frostbiteVersion);
        // The same reader is passed by ref to all three calls, so the groups are consumed one
        // after another. Reordering these lines would pair load-plan entries with the wrong group,
        // because SuperBundleWriter writes them in ebx, resource, chunk order.
        var ebxLoadPlanEntries = ReadLoadPlanEntries(manifest.EbxCount, ref entryReader);
        var resLoadPlanEntries = ReadLoadPlanEntries(manifest.ResourceCount, ref entryReader);
        var chunkLoadPlanEntries = ReadLoadPlanEntries(manifest.ChunkCount, ref entryReader);

        return new SbBundleData(
            casBundle.EbxEntries,
            casBundle.ResEntries,
            casBundle.ChunkEntries,
            ebxLoadPlanEntries,
            resLoadPlanEntries,
            chunkLoadPlanEntries,
            casBundle.ChunkMeta);
    }

    public sealed record CasBundleData(
        List<EbxIndexEntry> EbxEntries,
        List<ResIndexEntry> ResEntries,
        List<ChunkIndexEntry> ChunkEntries,
        DbObject ChunkMeta);

    public static CasBundleData ReadCasBundle(ReadOnlySpan<byte> data)
    {
        return ReadManifest(new PecmBundleManifestView(data));
    }

    private static CasBundleData ReadManifest(PecmBundleManifestView manifest)
    {
        // Each list is sized to its manifest count up front; a count of zero gives an empty list
        // and skips the loop.
        var ebxEntries = new List<EbxIndexEntry>(manifest.EbxCount);
        for (int i = 0; i < manifest.EbxCount; i++)
        {
            var entry = manifest.ReadEbxEntry(i);
            ebxEntries.Add(new EbxIndexEntry
            {
                Common = new CommonIndex { Sha1 = entry.Sha1, OriginalSize = entry.OriginalSize },
                Name = entry.Name
            });
        }

        var resEntries = new List<ResIndexEntry>(manifest.ResourceCount);
        for (int i = 0; i < manifest.ResourceCount; i++)
        {
            var entry = manifest.ReadResourceEntry(i);
            resEntries.Add(new ResIndexEntry
            {
                Common = new CommonIndex { Sha1 = entry.Sha1, OriginalSize = entry.OriginalSize },
                Name = entry.Name,
                ResType = entry.ResourceType,
                ResMeta = entry.ResourceMeta,
                ResRid = entry.ResourceId
            });
        }

        var chunkEntries = new List<ChunkIndexEntry>(manifest.ChunkCount);
        for (int i = 0; i < manifest.ChunkCount; i++)
        {
            var entry = manifest.ReadChunkEntry(i);
            chunkEntries.Add(new ChunkIndexEntry
            {
                Common = new CommonIndex { Sha1 = entry.Sha1, OriginalSize = entry.LogicalSize },
                Id = entry.Id,
                LogicalOffset = entry.LogicalOffset,
                LogicalSize = entry.LogicalSize
            });
        }

        // Chunk metadata is read once for the whole manifest, after all entries.
        return new CasBundleData(ebxEntries, resEntries, chunkEntries, manifest.ReadChunkMeta());
    }

    private static LoadPlanEntry[] ReadLoadPlanEntries(int count, ref LegacyLoadPlanEntryReader entryReader)
    {
        // A count of zero returns an empty array without reading from the reader.
        var entries = new LoadPlanEntry[count];
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i] = entryReader.ReadNext();
        }

        return entries;
    }
}
