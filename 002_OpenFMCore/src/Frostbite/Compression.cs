/*
 * Splits data into blocks of at most MaxBufferSize bytes and compresses each with Oodle. Each
 * block gets an 8-byte big-endian header holding its uncompressed size, the codec id and the
 * stored length. A block whose compression throws or grows is stored raw under the no-codec id.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Frostbite;

public static class Compression
{
    public const int MaxBufferSize = 0x40000;
    private const uint CodecLeviathan = 0x19;
    private const uint CodecNone = 0;

    /// <summary>Compress into the game's block framing with Leviathan, storing a block raw
    /// when compression fails or does not shrink it.</summary>
    public static byte[] CompressLeviathanFastest(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return [];
        using var output = new MemoryStream(data.Length / 2 + 16);
        Span<byte> header = stackalloc byte[8];
        // Sized for the largest block, since no block is longer than the smaller of the input
        // length and MaxBufferSize.
        var scratch = new byte[Oodle.GetCompressedBufferSizeNeeded(13, Math.Min(data.Length, MaxBufferSize))];
        int offset = 0;
        while (offset < data.Length)
        {
            var chunkLen = Math.Min(MaxBufferSize, data.Length - offset);
            var chunk = data.Slice(offset, chunkLen);
            var codec = CodecLeviathan;
            int compLen;
            try
            {
                compLen = Oodle.Compress(13, -4, chunk, scratch);
                // A compressed result exactly as long as the block is still kept compressed.
                if (compLen > chunkLen) { codec = CodecNone; compLen = chunkLen; }
            }
            catch
            {
                codec = CodecNone;
                compLen = chunkLen;
            }
            BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(chunkLen & 0xFFFFFF));
            // The codec id goes in the top byte and the stored length in the low 20 bits, which
            // hold any block up to MaxBufferSize.
            BinaryPrimitives.WriteUInt32BigEndian(header[4..], (codec << 24) | 0x700000u | (uint)(compLen & 0xFFFFF));
            output.Write(header);
            if (codec == CodecNone) output.Write(chunk);
            else output.Write(scratch, 0, compLen);
            offset += chunkLen;
        }
        return output.ToArray();
    }
}
