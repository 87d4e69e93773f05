/*
 * Writes the values that FifaBinaryReader reads, straight to the stream with no buffering, so the
 * stream's position and length are current after every call.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.IO;

public sealed class FifaBinaryWriter(Stream stream)
{
    private readonly Stream _stream = stream ?? throw new ArgumentNullException(nameof(stream));

    public Stream BaseStream => _stream;

    public void WriteByte(byte value) => _stream.WriteByte(value);

    public void WriteBytes(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);

    public void WriteUInt16LittleEndian(ushort value)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        _stream.Write(b);
    }

    public void WriteUInt24LittleEndian(uint value)
    {
        if (value > 0xFFFFFF) throw new OverflowException($"{value} does not fit in 24 bits.");
        _stream.Write([(byte)value, (byte)(value >> 8), (byte)(value >> 16)]);
    }

    public void WriteUInt32LittleEndian(uint value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        _stream.Write(b);
    }

    public void WriteInt32LittleEndian(int value) => WriteUInt32LittleEndian((uint)value);

    public void WriteUInt64LittleEndian(ulong value)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(b, value);
        _stream.Write(b);
    }

    public void Write7BitEncodedInt(int value) => Write7BitEncodedLong((uint)value);

    public void Write7BitEncodedLong(long value)
    {
        ulong v = (ulong)value;
        while (v >= 0x80)
        {
            _stream.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        _stream.WriteByte((byte)v);
    }

    public void WriteLengthPrefixedString(string? value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        Write7BitEncodedInt(bytes.Length);
        _stream.Write(bytes);
    }

    public void WriteGuid(Guid value)
    {
        Span<byte> b = stackalloc byte[16];
        value.TryWriteBytes(b);
        _stream.Write(b);
    }

    public void WriteSha1(byte[] sha1)
    {
        if (sha1.Length != 20) throw new ArgumentException("A SHA-1 digest is 20 bytes.", nameof(sha1));
        _stream.Write(sha1);
    }
}
