/*
 * Writes the engine's binary files to a stream, the mirror of FileReader.
 */
using System.Buffers.Binary;
using System.Text;

namespace Sdk.IO;

public class FileWriter : IDisposable
{
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly byte[] _buffer = new byte[16];

    /// <summary>useFastStrings only chose a faster string path in the original; strings write the same.</summary>
    public FileWriter(Stream stream, bool useFastStrings = false, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
        _leaveOpen = leaveOpen;
    }

    public Stream BaseStream => _stream;

    public long Position
    {
        get => _stream.Position;
        set => _stream.Position = value;
    }

    public long Length => _stream.Length;

    private Span<byte> Buf(int count) => _buffer.AsSpan(0, count);

    private void Flush(int count) => _stream.Write(_buffer, 0, count);

    public void Write(byte value) => _stream.WriteByte(value);
    public void Write(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);
    public void Write(byte[] bytes) => _stream.Write(bytes);
    public void WriteBytes(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);
    public void WriteBytes(byte[] bytes, int offset, int count) => _stream.Write(bytes, offset, count);
    public void WriteByte(byte value) => _stream.WriteByte(value);
    public void WriteBoolean(bool value) => _stream.WriteByte(value ? (byte)1 : (byte)0);

    public void WriteUInt16LittleEndian(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Buf(2), value); Flush(2); }
    public void WriteUInt16BigEndian(ushort value) { BinaryPrimitives.WriteUInt16BigEndian(Buf(2), value); Flush(2); }
    public void WriteInt16LittleEndian(short value) { BinaryPrimitives.WriteInt16LittleEndian(Buf(2), value); Flush(2); }
    public void WriteInt32LittleEndian(int value) { BinaryPrimitives.WriteInt32LittleEndian(Buf(4), value); Flush(4); }
    public void WriteInt32BigEndian(int value) { BinaryPrimitives.WriteInt32BigEndian(Buf(4), value); Flush(4); }
    public void WriteUInt32LittleEndian(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Buf(4), value); Flush(4); }
    public void WriteUInt32BigEndian(uint value) { BinaryPrimitives.WriteUInt32BigEndian(Buf(4), value); Flush(4); }
    public void WriteInt64LittleEndian(long value) { BinaryPrimitives.WriteInt64LittleEndian(Buf(8), value); Flush(8); }
    public void WriteUInt64LittleEndian(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Buf(8), value); Flush(8); }
    public void WriteUInt64BigEndian(ulong value) { BinaryPrimitives.WriteUInt64BigEndian(Buf(8), value); Flush(8); }
    public void WriteSingleLittleEndian(float value) { BinaryPrimitives.WriteSingleLittleEndian(Buf(4), value); Flush(4); }
    public void WriteDoubleLittleEndian(double value) { BinaryPrimitives.WriteDoubleLittleEndian(Buf(8), value); Flush(8); }

    public void WriteUInt32(uint value, Endian endian)
    {
        if (endian == Endian.Big) WriteUInt32BigEndian(value);
        else WriteUInt32LittleEndian(value);
    }

    public void WriteGuid(Guid value, Endian endian = Endian.Little)
    {
        value.TryWriteBytes(Buf(16), bigEndian: endian == Endian.Big, out _);
        Flush(16);
    }

    /// <summary>The mirror of FileReader.ReadReversedGuidLittleEndian.</summary>
    public void WriteReversedGuidLittleEndian(Guid value)
    {
        value.TryWriteBytes(Buf(16));
        Buf(16).Reverse();
        Flush(16);
    }

    public void WriteSha1Hash(Sha1Hash value) => _stream.Write(value.AsSpan());

    public void Write7BitEncodedInt(int value) => Write7BitEncodedLong((uint)value);

    public void Write7BitEncodedLong(long value)
    {
        ulong remaining = (ulong)value;
        while (remaining >= 0x80)
        {
            _stream.WriteByte((byte)(remaining | 0x80));
            remaining >>= 7;
        }

        _stream.WriteByte((byte)remaining);
    }

    public void WriteNullTerminatedString(string value)
    {
        _stream.Write(Encoding.UTF8.GetBytes(value));
        _stream.WriteByte(0);
    }

    /// <summary>A 7-bit encoded length that counts the trailing zero, then the text and the zero.</summary>
    public void WriteLengthPrefixedNullTerminatedString(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Write7BitEncodedInt(bytes.Length + 1);
        _stream.Write(bytes);
        _stream.WriteByte(0);
    }

    public void WriteLengthPrefixedString(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Write7BitEncodedInt(bytes.Length);
        _stream.Write(bytes);
    }

    /// <summary>The text in a field of exactly size bytes, zero-filled (longer text is cut).</summary>
    public void WriteFixedSizedString(string value, int size)
    {
        byte[] field = new byte[size];
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        Array.Copy(bytes, field, Math.Min(bytes.Length, size));
        _stream.Write(field);
    }

    public void WriteEmpty(int count)
    {
        for (int i = 0; i < count; i++)
            _stream.WriteByte(0);
    }

    public void Pad(int alignment)
    {
        while (_stream.Position % alignment != 0)
            _stream.WriteByte(0);
    }

    public void Dispose()
    {
        if (!_leaveOpen)
            _stream.Dispose();
        GC.SuppressFinalize(this);
    }
}
