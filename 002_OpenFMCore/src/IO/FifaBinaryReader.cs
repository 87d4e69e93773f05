/*
 * Reads the mod container's little-endian values straight from a seekable stream: fixed-width
 * integers, .NET-style 7-bit encoded lengths, strings prefixed by such a length (UTF-8), GUIDs in
 * .NET byte order and 20-byte SHA-1 digests. Position is the stream's own position.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.IO;

public sealed class FifaBinaryReader(Stream stream)
{
    private readonly Stream _stream = stream ?? throw new ArgumentNullException(nameof(stream));

    public Stream BaseStream => _stream;

    public long Position
    {
        get => _stream.Position;
        set => _stream.Position = value;
    }

    public void Skip(long count) => _stream.Position += count;

    public byte ReadByte()
    {
        int b = _stream.ReadByte();
        if (b < 0) throw new EndOfStreamException();
        return (byte)b;
    }

    public byte[] ReadBytes(int count)
    {
        if (count < 0) throw new InvalidDataException($"Negative length {count}.");
        var buf = new byte[count];
        _stream.ReadExactly(buf);
        return buf;
    }

    private ReadOnlySpan<byte> Take(int n) => ReadBytes(n);

    public ushort ReadUInt16LittleEndian() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public uint ReadUInt24LittleEndian()
    {
        var b = Take(3);
        return (uint)(b[0] | (b[1] << 8) | (b[2] << 16));
    }
    public uint ReadUInt32LittleEndian() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int ReadInt32LittleEndian() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong ReadUInt64LittleEndian() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

    public int Read7BitEncodedInt()
    {
        int result = 0, shift = 0;
        byte b;
        do
        {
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
            if (shift == 10 * 7) throw new FormatException("Bad 7-bit long.");
            b = ReadByte();
            result |= (long)(b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return result;
    }

    public string ReadLengthPrefixedString() => Encoding.UTF8.GetString(ReadBytes(Read7BitEncodedInt()));

    public Guid ReadGuid() => new(Take(16));

    public byte[] ReadSha1() => ReadBytes(20);
}
