/*
 * Reads the engine's binary files from a stream: little- and big-endian integers, GUIDs, SHA1
 * hashes, 7-bit encoded lengths and the several string forms the formats use.
 */
using System.Buffers.Binary;
using System.Text;

namespace Sdk.IO;

public class FileReader : IDisposable
{
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly bool _isLittleEndian;
    private readonly byte[] _buffer = new byte[32];

    /// <summary>logName only asked the original to name the file in its log; nothing is logged here.</summary>
    public FileReader(Stream stream, bool leaveOpen = false, bool isLittleEndian = true, bool useFastStrings = false, bool logName = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
        _leaveOpen = leaveOpen;
        _isLittleEndian = isLittleEndian;
    }

    /// <summary>useFastStrings only chose a faster string path in the original; strings read the same.</summary>
    public FileReader(Stream stream, bool useFastStrings, bool leaveOpen) : this(stream, leaveOpen, true, useFastStrings)
    {
    }

    public Stream BaseStream => _stream;

    public long Position
    {
        get => _stream.Position;
        set => _stream.Position = value;
    }

    public long Length => _stream.Length;

    private ReadOnlySpan<byte> Fill(int count)
    {
        _stream.ReadExactly(_buffer, 0, count);
        return _buffer.AsSpan(0, count);
    }

    public byte ReadByte()
    {
        int value = _stream.ReadByte();
        if (value < 0)
            throw new EndOfStreamException();
        return (byte)value;
    }

    public sbyte ReadSByte() => (sbyte)ReadByte();

    public bool ReadBoolean() => ReadByte() != 0;

    public byte[] ReadBytes(int count)
    {
        byte[] bytes = new byte[count];
        _stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Reads into the span; with exactly set a short read throws, otherwise the count read is returned.</summary>
    public int ReadBytes(Span<byte> destination, bool exactly = true)
    {
        if (exactly)
        {
            _stream.ReadExactly(destination);
            return destination.Length;
        }

        return _stream.ReadAtLeast(destination, destination.Length, throwOnEndOfStream: false);
    }

    public void Pad(int alignment)
    {
        long position = _stream.Position;
        if (position % alignment != 0)
            _stream.Position = position + (alignment - position % alignment);
    }

    public short ReadInt16LittleEndian() => BinaryPrimitives.ReadInt16LittleEndian(Fill(2));
    public ushort ReadUInt16LittleEndian() => BinaryPrimitives.ReadUInt16LittleEndian(Fill(2));
    public ushort ReadUInt16BigEndian() => BinaryPrimitives.ReadUInt16BigEndian(Fill(2));
    public int ReadInt32LittleEndian() => BinaryPrimitives.ReadInt32LittleEndian(Fill(4));
    public int ReadInt32BigEndian() => BinaryPrimitives.ReadInt32BigEndian(Fill(4));
    public uint ReadUInt32LittleEndian() => BinaryPrimitives.ReadUInt32LittleEndian(Fill(4));
    public uint ReadUInt32BigEndian() => BinaryPrimitives.ReadUInt32BigEndian(Fill(4));
    public long ReadInt64LittleEndian() => BinaryPrimitives.ReadInt64LittleEndian(Fill(8));
    public long ReadInt64BigEndian() => BinaryPrimitives.ReadInt64BigEndian(Fill(8));
    public ulong ReadUInt64LittleEndian() => BinaryPrimitives.ReadUInt64LittleEndian(Fill(8));
    public ulong ReadUInt64BigEndian() => BinaryPrimitives.ReadUInt64BigEndian(Fill(8));
    public float ReadSingleLittleEndian() => BinaryPrimitives.ReadSingleLittleEndian(Fill(4));
    public double ReadDoubleLittleEndian() => BinaryPrimitives.ReadDoubleLittleEndian(Fill(8));

    public uint ReadUInt24LittleEndian()
    {
        ReadOnlySpan<byte> b = Fill(3);
        return b[0] | ((uint)b[1] << 8) | ((uint)b[2] << 16);
    }

    public int ReadInt32(Endian endian) => endian == Endian.Big ? ReadInt32BigEndian() : ReadInt32LittleEndian();
    public uint ReadUInt32(Endian endian) => endian == Endian.Big ? ReadUInt32BigEndian() : ReadUInt32LittleEndian();
    public uint ReadUInt32() => ReadUInt32(_isLittleEndian ? Endian.Little : Endian.Big);

    public Guid ReadGuid() => ReadGuid(Endian.Little);

    /// <summary>Little: the 16 bytes in .NET order. Big: the first three fields byte-swapped.</summary>
    public Guid ReadGuid(Endian endian) => new Guid(Fill(16), bigEndian: endian == Endian.Big);

    public Guid ReadGuidLittleEndian() => ReadGuid(Endian.Little);

    /// <summary>The 16 bytes stored in reverse order.</summary>
    public Guid ReadReversedGuidLittleEndian()
    {
        Span<byte> bytes = stackalloc byte[16];
        Fill(16).CopyTo(bytes);
        bytes.Reverse();
        return new Guid(bytes);
    }

    public Sha1Hash ReadSha1Hash() => new Sha1Hash(Fill(20));

    public int Read7BitEncodedInt() => (int)Read7BitEncodedLong();

    public long Read7BitEncodedLong()
    {
        long result = 0;
        int shift = 0;
        byte current;
        do
        {
            current = ReadByte();
            result |= (long)(current & 0x7F) << shift;
            shift += 7;
        } while ((current & 0x80) != 0);

        return result;
    }

    public string ReadNullTerminatedString()
    {
        using var bytes = new MemoryStream();
        while (true)
        {
            byte b = ReadByte();
            if (b == 0)
                break;
            bytes.WriteByte(b);
        }

        return Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
    }

    /// <summary>A fixed-size field; the text ends at the first zero byte.</summary>
    public string ReadSizedString(int size)
    {
        byte[] bytes = ReadBytes(size);
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, end < 0 ? size : end);
    }

    /// <summary>A 7-bit encoded byte count, then the text (a trailing zero, if counted, is dropped).</summary>
    public string ReadLengthPrefixedString()
    {
        int length = Read7BitEncodedInt();
        return ReadSizedString(length);
    }

    public void Dispose()
    {
        if (!_leaveOpen)
            _stream.Dispose();
        GC.SuppressFinalize(this);
    }
}
