/*
 * Writes a MutableSuperBundleToc in the layout MutableSuperBundleTocReader reads: the deployment
 * header (two unused uints, the signature and the XOR key, padded to 0x22C), then the body with
 * offsets counted from its start: header, bundle and chunk index tables, bundle records, chunk
 * records, chunk locations, the bundle names (always written uncompressed, so added bundles need
 * no name encoding), and one load plan per inline-read bundle: its manifest location first, then
 * its entries, a new CAS file id written wherever it changes.
 */
using System.Text;
using Sdk.IO;

namespace Sdk.SuperBundles.Toc;

public static class SuperBundleTocWriter
{
    /// <param name="bundlesAdded">True when the modding tools added bundles; names are rewritten either way.</param>
    public static void Write(Stream stream, MutableSuperBundleToc toc, Games.GameInfo gameInfo, bool bundlesAdded)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(toc);
        ArgumentNullException.ThrowIfNull(gameInfo);

        var version = gameInfo.FrostbiteVersion;
        var wideCatalog = version >= Games.FrostbiteVersions.V2022_2_1;
        var catalogFlag = wideCatalog ? LoadPlanFlags.FNV1Catalog : LoadPlanFlags.CAS;
        var bundles = toc.Bundles.Values.ToArray();
        var chunks = toc.Chunks.Values.ToArray();
        var flags = toc.Flags & ~SuperBundleTocFlags.CompressedStrings;

        using var body = new MemoryStream();
        using var writer = new FileWriter(body, false, true);
        var casIdSize = wideCatalog ? 8 : 4;
        uint bundleTableOffset = SuperBundleTocHeader.BaseSerializedSize;
        var bundleValueOffset = bundleTableOffset + 4u * (uint)bundles.Length;
        var chunkTableOffset = bundleValueOffset + 16u * (uint)bundles.Length;
        var chunkValueOffset = chunkTableOffset + 4u * (uint)chunks.Length;
        var dataOffset = chunkValueOffset + 20u * (uint)chunks.Length;
        var locationSize = (uint)(casIdSize + 8);
        var namesOffset = dataOffset + locationSize * (uint)chunks.Length;

        var names = new MemoryStream();
        var nameOffsets = new uint[bundles.Length];
        for (var i = 0; i < bundles.Length; i++)
        {
            nameOffsets[i] = (uint)names.Length;
            names.Write(Encoding.UTF8.GetBytes(bundles[i].Name));
            names.WriteByte(0);
        }

        // Load plans follow the names, each at a 4-byte boundary.
        var loadPlans = new MemoryStream();
        var loadPlanStart = (namesOffset + names.Length + 3) & ~3L;
        foreach (var bundle in bundles)
        {
            if (!toc.InlineReadBundles.TryGetValue(bundle.Name, out var inlineReadBundle))
                continue;
            var start = loadPlanStart + loadPlans.Length;
            WriteLoadPlan(loadPlans, inlineReadBundle, version, catalogFlag);
            bundle.Offset = (ulong)start;
            bundle.Size = (uint)(loadPlanStart + loadPlans.Length - start);
            bundle.Flags = (bundle.Flags & ~SuperBundleTocBundleFlags.All) | SuperBundleTocBundleFlags.InlineRead;
            while (loadPlans.Length % 4 != 0)
                loadPlans.WriteByte(0);
        }

        new SuperBundleTocHeader(bundleTableOffset, bundleValueOffset, (uint)bundles.Length, chunkTableOffset, chunkValueOffset,
            (uint)chunks.Length, 0, 0, namesOffset, dataOffset, locationSize * (uint)chunks.Length / 4, flags).Write(writer);
        for (var i = 0; i < bundles.Length; i++)
            writer.WriteInt32BigEndian(i);
        for (var i = 0; i < bundles.Length; i++)
        {
            var b = bundles[i];
            writer.WriteUInt32BigEndian(nameOffsets[i]);
            writer.WriteUInt32BigEndian(b.SizeWithFlags);
            writer.WriteUInt64BigEndian(b.Offset);
        }
        for (var i = 0; i < chunks.Length; i++)
            writer.WriteInt32BigEndian(i);
        for (var i = 0; i < chunks.Length; i++)
        {
            writer.WriteReversedGuidLittleEndian(chunks[i].Guid);
            writer.WriteUInt32BigEndian((uint)chunks[i].LoadPlanFlags << 24 | (uint)(i * locationSize / 4));
        }
        foreach (var chunk in chunks)
        {
            CasFile.WriteCasFileId(writer, version, chunk.InPatch, chunk.InstallChunkPersistentIndex, chunk.CasFileNumber);
            writer.WriteUInt32BigEndian(chunk.Offset);
            writer.WriteUInt32BigEndian(chunk.Size);
        }
        names.Position = 0;
        names.CopyTo(body);
        writer.WriteEmpty((int)(loadPlanStart - body.Length));
        loadPlans.Position = 0;
        loadPlans.CopyTo(body);

        var output = new FileWriter(stream, false, true);
        output.WriteUInt32BigEndian(0x00D1CE01);
        output.WriteUInt32LittleEndian(0);
        output.WriteBytes(Fixed(toc.Signature, 256));
        output.WriteBytes(Fixed(toc.XorKey, 289));
        output.WriteEmpty(SuperBundleTocBinaryReader.TocBodyOffset - 8 - 256 - 289);
        body.Position = 0;
        body.CopyTo(stream);

    }

    private static byte[] Fixed(byte[]? data, int length)
    {
        var result = new byte[length];
        data?.AsSpan(0, Math.Min(length, data.Length)).CopyTo(result);
        return result;
    }

    private static void WriteLoadPlan(MemoryStream output, MutableSuperBundleToc.InlineReadBundle bundle, Version version, LoadPlanFlags catalogFlag)
    {
        var entries = new List<LoadPlanEntry>(bundle.Entries.Count + 1)
        {
            new(bundle.InPatch, bundle.InstallChunkPersistentIndex, bundle.CasFileNumber, bundle.ManifestOffset, bundle.ManifestSize)
        };
        foreach (var entry in bundle.Entries)
            entries.Add(new LoadPlanEntry(entry.InPatch, entry.InstallChunkPersistentIndex, entry.CasFileNumber, entry.Offset, entry.Size));

        using var records = new MemoryStream();
        using var recordWriter = new FileWriter(records, false, true);
        var flags = new byte[entries.Count];
        (bool, uint, byte)? current = null;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var id = (entry.InPatch, entry.InstallChunkPersistentIndex, entry.CasFileNumber);
            if (current != id)
            {
                CasFile.WriteCasFileId(recordWriter, version, entry.InPatch, entry.InstallChunkPersistentIndex, entry.CasFileNumber);
                flags[i] = (byte)catalogFlag;
                current = id;
            }
            recordWriter.WriteUInt32BigEndian(entry.Offset);
            recordWriter.WriteUInt32BigEndian(entry.Size);
        }

        var headerSize = (uint)LoadPlanHeader.Size + (version >= Games.FrostbiteVersions.V2023_1_2 ? 4u : 0u);
        var dataOffset = headerSize;
        var decodeOffset = dataOffset + (uint)records.Length;
        var writer = new FileWriter(output, false, true);
        new LoadPlanHeader(headerSize, 0, decodeOffset, (uint)entries.Count, dataOffset, 0, 0, 0).Write(writer);
        if (version >= Games.FrostbiteVersions.V2023_1_2)
            writer.WriteInt32BigEndian(0);
        records.Position = 0;
        records.CopyTo(output);
        writer.WriteBytes(flags);
    }
}
