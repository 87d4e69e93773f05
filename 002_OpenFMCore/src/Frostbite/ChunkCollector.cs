/*
 * Parses a chunk collector file into root names, entries keyed by name hash, cache indices and
 * cache records, lets callers change or add entries, and serialises the model back. Parse walks
 * the sections in file order and checks each one against its header offset. It turns the chunk
 * index that each entry and cache record stores into a GUID, using the table it reads near the end
 * of the file. Write rebuilds the same layout: it writes zero placeholders for the header offsets,
 * patches them once the section positions are known, and lists every pointer slot it wrote in the
 * trailing fixup list.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Linq;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Minimal read/write model of Frostbite's chunk collector files: a header of counts and offsets,
/// the root names, the file entries, the cache indices and records, a string table, a chunk GUID
/// table and a trailing list of pointer fixups.
/// </summary>
public sealed class ChunkCollector
{
    /// <summary>A folder's run of records in the cache record table.</summary>
    public readonly record struct CacheIndex(string Name, uint Start, uint Count);

    /// <summary>An asset's decompressed size and the chunk that holds it.</summary>
    public readonly record struct CacheRecord(uint DecompressedSize, Guid ChunkId);

    public string[] Roots { get; }
    public CacheIndex[] CacheIndices { get; }
    public CacheRecord[] CacheRecords { get; }

    /// <summary>
    /// Keyed by name hash; during Parse a later entry with the same hash replaces an earlier one,
    /// and AddEntry overwrites in the same way.
    /// </summary>
    private readonly Dictionary<ulong, Entry> _entries;

    public int EntryCount => _entries.Count;
    public IEnumerable<Entry> Entries => _entries.Values;

    private ChunkCollector(Dictionary<ulong, Entry> entries, string[] roots,
        CacheIndex[] cacheIndices, CacheRecord[] cacheRecords)
    {
        _entries = entries;
        Roots = roots;
        CacheIndices = cacheIndices;
        CacheRecords = cacheRecords;
    }

    /// <summary>
    /// Entry is a struct, so the caller receives a copy; edits only take effect through UpdateEntry
    /// or AddEntry.
    /// </summary>
    public bool TryGetEntry(ulong nameHash, out Entry entry)
        => _entries.TryGetValue(nameHash, out entry);

    public void UpdateEntry(ulong nameHash, Guid newChunkId, uint newOffset, uint newSize,
        uint newCompStart, uint newCompEnd)
    {
        if (!_entries.TryGetValue(nameHash, out var e))
            throw new InvalidOperationException($"Collector entry 0x{nameHash:X16} not found.");
        e.ChunkId = newChunkId;
        e.Offset = newOffset;
        e.Size = newSize;
        e.CompressedStartOffset = newCompStart;
        e.CompressedEndOffset = newCompEnd;
        // Entry is a value type, so the edited copy must be stored back or the changes are lost;
        // NameHash keeps its old value.
        _entries[nameHash] = e;
    }

    /// <summary>
    /// Replaces any entry that has the same name hash rather than adding a second one.
    /// </summary>
    public void AddEntry(Entry entry) => _entries[entry.NameHash] = entry;

    public static ChunkCollector Parse(byte[] data)
    {
        int pos = 0;
        // The local readers share pos and advance it by the bytes they consume; all values are
        // little-endian.
        uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos)); pos += 4; return v; }
        long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(pos)); pos += 8; return v; }
        Guid G() { var g = new Guid(data.AsSpan(pos, 16)); pos += 16; return g; }
        // Reads the int32 chunk index at pos without advancing, so callers skip the four bytes
        // themselves; a negative index fails the same unsigned comparison as one past the end.
        Guid ChunkAt(Guid[] table)
        {
            var index = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
            if ((uint)index >= (uint)table.Length)
                throw new InvalidDataException($"Collector: chunk index {index} outside the chunk table of {table.Length}.");
            return table[index];
        }
        // Reads ASCII from an absolute offset up to a zero byte or the end of the data; an offset
        // equal to the data length yields an empty string.
        string StrAt(long off)
        {
            if (off < 0 || off > data.Length)
                throw new InvalidDataException($"Collector: string offset {off} outside the file.");
            int end = (int)off;
            while (end < data.Length && data[end] != 0) end++;
            return Encoding.ASCII.GetString(data, (int)off, end - (int)off);
        }
        // The header is 80 bytes: four count/offset pairs (u32 then i64), the chunk table offset,
        // the string table offset and two more i64 fields, so the check below expects the roots at
        // 80.
        var numRoots = U32();
        var rootsOffset = I64();
        var numEntries = U32();
        var entriesIndexOffset = I64();
        var numCacheIndices = U32();
        var cacheIndicesOffset = I64();
        var numCacheRecords = U32();
        var cacheRecordsOffset = I64();
        var chunkListOffset = I64();
        I64(); I64(); I64(); // string table offset, then two trailing header fields
        // Each count is capped by the file length divided by its record size (8 per root pointer,
        // 28 per entry, 16 per cache index, 8 per cache record), so array and dictionary sizes
        // stay bounded by the file length.
        if (numRoots > data.Length / 8 || numEntries > data.Length / 28
            || numCacheIndices > data.Length / 16 || numCacheRecords > data.Length / 8)
            throw new InvalidDataException("Collector: header counts exceed the file size.");
        if (chunkListOffset < 0 || chunkListOffset > data.Length)
            throw new InvalidDataException($"Collector: chunk table offset {chunkListOffset} outside the file.");
        if (pos != rootsOffset)
            throw new InvalidDataException($"Collector: roots expected at {rootsOffset}, header ends at {pos}.");

        var roots = new string[numRoots];
        // Each root is an 8-byte absolute pointer to its name.
        for (int i = 0; i < numRoots; i++)
            roots[i] = StrAt(I64());

        // Example: three roots end at 80 + 24 = 104, which rounds up to 112.
        pos = (pos + 15) & ~15; // the file table is 16-aligned
        if (pos != entriesIndexOffset)
            throw new InvalidDataException(
                $"Collector: file entries expected at {entriesIndexOffset}, got {pos}.");

        // The chunk table runs from its offset up to the fixup list that ends the file
        // (one u32 per pointer slot: six in the header, one per root and one per cache index)
        var entryCount = (int)((numRoots + numCacheIndices + 6) * 4);
        // Example: with 2 roots and 3 cache indices the fixup list is (2 + 3 + 6) * 4 = 44 bytes;
        // in a 1000-byte file with the chunk table at 860, (1000 - 44 - 860) / 16 = 6 GUIDs. The
        // integer division drops any remainder.
        var chunkCount = (int)((data.Length - entryCount - chunkListOffset) / 16);
        if (chunkCount < 0)
            throw new InvalidDataException($"Collector: chunk table at {chunkListOffset} overlaps the fixup list.");
        var chunkGuids = new Guid[chunkCount];
        {
            // The chunk table lies near the end of the file, so it is read out of order and pos is
            // then restored to the start of the file entries.
            var scan = pos;
            pos = (int)chunkListOffset;
            for (int i = 0; i < chunkCount; i++) chunkGuids[i] = G();
            pos = scan;
        }

        var entries = new Dictionary<ulong, Entry>((int)numEntries);
        // Each entry is 28 bytes: a u64 name hash, four u32 fields and the chunk index.
        for (int i = 0; i < numEntries; i++)
        {
            var nameHash = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(pos)); pos += 8;
            var e = new Entry
            {
                NameHash = nameHash, CompressedStartOffset = U32(), CompressedEndOffset = U32(),
                Offset = U32(), Size = U32(),
                ChunkId = ChunkAt(chunkGuids),
            };
            pos += 4; // index into the chunk table above
            entries[nameHash] = e;
        }

        // If the aligned position does not match the header, the header offset is used after a
        // bounds check, whereas the other section checks throw.
        pos = (pos + 15) & ~15; // the cache index is after the 16-aligned file table
        if (pos != cacheIndicesOffset)
        {
            if (cacheIndicesOffset < 0 || cacheIndicesOffset > data.Length)
                throw new InvalidDataException($"Collector: cache indices offset {cacheIndicesOffset} outside the file.");
            pos = (int)cacheIndicesOffset;
        }

        var cacheIndices = new CacheIndex[numCacheIndices];
        // Each cache index is 16 bytes: an absolute string pointer, then its start and count in
        // the record table.
        for (int i = 0; i < numCacheIndices; i++)
        {
            var name = StrAt(I64());
            cacheIndices[i] = new CacheIndex(name, U32(), U32());
        }

        if (pos != cacheRecordsOffset)
            throw new InvalidDataException(
                $"Collector: cache records expected at {cacheRecordsOffset}, got {pos}.");
        var cacheRecords = new CacheRecord[numCacheRecords];
        // Each record is 8 bytes: the decompressed size and a chunk index, which ChunkAt reads
        // without advancing, hence the skip.
        for (int i = 0; i < numCacheRecords; i++)
        {
            var decompressedSize = U32();
            cacheRecords[i] = new CacheRecord(decompressedSize, ChunkAt(chunkGuids));
            pos += 4;
        }

        return new ChunkCollector(entries, roots, cacheIndices, cacheRecords);
    }

    /// <summary>
    /// Serialise back. Returns the file bytes together with the offset and size of the trailing
    /// fixup list, which holds the position of every pointer slot in write order.
    /// </summary>
    public (byte[] Bytes, uint FixupsOffset, uint FixupsSize) Write()
    {
        var ms = new MemoryStream();
        // every pointer slot is recorded at the position where it starts
        var fixups = new List<uint>(6 + Roots.Length + CacheIndices.Length);
        var b8 = new byte[8];
        void U32(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(b8, v); ms.Write(b8, 0, 4); }
        void I32(int v) { BinaryPrimitives.WriteInt32LittleEndian(b8, v); ms.Write(b8, 0, 4); }
        void U64(ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(b8, v); ms.Write(b8, 0, 8); }
        void I64(long v) { BinaryPrimitives.WriteInt64LittleEndian(b8, v); ms.Write(b8, 0, 8); }
        // Records the slot's position before writing the value; the list ends up with six header
        // slots, one per root and one per cache index, the same count Parse uses to find where the
        // fixup list starts.
        void Ptr(long v) { fixups.Add((uint)ms.Position); I64(v); }
        void Pad16() { while (ms.Position % 16 != 0) ms.WriteByte(0); }

        // Entries are written in ascending name-hash order, whatever order they were parsed or
        // added in.
        var entries = _entries.Values.OrderBy(e => e.NameHash).ToArray();

        // Each count is paired with a zero pointer placeholder that is overwritten at a fixed
        // offset once the body is written, but Ptr records the slot now.
        I32(Roots.Length); Ptr(0);
        I32(entries.Length); Ptr(0);
        I32(CacheIndices.Length); Ptr(0);
        I32(CacheRecords.Length); Ptr(0);
        Ptr(0); Ptr(0); // chunk table + string table, filled below
        // The last two header fields are written as zero, bringing the header to 80 bytes.
        I64(0); I64(0);

        // the string table: root names, then cache index names, each null-terminated
        var strings = Roots.Concat(CacheIndices.Select(c => c.Name)).ToArray();
        var stringTable = new byte[strings.Sum(s => s.Length + 1)];
        // A name that appears twice is stored twice, and the dictionary keeps the offset of its
        // last copy, which both pointers then use.
        var stringOffsets = new Dictionary<string, int>(strings.Length);
        int strPos = 0;
        foreach (var s in strings)
        {
            stringOffsets[s] = strPos;
            strPos += Encoding.ASCII.GetBytes(s.AsSpan(), stringTable.AsSpan(strPos));
            stringTable[strPos++] = 0;
        }
        // Predicts where the string table will start, so root and cache-index pointers can be
        // written before it exists. Example: 2 roots, 3 entries, 1 cache index and 2 records give
        // 80 + 16 = 96 (already aligned), then 96 + 3 * 28 = 180 rounded to 192, then 192 + 16 +
        // 16 = 224.
        var heapDataSize = ms.Position + Roots.Length * 8;
        heapDataSize = (heapDataSize + 15) & ~15; // the entry table is 16-aligned
        heapDataSize += entries.Length * (8 + 4 * 4 + 4);
        heapDataSize = (heapDataSize + 15) & ~15; // the cache indices follow the 16-aligned entry table
        heapDataSize += CacheIndices.Length * 16 + CacheRecords.Length * 8;
        var heapBase = ms.Position;
        foreach (var r in Roots) Ptr(heapDataSize + stringOffsets[r]);
        Pad16();

        // the chunk table: every distinct GUID the entries and the cache records name; both store
        // an index into it
        var chunkGuids = entries.Select(e => e.ChunkId).Concat(CacheRecords.Select(r => r.ChunkId)).Distinct().ToArray();
        // Distinct keeps first-seen order, so the entries' GUIDs (in hash order) come first and
        // each GUID gets one index that every entry or record naming it shares.
        var chunkNo = new Dictionary<Guid, int>(chunkGuids.Length);
        for (int i = 0; i < chunkGuids.Length; i++) chunkNo[chunkGuids[i]] = i;

        var entryListPtr = ms.Position;
        foreach (var e in entries)
        {
            U64(e.NameHash); U32(e.CompressedStartOffset); U32(e.CompressedEndOffset);
            U32(e.Offset); U32(e.Size); I32(chunkNo[e.ChunkId]);
        }

        Pad16();

        var cacheIndexPtr = ms.Position;
        foreach (var c in CacheIndices)
        {
            Ptr(heapDataSize + stringOffsets[c.Name]);
            U32(c.Start); U32(c.Count);
        }

        var cacheRecordsPtr = ms.Position;
        foreach (var r in CacheRecords)
        {
            U32(r.DecompressedSize);
            I32(chunkNo[r.ChunkId]);
        }
        // The prediction above must match the real layout, because the string pointers were
        // already written from it.
        if (ms.Position != heapDataSize)
            throw new InvalidDataException($"Collector writer: string table at {ms.Position}, expected {heapDataSize}.");
        ms.Write(stringTable);

        // The chunk table starts 16-aligned after the string table.
        Pad16();
        var chunkListPtr = ms.Position;
        foreach (var g in chunkGuids) ms.Write(g.ToByteArray());

        var fixupsOffset = ms.Position;
        // Each fixup is the u32 file position of a pointer slot, in the order Ptr was called:
        // header, roots, then cache indices.
        foreach (var f in fixups) U32(f);
        var fixupsSize = (uint)(ms.Position - fixupsOffset);

        var bytes = ms.ToArray();
        // Patches the header placeholders: offset 4 holds the roots, 16 the entries, 28 the cache
        // indices, 40 the cache records, 48 the chunk table and 56 the string table, matching the
        // order Parse reads them.
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(4), heapBase);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16), entryListPtr);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(28), cacheIndexPtr);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(40), cacheRecordsPtr);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(48), chunkListPtr);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(56), heapDataSize);

        return (bytes, (uint)fixupsOffset, fixupsSize);
    }

    public struct Entry
    {
        public ulong NameHash;
        public uint CompressedStartOffset;
        public uint CompressedEndOffset;
        public uint Offset;
        public uint Size;
        public Guid ChunkId;
    }
}
