/*
 * Models the pack format in memory. T3DbFile.Read checks the container header, slices each table's
 * byte block out by its directory offsets, and parses each block's 40-byte header and 16-byte
 * column descriptors into a T3DbTable. Each table keeps its own copy of its block, and all record
 * reads and writes act directly on that array: bit by bit for packed fields, and as fixed-width
 * byte slices for strings. Bytes outside the fields being written are never changed. ToBytes hands
 * serialization to Write.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.LegacyDb;

/// <summary>
/// One typed column inside a legacy *.dat table record.
/// </summary>
public sealed class T3DbField
{
    /// <summary>0 = fixed-width UTF-8 string; other codes are bit-packed values.</summary>
    public          uint    Type      { get; init; }
    public          int     BitOffset { get; init; }   // start within the record, in bits
    public required string  ShortName { get; init; }   // ASCII code, e.g. "qMCH", "pres"
    public          int     DepthBits { get; init; }   // width in bits (8*bytes for strings)

    /// <summary>
    /// Only type code 0 counts as a string; GetString and SetString reject every other type.
    /// </summary>
    public bool IsString => Type == 0;
}

/// <summary>
/// A *.dat table. <see cref="RawBlock"/> is the table's exact byte region from the pack,
/// starting at its header; <see cref="RecordsOffset"/> is the record array.
/// Records are read/written by row via <see cref="GetRaw"/>/<see cref="SetRaw"/>/<see cref="GetString"/>/<see cref="SetString"/>;
/// the whole block round-trips byte-identical when records are untouched.
/// </summary>
public sealed class T3DbTable
{
    public required string ShortName { get; init; }
    public uint   TableHash { get; init; }
    public uint   FormatVersion { get; init; }
    /// <summary>bytes per record (ceil of RecordBitWidth/8)</summary>
    public int    RecordByteWidth { get; init; }
    public int    RecordBitWidth  { get; init; }
    /// <summary>LIVE record count — stored at block offset 20. INSERT grows it in place or via block-resize.</summary>
    public ushort RecordCount    { get; internal set; }  // internal setter for in-place row append.
    /// <summary>
    /// ParseTable does not check capacity against the block length, so callers compare the two
    /// themselves, as TryAppendRow does.
    /// </summary>
    public ushort RecordCapacity { get; init; }
    /// <summary>The uint at block offset 0x24.</summary>
    public uint   TailWord { get; init; }

    /// <summary>Column descriptors (16 bytes each, following the 40-byte table header).</summary>
    public required IReadOnlyList<T3DbField> Fields { get; init; }
    /// <summary>The table's own bytes from the pack: header + descriptors + record array.</summary>
    public required byte[] RawBlock { get; init; }
    /// <summary>Byte offset of the record array inside <see cref="RawBlock"/>.</summary>
    public int RecordsOffset { get; init; }
    /// <summary>Trailing bytes after the live records (secondary-index/metadata region).</summary>
    public int TrailingLength => RawBlock.Length - RecordsOffset - RecordCount * RecordByteWidth;

    /// <summary>
    /// Linear search returning the first descriptor with that exact, case-sensitive name, or null.
    /// </summary>
    public T3DbField? Field(string shortName)
    {
        foreach (var f in Fields) if (f.ShortName == shortName) return f;
        return null;
    }

    private Span<byte> Record(int row)
    {
        // The uint cast turns a negative row into a large value, so one comparison rejects rows
        // below 0 and at or past RecordCount; spare capacity slots cannot be addressed here.
        if ((uint)row >= RecordCount) throw new ArgumentOutOfRangeException(nameof(row));
        // Example: RecordsOffset 120, width 13 and row 2 give bytes 146..158.
        return RawBlock.AsSpan(RecordsOffset + row * RecordByteWidth, RecordByteWidth);
    }

    /// <summary>Raw bytes of a record.</summary>
    public Span<byte> RecordSpan(int row) => Record(row);

    /// <summary>LSB-first bit-addressable read/write for any field type.</summary>
    public ulong GetRaw(int row, T3DbField f)
    {
        var rec = Record(row); ulong value = 0;
        // Bit b of the value comes from record bit BitOffset + b, found in byte bit >> 3 at
        // position bit & 7 counted from the least significant end. Example: BitOffset 13 with
        // DepthBits 5 reads byte 1 bits 5..7, then byte 2 bits 0..1.
        for (int b = 0; b < f.DepthBits; b++)
        {
            int bit = f.BitOffset + b;
            if ((rec[bit >> 3] >> (bit & 7) & 1) != 0) value |= 1UL << b;
        }
        return value;
    }

    public void SetRaw(int row, T3DbField f, ulong value)
    {
        // The range test is skipped at 64 bits because C# masks a 64-bit shift count to six bits,
        // so 1UL << 64 is 1. For 5 bits the limit is 32: 31 fits, and 32 throws before any bit is
        // written.
        if (f.DepthBits < 64 && value >= (1UL << f.DepthBits))
            throw new ArgumentOutOfRangeException(nameof(value), $"{value} does not fit in {f.DepthBits} bits.");
        var rec = Record(row);
        for (int b = 0; b < f.DepthBits; b++)
        {
            int bit = f.BitOffset + b;
            // Each bit is set or cleared on its own, so neighbouring fields that share the same
            // bytes keep their bits.
            byte mask = (byte)(1 << (bit & 7));
            if ((value >> b & 1UL) != 0) rec[bit >> 3] |= mask;
            else rec[bit >> 3] &= (byte)~mask;
        }
    }

    /// <summary>Fixed-width, NUL-terminated UTF-8 string field of the declared depth.</summary>
    public string GetString(int row, T3DbField f)
    {
        if (!f.IsString) throw new ArgumentException(f.ShortName + " is not a string field.");
        // A string must start on a byte boundary because it is read as a byte slice of DepthBits /
        // 8 bytes.
        if ((f.BitOffset & 7) != 0)
            throw new InvalidDataException("String field " + f.ShortName + " not byte-aligned.");
        var bytes = Record(row).Slice(f.BitOffset >> 3, f.DepthBits >> 3);
        // Bytes after the first NUL are ignored; a string filling the whole width has no NUL and
        // is read in full.
        int end = bytes.IndexOf((byte)0);                                 // NUL-terminated
        return Encoding.UTF8.GetString(end < 0 ? bytes : bytes.Slice(0, end));
    }

    public void SetString(int row, T3DbField f, string value)
    {
        if (!f.IsString) throw new ArgumentException(f.ShortName + " is not a string field.");
        if ((f.BitOffset & 7) != 0)
            throw new InvalidDataException("String field " + f.ShortName + " not byte-aligned.");
        var dst = Record(row).Slice(f.BitOffset >> 3, f.DepthBits >> 3);
        // The limit is in UTF-8 bytes, not characters: a 4-byte field takes "abcd" but not "abcé",
        // which needs 5. A value exactly the field width is stored with no terminator.
        if (Encoding.UTF8.GetByteCount(value) > dst.Length)
            throw new ArgumentException($"'{value}' exceeds {dst.Length} bytes.");
        // Clearing first pads the unused tail with zeros, so a shorter new value leaves no bytes
        // of the old one behind.
        dst.Clear();
        Encoding.UTF8.GetBytes(value.AsSpan(), dst);
    }
}

/// <summary>
/// *.dat pack: <c>'DB'</c> magic @0, version @2, totalSize @8 (64-bit), tableCount @16, headerHash @20,
/// then the directory (tableCount × [name:4][offset:4], offsets relative to the directory's end) and the table blocks.
/// </summary>
public sealed partial class T3DbFile
{
    public const ushort Magic = 0x4244; // 'DB'

    public ushort Version    { get; init; }
    public uint   HeaderHash { get; init; }
    public required IReadOnlyList<T3DbTable> Tables { get; init; }

    public T3DbTable? Table(string shortName)
    {
        foreach (var t in Tables) if (t.ShortName == shortName) return t;
        return null;
    }

    /// <summary>Parse the container and per-table headers; does not decode columns.</summary>
    public static T3DbFile Read(string path) => Read(File.ReadAllBytes(path));

    public static T3DbFile Read(byte[] bytes)
    {
        // The 24-byte minimum covers the fixed header fields read below, from the magic at 0 to
        // headerHash at 20.
        if (bytes.Length < 24 || BinaryPrimitives.ReadUInt16LittleEndian(bytes) != Magic)
            throw new InvalidDataException("Not a t3db database (missing 'DB' magic).");
        ushort version   = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2));
        ulong  totalSize = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(8));
        // totalSize must equal the actual byte count, so a truncated or padded file is rejected.
        if ((long)totalSize != bytes.Length)
            throw new InvalidDataException($"t3db totalSize {totalSize} != file length {bytes.Length}.");
        uint   rawTableCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16));
        // Each directory entry takes 8 bytes after the 24-byte header, so a 100-byte file allows
        // at most (100 - 24) / 8 = 9 tables; this also keeps the int cast and the dirBase
        // arithmetic in range.
        if (rawTableCount > (uint)((bytes.Length - 24) / 8))
            throw new InvalidDataException($"t3db tableCount {rawTableCount} exceeds file length {bytes.Length}.");
        int    tableCount = (int)rawTableCount;
        uint   headerHash = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(20));
        // Table offsets count from the end of the directory: with 3 tables dirBase is 24 + 3*8 =
        // 48.
        int    dirBase    = 24 + tableCount * 8;

        var entries = new (string Name, uint Offset)[tableCount];
        for (int i = 0; i < tableCount; i++)
        {
            int p = 24 + i * 8;
            entries[i] = (Encoding.ASCII.GetString(bytes, p, 4),
                          BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(p + 4)));
        }
        var tables = new List<T3DbTable>(tableCount);
        for (int i = 0; i < tableCount; i++)
        {
            int start = dirBase + (int)entries[i].Offset;
            // A block runs from its own offset to the next entry's offset, and the last one runs
            // to the end of the file; offsets that go backwards fail the end < start test below.
            int end   = i + 1 < tableCount ? dirBase + (int)entries[i + 1].Offset : bytes.Length;
            if (start < dirBase || end > bytes.Length || end < start)
                throw new InvalidDataException($"Table {entries[i].Name} block [{start},{end}) out of range.");
            // ToArray copies the slice, so each table owns a separate array and edits never reach
            // the input bytes.
            tables.Add(ParseTable(entries[i].Name, bytes.AsSpan(start, end - start).ToArray()));
        }
        return new T3DbFile { Version = version, HeaderHash = headerHash, Tables = tables };
    }

    private static T3DbTable ParseTable(string name, byte[] block)
    {
        // Every block must at least hold the 40-byte table header.
        if (block.Length < 40) throw new InvalidDataException($"Table {name}: block too small ({block.Length} B).");
        var span = block.AsSpan();
        uint tableHash    = BinaryPrimitives.ReadUInt32LittleEndian(span);
        uint formatVer    = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        // Header fields as read here: hash at 0, format version at 4, byte width at 8, bit width
        // at 12, counts at 20 and 22, field count at 28, tail word at 36.
        int  recordBytes  = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[8..]);
        int  recordBits   = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        ushort recordCount    = BinaryPrimitives.ReadUInt16LittleEndian(span[20..]);
        ushort recordCapacity = BinaryPrimitives.ReadUInt16LittleEndian(span[22..]);
        uint rawFieldCount = BinaryPrimitives.ReadUInt32LittleEndian(span[28..]);
        // The descriptor count is bounded by the 16-byte slots that fit after the header before it
        // is cast to int.
        if (rawFieldCount > (uint)((block.Length - 40) / 16))
            throw new InvalidDataException($"Table {name}: descriptor array exceeds block.");
        int  fieldCount   = (int)rawFieldCount;
        uint tailWord     = BinaryPrimitives.ReadUInt32LittleEndian(span[36..]);
        // The byte width must be exactly the bit width rounded up: 97 bits need 13 bytes, 96 need
        // 12.
        if (recordBytes != (recordBits + 7) / 8)
            throw new InvalidDataException($"Table {name}: recordByteWidth {recordBytes} != ceil({recordBits}/8).");

        var fields = new List<T3DbField>(fieldCount);
        // With 5 descriptors the records start at 40 + 5*16 = 120.
        int  recordsStart = 40 + fieldCount * 16; // descriptor array follows the 40-byte header
        if (block.Length < recordsStart) throw new InvalidDataException($"Table {name}: descriptor array exceeds block.");
        for (int i = 0; i < fieldCount; i++)
        {
            int p = 40 + i * 16;
            fields.Add(new T3DbField
            {
                Type      = BinaryPrimitives.ReadUInt32LittleEndian(span[p..]),
                BitOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[(p + 4)..]),
                ShortName = Encoding.ASCII.GetString(block, p + 8, 4),
                DepthBits = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[(p + 12)..]),
            });
        }
        // The product is computed in long, so a large count times width cannot overflow before the
        // comparison.
        long dataBytes = (long)recordCount * recordBytes;
        // Only the live records must fit; bytes beyond them are allowed and become the table's
        // trailing region.
        if (recordsStart + dataBytes > block.Length)
            throw new InvalidDataException($"Table {name}: record array exceeds block " +
                $"({recordsStart} + {dataBytes} > {block.Length}).");
        return new T3DbTable
        {
            ShortName = name, TableHash = tableHash, FormatVersion = formatVer,
            RecordByteWidth = recordBytes, RecordBitWidth = recordBits,
            RecordCount = recordCount, RecordCapacity = recordCapacity,
            TailWord = tailWord,
            Fields = fields, RawBlock = block, RecordsOffset = recordsStart,
        };
    }

    /// <summary>
    /// Re-serialize the file to a byte array via <see cref="Write"/>.
    /// </summary>
    public byte[] ToBytes()
    {
        // Write is given a growable memory stream, and the result is a new array holding exactly
        // the bytes written.
        using var ms = new MemoryStream();
        Write(ms);
        return ms.ToArray();
    }
}
