/*
 * Turns a packed resource into its plain bytes, one block at a time. DecompressResource reads each
 * 8-byte header through ReadBlockHeader and slices off the compressed bytes that follow. It passes
 * both to DecompressBlock and appends the result. DecompressBlock picks a decoder from the
 * header's codec and returns a buffer of the declared size. ZSTD blocks that ask for a dictionary
 * use the one static dictionary, so SetEbxDictionary must be called before such resources are
 * read, and it affects every later call.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Frostbite resource decompression — the codec chain shared by EBX, RES
/// and chunk payloads.
/// </summary>
/// <remarks>
/// <para>
/// A compressed resource is a concatenation of blocks. Each block starts
/// with an 8-byte header, <b>always big-endian</b>:
/// </para>
/// <code>
/// u32BE A: bits 24.. = dictionary flag (non-zero ⇒ ZSTD dictionary), bits 0..23 = uncompressed size
/// u32BE B: bits 24.. = codec method code, bits 20..23 = guard nibble (must be 7), bits 0..19 = compressed size
/// </code>
/// <para>
/// ZSTD blocks with the dictionary flag set use the EBX dictionary supplied
/// through <see cref="SetEbxDictionary"/>.
/// </para>
/// </remarks>
public static class Decompression
{
    /// <summary>
    /// Shared by every caller in the process. It is set through SetEbxDictionary and read by each
    /// ZSTD block whose header carries the dictionary flag.
    /// </summary>
    private static byte[]? _ebxDictionary;

    public static void SetEbxDictionary(byte[] dictionary) => _ebxDictionary = dictionary;

    public readonly record struct BlockHeader(
        int DecompressedSize,
        CodecMethod Codec,
        int CompressedSize,
        bool UseDictionary);

    /// <summary>Parses an 8-byte block header. Validates the guard nibble.</summary>
    public static BlockHeader ReadBlockHeader(ReadOnlySpan<byte> input)
    {
        // Fewer than 8 bytes of input makes BinaryPrimitives throw. Example: A = 0x01004000 gives
        // dictionary flag 0x01 and uncompressed size 0x004000 = 16384. B = 0x11700800 gives method
        // code 0x11, guard 7 and compressed size 0x800 = 2048. The masks cap sizes at 16777215 and
        // 1048575 bytes.
        uint a = BinaryPrimitives.ReadUInt32BigEndian(input);
        uint b = BinaryPrimitives.ReadUInt32BigEndian(input[4..]);

        int decompressedSize = (int)(a & 0xFFFFFF);
        byte deflateFlag = (byte)(a >> 24);

        // Any byte is accepted here; a code with no matching case fails later in DecompressBlock's
        // default branch.
        var codec = (CodecMethod)(byte)(b >> 24);
        uint codecFlag = (b >> 20) & 0xF;
        int compressedSize = (int)(b & 0xFFFFF);

        if (codecFlag != 0x7)
            throw new InvalidDataException($"Bad codec guard nibble: expected 7, got 0x{codecFlag:X}.");

        return new BlockHeader(decompressedSize, codec, compressedSize, deflateFlag != 0);
    }

    /// <summary>
    /// Decompresses a full resource (ebx/res/chunk data): a sequence of blocks.
    /// </summary>
    public static byte[] DecompressResource(ReadOnlySpan<byte> input)
    {
        using var ms = new MemoryStream();
        int offset = 0;
        // Each pass consumes 8 header bytes plus the compressed size. A header or block that runs
        // past the end throws instead of being read short. Empty input returns an empty array.
        while (offset < input.Length)
        {
            var h = ReadBlockHeader(input[offset..]);
            offset += 8;
            ReadOnlySpan<byte> block = input.Slice(offset, h.CompressedSize);
            offset += h.CompressedSize;

            byte[] decompressed = DecompressBlock(h, block);
            ms.Write(decompressed);
        }
        return ms.ToArray();
    }

    private static byte[] DecompressBlock(BlockHeader h, ReadOnlySpan<byte> block)
    {
        switch (h.Codec)
        {
            case CodecMethod.None:
                // Stored blocks are copied as they are, and the declared uncompressed size is not
                // checked.
                return block.ToArray();

            case CodecMethod.Zlib:
            {
                var output = new byte[h.DecompressedSize];
                using var src = new MemoryStream(block.ToArray());
                using var inflater = new ZLibStream(src, CompressionMode.Decompress);
                // Here and for Gzip, ReadExactly throws EndOfStreamException if the stream yields
                // fewer than the declared bytes; any compressed data left after that is ignored.
                inflater.ReadExactly(output);
                return output;
            }

            case CodecMethod.Gzip:
            {
                var output = new byte[h.DecompressedSize];
                using var src = new MemoryStream(block.ToArray());
                using var inflater = new GZipStream(src, CompressionMode.Decompress);
                inflater.ReadExactly(output);
                return output;
            }

            case CodecMethod.ZSTD:
            {
                var output = new byte[h.DecompressedSize];
                // A new decompressor is made for each block, so a dictionary loaded for one block
                // never carries over to the next.
                using var decompressor = new ZstdSharp.Decompressor();
                if (h.UseDictionary && _ebxDictionary is not null)
                    decompressor.LoadDictionary(_ebxDictionary);
                int written = decompressor.Unwrap(block, output);
                if (written != h.DecompressedSize)
                    throw new InvalidDataException($"ZSTD size mismatch: {written} != {h.DecompressedSize}.");
                return output;
            }

            case CodecMethod.Kraken:
            case CodecMethod.Selkie:
            case CodecMethod.Leviathan:
            {
                var output = new byte[h.DecompressedSize];
                int written = Oodle.Decompress(block, output);
                if (written != h.DecompressedSize)
                    throw new InvalidDataException($"Oodle size mismatch: {written} != {h.DecompressedSize}.");
                return output;
            }

            default:
                throw new NotSupportedException($"Codec {h.Codec} not supported yet.");
        }
    }
}
