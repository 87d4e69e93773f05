/*
 * Turns the block stream written by Compression back into plain bytes. Each block is an 8-byte
 * header decoded by ReadCodecHeader followed by its payload, which DecompressBlock hands to Oodle,
 * Zstandard or a plain copy. Blocks are read until the input's Position reaches its Length, so the
 * input must support both and hold nothing after the last block. Output can go to a Stream, a new
 * MemoryStream, an IBufferWriter or an array of known size. The Stream paths decode through pooled
 * arrays, while the buffer-writer paths decode straight into the writer's memory.
 */
using System.IO.Compression;
using System.Buffers;
using System.Buffers.Binary;
using Sdk.Utilities.Extensions;

namespace Sdk.Compression;

public static class Decompression
{
    /// <summary>
    /// The returned stream is rewound to 0 for reading, and the caller owns it.
    /// </summary>
    public static MemoryStream Decompress(Stream stream)
    {
        var bufferStream = new MemoryStream();
        Decompress(stream, bufferStream);

        bufferStream.Position = 0;
        return bufferStream;
    }

    public static void Decompress(Stream inputStream, Stream outputStream)
    {
        while (inputStream.Position < inputStream.Length)
        {
            var (uncompressedSize, codec, compressedSize, useDictionary) = ReadCodecHeader(inputStream);

            DecompressBlock(inputStream, outputStream, codec, compressedSize, uncompressedSize, useDictionary);
        }
    }

    public static void Decompress(Stream inputStream, IBufferWriter<byte> outputBuffer)
    {
        while (inputStream.Position < inputStream.Length)
        {
            var (uncompressedSize, codec, compressedSize, useDictionary) = ReadCodecHeader(inputStream);

            DecompressBlock(inputStream, outputBuffer, codec, compressedSize, uncompressedSize, useDictionary);
        }
    }

    /// <summary>
    /// The output array cannot grow, so decoding more than totalDecompressedSize bytes makes the
    /// MemoryStream throw NotSupportedException. Decoding fewer bytes is caught by the position
    /// check below.
    /// </summary>
    public static byte[] Decompress(Stream inputStream, int totalDecompressedSize)
    {
        var output = new byte[totalDecompressedSize];

        using var dataStream = new MemoryStream(output, 0, output.Length, writable: true, publiclyVisible: true);
        dataStream.Position = 0;
        Decompress(inputStream, dataStream);

        if (dataStream.Position != totalDecompressedSize)
        {
            var message = $"Decompressed size mismatch: expected {totalDecompressedSize}, got {dataStream.Position}";
            throw new InvalidDataException(message);
        }

        return output;
    }

    /// <summary>
    /// Reverses Compression.WriteBlockHeader. A nonzero top byte in the first word marks
    /// dictionary-compressed ZSTD, and its low 24 bits are the uncompressed size. The second word
    /// gives the codec in its top byte, the guard in bits 20 to 23 and the compressed size in its
    /// low 20 bits. A wrong guard throws InvalidDataException, and a short stream makes ReadExactly
    /// throw EndOfStreamException.
    /// </summary>
    public static (int UncompressedSize, CodecMethod Codec, int CompressedSize, bool UseDictionary) ReadCodecHeader(Stream inputStream)
    {
        Span<byte> firstHeader = stackalloc byte[8];
        inputStream.ReadExactly(firstHeader);

        uint firstHeaderValue = BinaryPrimitives.ReadUInt32BigEndian(firstHeader);
        uint secondHeaderValue = BinaryPrimitives.ReadUInt32BigEndian(firstHeader[4..]);

        uint spacer = (firstHeaderValue >> 24) & 0xFF;
        uint sizeDecompressed = firstHeaderValue & 0xFFFFFF;
        uint compressor = (secondHeaderValue >> 24) & 0xFF;
        uint guard = (secondHeaderValue >> 20) & 0xF;
        int sizeCompressed = (int)secondHeaderValue & 0xFFFFF;

        if (guard != Compression.GUARD_BITS)
            throw new InvalidDataException($"Invalid guard bits in codec header: expected {Compression.GUARD_BITS}, got 0x{guard:X}.");

        var useZstdDictionary = spacer != 0;
        return ((int)sizeDecompressed, (CodecMethod)compressor, sizeCompressed, useZstdDictionary);
    }

    /// <summary>
    /// Dispatches one block by codec, with the input positioned at the payload. The Oodle and ZSTD
    /// paths read exactly compressedSize bytes, and an unknown codec throws InvalidDataException.
    /// </summary>
    internal static void DecompressBlock(Stream inputStream, IBufferWriter<byte> outputBuffer, CodecMethod codec, int compressedSize, int decompressedSize, bool useDictionary)
    {
        switch (codec)
        {
            case CodecMethod.Kraken or CodecMethod.Selkie or CodecMethod.Leviathan:
                DecompressOodle(inputStream, compressedSize, decompressedSize, outputBuffer);
                break;

            case CodecMethod.ZSTD:
                DecompressBlockZStd(inputStream, compressedSize, decompressedSize, useDictionary, outputBuffer);
                break;

            case CodecMethod.None:
                ReadUncompressed(inputStream, compressedSize, outputBuffer);
                break;

            default:
                throw new InvalidDataException($"Encountered unknown compression type {codec}. Data may be incorrect.");
        }
    }

    /// <summary>
    /// Stream counterpart of the overload above, with the same dispatch by codec.
    /// </summary>
    internal static void DecompressBlock(Stream inputStream, Stream outputStream, CodecMethod codec, int compressedSize, int decompressedSize, bool useDictionary)
    {
        switch (codec)
        {
            case CodecMethod.Kraken or CodecMethod.Selkie or CodecMethod.Leviathan:
                DecompressOodle(inputStream, compressedSize, decompressedSize, outputStream);
                break;

            case CodecMethod.ZSTD:
                DecompressBlockZStd(inputStream, compressedSize, decompressedSize, useDictionary, outputStream);
                break;

            case CodecMethod.None:
                ReadUncompressed(inputStream, compressedSize, outputStream);
                break;

            default:
                throw new InvalidDataException($"Encountered unknown compression type {codec}. Data may be incorrect.");
        }
    }

    /// <summary>
    /// Raw blocks are copied through, with compressedSize as the number of bytes to copy.
    /// </summary>
    private static void ReadUncompressed(Stream stream, int bufferSize, Stream outputStream)
    {
        StreamExtensions.CopyCountTo(stream, outputStream, bufferSize);
    }

    private static void ReadUncompressed(Stream stream, int bufferSize, IBufferWriter<byte> outputBuffer)
    {
        StreamExtensions.CopyCountTo(stream, outputBuffer, bufferSize);
    }

    /// <summary>
    /// Decodes into a pooled array sized to the header's decompressedSize, then writes only the
    /// count that Oodle reports. Both rentals are returned even if decoding fails.
    /// </summary>
    private static void DecompressOodle(Stream stream, int bufferSize, int decompressedSize, Stream outputStream)
    {
        byte[] inputPool = ArrayPool<byte>.Shared.Rent(bufferSize);
        byte[] outputPool = ArrayPool<byte>.Shared.Rent(decompressedSize);

        try
        {
            var input = inputPool.AsSpan(0, bufferSize);
            stream.ReadExactly(input);

            var output = outputPool.AsSpan(0, decompressedSize);
            int written = Oodle.Decompress(input, output);

            // Only the count reported by Oodle.Decompress is written.
            outputStream.Write(output[..written]);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(inputPool);
            ArrayPool<byte>.Shared.Return(outputPool);
        }
    }

    /// <summary>
    /// Decodes straight into the writer's span, cut to decompressedSize, and commits only the
    /// written count, so no output rental is needed.
    /// </summary>
    private static void DecompressOodle(Stream stream, int bufferSize, int decompressedSize, IBufferWriter<byte> outputBuffer)
    {
        byte[] inputPool = ArrayPool<byte>.Shared.Rent(bufferSize);

        try
        {
            var input = inputPool.AsSpan(0, bufferSize);
            stream.ReadExactly(input);

            var output = outputBuffer.GetSpan(decompressedSize)[..decompressedSize];
            int written = Oodle.Decompress(input, output);
            outputBuffer.Advance(written);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(inputPool);
        }
    }

    /// <summary>
    /// useDictionary comes from the header's top byte and selects the dictionary in
    /// ZstdDictionaryStore, which has to match the one used to compress. A false result throws
    /// InvalidDataException.
    /// </summary>
    private static void DecompressBlockZStd(Stream stream, int bufferSize, int decompressedSize, bool useDictionary, Stream outputStream)
    {
        byte[] inputPool = ArrayPool<byte>.Shared.Rent(bufferSize);
        byte[] outputPool = ArrayPool<byte>.Shared.Rent(decompressedSize);

        try
        {
            var input = inputPool.AsSpan(0, bufferSize);
            stream.ReadExactly(input);

            var output = outputPool.AsSpan(0, decompressedSize);
            bool success = useDictionary
                    ? ZstandardDecoder.TryDecompress(input, output, out int written, ZstdDictionaryStore.Current)
                    : ZstandardDecoder.TryDecompress(input, output, out written);

            if (!success)
                throw new InvalidDataException("Zstd decompression failed.");

            // Writes only the written count, so a short result carries no stale pool bytes.
            outputStream.Write(output[..written]);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(inputPool);
            ArrayPool<byte>.Shared.Return(outputPool);
        }
    }

    /// <summary>
    /// Writer variant: decodes in place and advances the writer by the written count.
    /// </summary>
    private static void DecompressBlockZStd(Stream stream, int bufferSize, int decompressedSize, bool useDictionary, IBufferWriter<byte> outputBuffer)
    {
        byte[] inputPool = ArrayPool<byte>.Shared.Rent(bufferSize);

        try
        {
            var input = inputPool.AsSpan(0, bufferSize);
            stream.ReadExactly(input);

            var output = outputBuffer.GetSpan(decompressedSize)[..decompressedSize];
            bool success = useDictionary
                ? ZstandardDecoder.TryDecompress(input, output, out int written, ZstdDictionaryStore.Current)
                : ZstandardDecoder.TryDecompress(input, output, out written);

            if (!success)
                throw new InvalidDataException("Zstd decompression failed.");

            outputBuffer.Advance(written);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(inputPool);
        }
    }
}
