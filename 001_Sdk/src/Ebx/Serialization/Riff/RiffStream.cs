using System.Buffers.Binary;

namespace Sdk.Ebx.Serialization.Riff;

/// <summary>
/// Walks a RIFF file: "RIFF", the size of what follows, the form FourCC, then chunks of FourCC,
/// size and data, each padded to an even length.
/// </summary>
internal sealed class RiffStream(Stream stream)
{
    public const uint RiffFourCc = 0x46464952; // "RIFF"

    public void ReadHeader(out uint fourCc, out uint size)
    {
        if (ReadUInt32() != RiffFourCc)
            throw new InvalidDataException("Not a RIFF file");
        size = ReadUInt32();
        fourCc = ReadUInt32();
        size -= 4;
    }

    /// <summary>Reads the next chunk's header, hands its data to the callback, then moves past it.</summary>
    public void ReadNextChunk(ref uint size, Action<Stream, uint, uint> processChunk)
    {
        if (size < 8)
            throw new InvalidDataException("RIFF chunk past the end of its form");
        uint fourCc = ReadUInt32();
        uint chunkSize = ReadUInt32();
        long start = stream.Position;
        uint padded = (chunkSize + 1) & ~1u;
        processChunk(stream, fourCc, chunkSize);
        stream.Position = start + padded;
        size -= 8 + padded;
    }

    private uint ReadUInt32()
    {
        Span<byte> bytes = stackalloc byte[4];
        stream.ReadExactly(bytes);
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }
}
