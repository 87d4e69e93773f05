/*
 * Reads values in sequence from a byte array held by reference, with each read advancing one
 * shared Position by its size. Position can be set or skipped freely. Bounds are checked only when
 * a read happens, not when Position moves. Fixed-size reads go through Take, and integers of both
 * byte orders come from BinaryPrimitives.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Sequential binary reader over a byte array with explicit endianness
/// variants, used instead of <c>System.IO.BinaryReader</c>, which has no
/// big-endian reads.
/// </summary>
public sealed class FrostbiteBinaryReader(byte[] data)
{
    private readonly byte[] _data = data ?? throw new ArgumentNullException(nameof(data));

    public int Position { get; set; }
    public int Length => _data.Length;
    public bool Eof => Position >= _data.Length;

    public byte ReadByte()
    {
        if (Position >= _data.Length) throw new EndOfStreamException();
        return _data[Position++];
    }

    /// <summary>
    /// Does not advance Position; at or past the end it throws IndexOutOfRangeException rather than
    /// EndOfStreamException.
    /// </summary>
    public byte PeekByte() => _data[Position];

    public byte[] ReadBytes(int count)
    {
        if (count < 0 || Position + count > _data.Length) throw new EndOfStreamException();
        var result = _data.AsSpan(Position, count).ToArray();
        Position += count;
        return result;
    }

    /// <summary>
    /// No bounds check: Position may land past the end, which makes Eof true and the next read
    /// throw.
    /// </summary>
    public void Skip(int count) => Position += count;

    private ReadOnlySpan<byte> Take(int n)
    {
        // AsSpan throws ArgumentOutOfRangeException when fewer than n bytes remain, so a
        // fixed-size read fails before Position moves.
        var span = _data.AsSpan(Position, n);
        Position += n;
        return span;
    }

    // --- little-endian ---

    public ushort ReadUInt16LE() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public uint ReadUInt32LE() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int ReadInt32LE() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong ReadUInt64LE() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public long ReadInt64LE() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    /// <summary>
    /// Reinterprets the 32 raw bits as a float; no numeric conversion is done.
    /// </summary>
    public float ReadSingleLE() => BitConverter.Int32BitsToSingle(ReadInt32LE());
    public double ReadDoubleLE() => BitConverter.Int64BitsToDouble(ReadInt64LE());

    // --- big-endian ---

    public ushort ReadUInt16BE() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public uint ReadUInt32BE() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public int ReadInt32BE() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public ulong ReadUInt64BE() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));

    // --- variable-length ---

    /// <summary>.NET-style 7-bit encoded int.</summary>
    public int Read7BitEncodedInt()
    {
        int result = 0;
        int shift = 0;
        byte b;
        do
        {
            // Stops at 5 bytes. Example: 0x96 0x01 gives 0x16 | (0x01 << 7) = 150, while a sixth
            // byte after a continuation bit throws.
            if (shift == 5 * 7) throw new FormatException("Bad 7-bit int.");
            b = ReadByte();
            result |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return result;
    }

    public long Read7BitEncodedLong()
    {
        long result = 0;
        int shift = 0;
        byte b;
        do
        {
            // Reads up to 10 bytes; casting to long before the shift keeps bits above 31.
            if (shift == 10 * 7) throw new FormatException("Bad 7-bit long.");
            b = ReadByte();
            result |= (long)(b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return result;
    }

    // --- strings ---

    public string ReadNullTerminatedString()
    {
        int start = Position;
        while (Position < _data.Length && _data[Position] != 0) Position++;
        // Without a terminator, the string runs to the end of the data and no exception is raised.
        // Bytes outside ASCII decode as '?'.
        string s = Encoding.ASCII.GetString(_data, start, Position - start);
        if (Position < _data.Length) Position++; // skip past the terminator
        return s;
    }

    // --- guids ---

    /// <summary>
    /// Reads 16 bytes as a <see cref="Guid"/> in .NET byte order.
    /// </summary>
    public Guid ReadGuid() => new(Take(16));

    /// <summary>
    /// Reads a 16-byte GUID with its bytes reversed.
    /// </summary>
    public Guid ReadReversedGuid()
    {
        // ToArray copies first, so reversing leaves the underlying data unchanged. Byte 15 becomes
        // byte 0 of the Guid's .NET byte layout.
        Span<byte> bytes = Take(16).ToArray();
        bytes.Reverse();
        return new Guid(bytes);
    }
}
