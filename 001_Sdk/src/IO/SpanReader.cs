/*
 * Reads fixed-width integers, floats, Guids, 7-bit varints and ASCII strings in sequence from a
 * read-only byte span, keeping a cursor that callers may also set through Position. Fixed-width
 * reads take their bytes from ReadBytesSpan with the value's width, while the varint reads pull
 * one byte at a time through ReadByte.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Sdk.IO;

public ref partial struct SpanReader
{
    readonly ReadOnlySpan<byte> _buffer;
    int _position;

    public SpanReader(ReadOnlySpan<byte> data) => _buffer = data;

    public int Position { readonly get => _position; set => _position = value; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ushort ReadUInt16LittleEndian() => BinaryPrimitives.ReadUInt16LittleEndian(ReadBytesSpan(sizeof(ushort)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ushort ReadUInt16BigEndian() => BinaryPrimitives.ReadUInt16BigEndian(ReadBytesSpan(sizeof(ushort)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint ReadUInt24LittleEndian()
    {
        // Bytes 01 02 03 read as 0x030201 here and as 0x010203 in the big-endian form.
        var bytes = ReadBytesSpan(3);
        return bytes[0] | ((uint)bytes[1] << 8) | ((uint)bytes[2] << 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint ReadUInt24BigEndian()
    {
        var bytes = ReadBytesSpan(3);
        return ((uint)bytes[0] << 16) | ((uint)bytes[1] << 8) | bytes[2];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint ReadUInt32LittleEndian() => BinaryPrimitives.ReadUInt32LittleEndian(ReadBytesSpan(sizeof(uint)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint ReadUInt32BigEndian() => BinaryPrimitives.ReadUInt32BigEndian(ReadBytesSpan(sizeof(uint)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int ReadInt32LittleEndian() => BinaryPrimitives.ReadInt32LittleEndian(ReadBytesSpan(sizeof(int)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int ReadInt32BigEndian() => BinaryPrimitives.ReadInt32BigEndian(ReadBytesSpan(sizeof(int)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long ReadInt64LittleEndian() => BinaryPrimitives.ReadInt64LittleEndian(ReadBytesSpan(sizeof(long)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ulong ReadUInt64LittleEndian() => BinaryPrimitives.ReadUInt64LittleEndian(ReadBytesSpan(sizeof(ulong)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ReadSingleLittleEndian() => BinaryPrimitives.ReadSingleLittleEndian(ReadBytesSpan(sizeof(float)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double ReadDoubleLittleEndian() => BinaryPrimitives.ReadDoubleLittleEndian(ReadBytesSpan(sizeof(double)));

    /// <summary>
    /// The Guid span constructor reads the first three fields little-endian, matching
    /// Guid.ToByteArray order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Guid ReadGuidLittleEndian() => new(ReadBytesSpan(16));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Sha1Hash ReadSha1Hash() => MemoryMarshal.Read<Sha1Hash>(ReadBytesSpan(20));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Read7BitEncodedInt()
    {
        var result = 0;
        var bitsRead = 0;

        byte currentByte;
        do
        {
            currentByte = ReadByte();
            result |= (currentByte & 0x7F) << bitsRead;
            bitsRead += 7;
        } while ((currentByte & 0x80) != 0);

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long Read7BitEncodedLong()
    {
        var result = 0L;
        var bitsRead = 0;

        byte currentByte;
        do
        {
            currentByte = ReadByte();
            // Casting to long before shifting lets groups land above bit 31.
            result |= (long)(currentByte & 0x7F) << bitsRead;
            bitsRead += 7;
        } while ((currentByte & 0x80) != 0);

        return result;
    }

    /// <summary>
    /// Reads a fixed-width field and drops only trailing zero bytes, so "ab\0\0" with byteCount 4
    /// gives "ab" while interior zeros are kept; Encoding.ASCII turns any byte above 0x7F into '?'.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public string ReadSizedAsciiString(int byteCount)
    {
        if (byteCount < 0)
            throw new ArgumentOutOfRangeException(nameof(byteCount));

        // Returns early without reading, so the cursor stays put.
        if (byteCount == 0)
            return string.Empty;

        var span = ReadBytesSpan(byteCount);

        var actualLength = span.Length;
        while (actualLength > 0 && span[actualLength - 1] == 0)
            actualLength--;

        return actualLength is > 0 ? _ascii.GetString(span[..actualLength]) : string.Empty;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public string ReadLengthPrefixedAsciiString()
    {
        // A decoded negative length reaches ReadSizedAsciiString and throws
        // ArgumentOutOfRangeException.
        var length = Read7BitEncodedInt();
        return ReadSizedAsciiString(length);
    }

    static readonly Encoding _ascii = Encoding.ASCII;
}
