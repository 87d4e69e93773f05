/*
 * Writes values in sequence into a growing in-memory buffer, the counterpart of
 * FrostbiteBinaryReader: integers of both byte orders, 7-bit encoded lengths, null-terminated
 * strings and GUIDs in .NET byte order. ToArray returns what was written.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Frostbite;

public sealed class FrostbiteBinaryWriter
{
    private readonly MemoryStream _ms = new();

    public int Length => (int)_ms.Length;
    public byte[] ToArray() => _ms.ToArray();

    public void WriteByte(byte value) => _ms.WriteByte(value);
    public void WriteBytes(ReadOnlySpan<byte> bytes) => _ms.Write(bytes);

    private void Put(ReadOnlySpan<byte> b) => _ms.Write(b);

    public void WriteInt32LE(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); Put(b); }
    public void WriteUInt32LE(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); Put(b); }
    public void WriteInt64LE(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); Put(b); }
    public void WriteSingleLE(float v) => WriteInt32LE(BitConverter.SingleToInt32Bits(v));
    public void WriteDoubleLE(double v) => WriteInt64LE(BitConverter.DoubleToInt64Bits(v));

    public void WriteUInt16BE(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); Put(b); }
    public void WriteInt32BE(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); Put(b); }
    public void WriteUInt32BE(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); Put(b); }
    public void WriteUInt64BE(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); Put(b); }

    public void Write7BitEncodedInt(int value) => Write7BitEncodedLong((uint)value);

    public void Write7BitEncodedLong(long value)
    {
        ulong v = (ulong)value;
        while (v >= 0x80) { _ms.WriteByte((byte)(v | 0x80)); v >>= 7; }
        _ms.WriteByte((byte)v);
    }

    public void WriteNullTerminatedString(string s)
    {
        Put(Encoding.ASCII.GetBytes(s));
        _ms.WriteByte(0);
    }

    public void WriteGuid(Guid g) { Span<byte> b = stackalloc byte[16]; g.TryWriteBytes(b); Put(b); }
}
