/*
 * A bundle manifest lists a bundle's EBX, resources and chunks. Binary layout (offsets from the
 * manifest start):
 *   header, big-endian: Magic 0x9D798ED5, total entry count, EBX count, RES count, chunk count,
 *   strings offset, chunk-meta offset, chunk-meta size (8 uints, 32 bytes);
 *   then little-endian: one SHA1 per entry (EBX, then RES, then chunks);
 *   EBX records (name offset, original size); RES records (name offset, original size);
 *   RES types (uint each); RES metas (16 bytes each); RES ids (ulong each);
 *   chunk records (GUID, logical offset, logical size);
 *   the chunk meta as a headerless DbObject; the null-terminated names.
 * An encrypted manifest is not supported here.
 */
using System.Text;
using Sdk.Assets;
using Sdk.IO;
using DbObjectReader = Sdk.DbObject.DbObjectReader;

namespace Sdk.BundleManifests;

public sealed class BundleManifest
{
    public EbxAssetEntry[] EbxEntries { get; init; } = [];
    public ResAssetEntry[] ResEntries { get; init; } = [];
    public ChunkAssetEntry[] ChunkEntries { get; init; } = [];

    /// <summary>The chunk meta array (each item an object with "h32" and "meta"); null when absent.</summary>
    public Sdk.DbObject.DbObject ChunkMeta { get; init; }
}

public static class BundleManifestReader
{
    public const uint Magic = 0x9D798ED5;
    public const int HeaderSize = 32;

    public static BundleManifest Read(ReadOnlySpan<byte> data, bool isEncrypted = false)
    {
        if (isEncrypted)
            throw new NotSupportedException("Encrypted bundle manifests are not supported.");

        using var stream = new MemoryStream(data.ToArray(), 0, data.Length, writable: false, publiclyVisible: true);
        using var reader = new FileReader(stream);
        if (data.Length < HeaderSize || reader.ReadUInt32BigEndian() != Magic)
            throw new InvalidDataException("Not a bundle manifest (bad magic).");

        int total = checked((int)reader.ReadUInt32BigEndian());
        int ebxCount = checked((int)reader.ReadUInt32BigEndian());
        int resCount = checked((int)reader.ReadUInt32BigEndian());
        int chunkCount = checked((int)reader.ReadUInt32BigEndian());
        uint stringsOffset = reader.ReadUInt32BigEndian();
        uint metaOffset = reader.ReadUInt32BigEndian();
        uint metaSize = reader.ReadUInt32BigEndian();

        if (ebxCount < 0 || resCount < 0 || chunkCount < 0 || (long)ebxCount + resCount + chunkCount != total)
            throw new InvalidDataException($"Bundle manifest counts {ebxCount}+{resCount}+{chunkCount} do not add up to {total}.");
        if (stringsOffset > data.Length || (long)metaOffset + metaSize > data.Length || (long)total * 20 > data.Length - HeaderSize)
            throw new InvalidDataException("Bundle manifest offsets point past its end.");

        var sha1 = new Sha1Hash[total];
        for (int i = 0; i < total; i++)
            sha1[i] = reader.ReadSha1Hash();

        byte[] bytes = stream.GetBuffer();
        string ReadName(uint offset)
        {
            int start = checked((int)(stringsOffset + offset));
            int end = start < bytes.Length ? Array.IndexOf(bytes, (byte)0, start) : -1;
            if (end < 0)
                throw new InvalidDataException("Unterminated name in bundle manifest.");
            return Encoding.UTF8.GetString(bytes, start, end - start);
        }

        var ebx = new EbxAssetEntry[ebxCount];
        for (int i = 0; i < ebxCount; i++)
        {
            uint nameOffset = reader.ReadUInt32LittleEndian();
            uint originalSize = reader.ReadUInt32LittleEndian();
            ebx[i] = new EbxAssetEntry { Name = ReadName(nameOffset), OriginalSize = originalSize, Sha1 = sha1[i] };
        }

        var res = new ResAssetEntry[resCount];
        for (int i = 0; i < resCount; i++)
        {
            uint nameOffset = reader.ReadUInt32LittleEndian();
            uint originalSize = reader.ReadUInt32LittleEndian();
            res[i] = new ResAssetEntry { Name = ReadName(nameOffset), OriginalSize = originalSize, Sha1 = sha1[ebxCount + i] };
        }

        foreach (ResAssetEntry entry in res)
            entry.ResType = reader.ReadUInt32LittleEndian();
        foreach (ResAssetEntry entry in res)
            entry.ResMeta = reader.ReadBytes(16);
        foreach (ResAssetEntry entry in res)
            entry.ResRid = reader.ReadUInt64LittleEndian();

        var chunks = new ChunkAssetEntry[chunkCount];
        for (int i = 0; i < chunkCount; i++)
        {
            chunks[i] = new ChunkAssetEntry
            {
                Id = reader.ReadGuid(Endian.Little),
                LogicalOffset = reader.ReadUInt32LittleEndian(),
                LogicalSize = reader.ReadUInt32LittleEndian(),
                Sha1 = sha1[ebxCount + resCount + i]
            };
            chunks[i].OriginalSize = chunks[i].LogicalOffset + chunks[i].LogicalSize;
        }

        Sdk.DbObject.DbObject chunkMeta = null;
        if (metaSize > 0)
        {
            using var metaStream = new MemoryStream(data.Slice((int)metaOffset, (int)metaSize).ToArray(), writable: false);
            chunkMeta = new DbObjectReader().Read(metaStream, hasHeader: false);
            // Each chunk's owning resource hash, in chunk order.
            for (int i = 0; i < chunkCount && i < chunkMeta.Count; i++)
            {
                if (chunkMeta.Items[i] is Sdk.DbObject.DbObject meta)
                    chunks[i].H32 = (ulong)meta.GetValue("h32", 0L);
            }
        }

        return new BundleManifest { EbxEntries = ebx, ResEntries = res, ChunkEntries = chunks, ChunkMeta = chunkMeta };
    }
}
