/*
 * Writes a bundle manifest in the layout BundleManifestReader reads: a 32-byte big-endian header
 * (magic, entry count, Ebx, Res and chunk counts, strings offset, chunk-meta offset and size),
 * one SHA-1 per entry, the Ebx and Res records, Res types, metas and ids, the chunk records, the
 * chunk meta without a header, then the null-terminated names. Offsets count from the manifest's
 * first byte. Returns the stream position after the names, where the stream is left.
 */
using System.Text;
using Sdk.BundleManifests;
using Sdk;
using Sdk.IO;
using DbObject = Sdk.DbObject.DbObject;
using DbObjectWriter = Sdk.DbObject.DbObjectWriter;

namespace Modding.Bundles;

public static class BundleManifestWriter
{
    /// <param name="inSuperBundle">True when the manifest is written into a .sb bundle; the layout is the same.</param>
    public static long Write(
        Stream stream,
        IReadOnlyList<EbxIndexEntry> ebx,
        IReadOnlyList<ResIndexEntry> res,
        IReadOnlyList<ChunkIndexEntry> chunks,
        DbObject? chunkMeta,
        bool inSuperBundle = false)
    {
        var start = stream.Position;
        var writer = new FileWriter(stream, false, true);
        var total = ebx.Count + res.Count + chunks.Count;

        using var names = new MemoryStream();
        uint AddName(string name)
        {
            var offset = (uint)names.Length;
            names.Write(Encoding.UTF8.GetBytes(name));
            names.WriteByte(0);
            return offset;
        }

        writer.WriteEmpty(BundleManifestReader.HeaderSize);
        foreach (var entry in ebx) writer.WriteSha1Hash(entry.Common.Sha1);
        foreach (var entry in res) writer.WriteSha1Hash(entry.Common.Sha1);
        foreach (var entry in chunks) writer.WriteSha1Hash(entry.Common.Sha1);
        foreach (var entry in ebx)
        {
            writer.WriteUInt32LittleEndian(AddName(entry.Name));
            writer.WriteUInt32LittleEndian(entry.Common.OriginalSize);
        }
        foreach (var entry in res)
        {
            writer.WriteUInt32LittleEndian(AddName(entry.Name));
            writer.WriteUInt32LittleEndian(entry.Common.OriginalSize);
        }
        foreach (var entry in res) writer.WriteUInt32LittleEndian(entry.ResType);
        foreach (var entry in res)
        {
            var meta = new byte[16];
            entry.ResMeta?.AsSpan(0, Math.Min(16, entry.ResMeta.Length)).CopyTo(meta);
            writer.WriteBytes(meta);
        }
        foreach (var entry in res) writer.WriteUInt64LittleEndian(entry.ResRid);
        foreach (var entry in chunks)
        {
            writer.WriteGuid(entry.Id, Endian.Little);
            writer.WriteUInt32LittleEndian(entry.LogicalOffset);
            writer.WriteUInt32LittleEndian(entry.LogicalSize);
        }

        var metaOffset = stream.Position - start;
        if (chunkMeta is not null)
            new DbObjectWriter().Write(stream, chunkMeta, writeHeader: false);
        var metaSize = stream.Position - start - metaOffset;
        var stringsOffset = stream.Position - start;
        names.Position = 0;
        names.CopyTo(stream);
        var end = stream.Position;

        stream.Position = start;
        writer.WriteUInt32BigEndian(BundleManifestReader.Magic);
        writer.WriteUInt32BigEndian((uint)total);
        writer.WriteUInt32BigEndian((uint)ebx.Count);
        writer.WriteUInt32BigEndian((uint)res.Count);
        writer.WriteUInt32BigEndian((uint)chunks.Count);
        writer.WriteUInt32BigEndian((uint)stringsOffset);
        writer.WriteUInt32BigEndian((uint)metaOffset);
        writer.WriteUInt32BigEndian((uint)metaSize);
        stream.Position = end;
        return end;
    }
}
