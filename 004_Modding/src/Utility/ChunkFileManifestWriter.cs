/*
 * Writes a chunk file manifest in the layout MutableChunkFileManifest.Read reads: the header of
 * counts and offsets, the roots, the file records (padded to 16), the cache indices and cache
 * records, then the null-terminated strings they point at. The hashed layout stores name hashes
 * and indexes into a GUID footer instead of names and GUIDs.
 */
using System.Text;
using Modding.ChunkFile;
using Sdk.Games;
using Sdk.IO;

namespace Modding.Utility;

public static class ChunkFileManifestWriter
{
    /// <summary>
    /// Returns the size of everything before the strings (the part holding offsets) and the
    /// whole manifest's size.
    /// </summary>
    public static (uint ManifestHeaderSize, uint ManifestSize) Write(Stream destination, MutableChunkFileManifest manifest, GameInfo gameInfo)
    {
        var hashed = gameInfo.UsesHashedChunkFileManifestFormat;
        var records = manifest.EnumerateFileRecords().ToArray();
        var guids = new List<Guid>();
        var guidIndex = new Dictionary<Guid, int>();
        int IndexOf(Guid id)
        {
            if (!guidIndex.TryGetValue(id, out var index))
            {
                guidIndex[id] = index = guids.Count;
                guids.Add(id);
            }
            return index;
        }

        var headerSize = hashed ? 80 : 48;
        long Align16(long value) => (value + 15) & ~15L;
        var rootsOffset = headerSize;
        var fileOffset = Align16(rootsOffset + 8L * manifest.Roots.Count);
        var cacheIndexOffset = Align16(fileOffset + (hashed ? 28L : 56L) * records.Length);
        var cacheRecordOffset = cacheIndexOffset + 16L * manifest.CacheIndices.Count;
        var stringsOffset = cacheRecordOffset + (hashed ? 8L : 24L) * manifest.CacheRecords.Count;

        using var strings = new MemoryStream();
        long AddString(string value)
        {
            var offset = stringsOffset + strings.Length;
            strings.Write(Encoding.UTF8.GetBytes(value));
            strings.WriteByte(0);
            return offset;
        }

        using var body = new MemoryStream();
        using (var writer = new FileWriter(body, false, true))
        {
            writer.WriteEmpty(headerSize);
            foreach (var root in manifest.Roots)
                writer.WriteInt64LittleEndian(AddString(root));
            writer.WriteEmpty((int)(fileOffset - writer.Position));
            foreach (var record in records)
            {
                if (hashed)
                {
                    writer.WriteUInt64LittleEndian(record.NameHash);
                    writer.WriteUInt32LittleEndian(record.CompressedStartOffset);
                    writer.WriteUInt32LittleEndian(record.CompressedEndOffset);
                    writer.WriteUInt32LittleEndian(record.Offset);
                    writer.WriteUInt32LittleEndian(record.Size);
                    writer.WriteInt32LittleEndian(IndexOf(record.ChunkId));
                }
                else
                {
                    writer.WriteInt64LittleEndian(AddString(record.Name ?? throw new InvalidDataException($"File record {record.NameHash} has no name.")));
                    writer.WriteInt64LittleEndian(record.CompressedStartOffset);
                    writer.WriteInt64LittleEndian(record.CompressedEndOffset);
                    writer.WriteInt64LittleEndian(record.Offset);
                    writer.WriteInt64LittleEndian(record.Size);
                    writer.WriteGuid(record.ChunkId);
                }
            }
            writer.WriteEmpty((int)(cacheIndexOffset - writer.Position));
            foreach (var cacheIndex in manifest.CacheIndices)
            {
                writer.WriteInt64LittleEndian(AddString(cacheIndex.Name));
                writer.WriteUInt32LittleEndian(cacheIndex.Start);
                writer.WriteUInt32LittleEndian(cacheIndex.Count);
            }
            foreach (var cacheRecord in manifest.CacheRecords)
            {
                if (hashed)
                {
                    writer.WriteUInt32LittleEndian(cacheRecord.Size);
                    writer.WriteInt32LittleEndian(IndexOf(cacheRecord.ChunkId));
                }
                else
                {
                    writer.WriteInt64LittleEndian(cacheRecord.Size);
                    writer.WriteGuid(cacheRecord.ChunkId);
                }
            }
            strings.Position = 0;
            strings.CopyTo(body);

            var footerOffset = body.Length;
            if (hashed)
            {
                foreach (var id in guids)
                    writer.WriteGuid(id);
                // Read counts the footer as the bytes after it less this many, so they follow it.
                writer.WriteEmpty((manifest.Roots.Count + manifest.CacheIndices.Count + 6) * 4);
            }

            body.Position = 0;
            writer.WriteUInt32LittleEndian((uint)manifest.Roots.Count);
            writer.WriteInt64LittleEndian(rootsOffset);
            writer.WriteUInt32LittleEndian((uint)records.Length);
            writer.WriteInt64LittleEndian(fileOffset);
            writer.WriteUInt32LittleEndian((uint)manifest.CacheIndices.Count);
            writer.WriteInt64LittleEndian(cacheIndexOffset);
            writer.WriteUInt32LittleEndian((uint)manifest.CacheRecords.Count);
            writer.WriteInt64LittleEndian(cacheRecordOffset);
            if (hashed)
            {
                writer.WriteInt64LittleEndian(footerOffset);
                writer.WriteEmpty(24);
            }
        }

        body.Position = 0;
        body.CopyTo(destination);
        return ((uint)stringsOffset, (uint)body.Length);
    }
}
