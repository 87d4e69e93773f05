/*
 * Splits input into blocks of GameInfo.MaxBufferSize bytes and writes each block as an 8-byte
 * big-endian header followed by its payload, which is the format Decompression reads back.
 * Compress handles blocks in order, either over a span or by reading a stream one block at a time.
 * CompressParallel compresses every block at once into a per-block array and then joins them in
 * index order. CreateContext resolves codec and level once per call, CompressBlock gives each
 * block a pooled buffer or falls back to raw storage, and ReturnBuffer hands the pooled arrays
 * back. After each block, UpdateTextureMipOffsets may record compressed offsets on an optional
 * texture.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using Sdk.Games;
using Sdk.Resources;

namespace Sdk.Compression;

public static class Compression
{
    /// <summary>
    /// Codec settings resolved once by CreateContext and passed by value to every block. It is
    /// read-only, so parallel workers can share it.
    /// </summary>
    private readonly struct CompressionContext(
        CodecMethod codec,
        int zstdLevel,
        Oodle.OodleLZ_CompressionLevel oodleLevel,
        Oodle.OodleLZ_Compressor oodleCompressor,
        nint oodleOptions)
    {
        public CodecMethod Codec { get; } = codec;

        public int ZstdLevel { get; } = zstdLevel;

        public Oodle.OodleLZ_CompressionLevel OodleLevel { get; } = oodleLevel;

        public Oodle.OodleLZ_Compressor OodleCompressor { get; } = oodleCompressor;

        public nint OodleOptions { get; } = oodleOptions;
    }

    /// <summary>
    /// Result of CompressBlock for one block. Buffer is a pooled array holding StoredSize
    /// compressed bytes, or null when the block is stored raw, in which case the payload is the
    /// caller's own input slice. Whoever holds a block must give Buffer back through ReturnBuffer.
    /// </summary>
    private struct CompressedBlock
    {
        public byte[] Buffer;
        public int UncompressedSize;
        public int StoredSize;
        public uint Method;
        public uint MethodData;
    }

    /// <summary>
    /// Span path: level None or codec None stores blocks raw, and anything else compresses block by
    /// block. A null array or game info throws ArgumentNullException.
    /// </summary>
    public static byte[] Compress(byte[] data, GameInfo gameInfo, CodecMethod codec, CompressionLevel level, Texture texture = null, uint offset = 0)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(gameInfo);

        var context = CreateContext(codec, level);

        if (context.Codec == CodecMethod.None)
            return StoreUncompressed(data, gameInfo.MaxBufferSize, texture, offset);

        return CompressSequential(data, gameInfo.MaxBufferSize, context, texture, offset);
    }

    /// <summary>
    /// Stream path, consuming the bytes from the current Position to the end of the stream.
    /// </summary>
    public static byte[] Compress(Stream inputStream, GameInfo gameInfo, CodecMethod codec, CompressionLevel level, Texture texture = null, uint offset = 0)
    {
        ArgumentNullException.ThrowIfNull(inputStream);
        ArgumentNullException.ThrowIfNull(gameInfo);

        var context = CreateContext(codec, level);
        int blockSize = gameInfo.MaxBufferSize;
        long inputLength = inputStream.Length - inputStream.Position;

        // Fast path only for an exact MemoryStream whose remaining bytes fit an int and whose
        // backing array is exposed. The bytes are compressed in place without a copy, and Position
        // is moved to the end as if they had been read.
        if (inputStream.GetType() == typeof(MemoryStream) && inputLength >= 0 && inputLength <= int.MaxValue
            && ((MemoryStream)inputStream).TryGetBuffer(out var outputBuffer))
        {
            int offsetInInput = checked((int)inputStream.Position);
            var data = outputBuffer.AsSpan(offsetInInput, checked((int)inputLength));

            byte[] bytes = context.Codec == CodecMethod.None
                ? StoreUncompressed(data, blockSize, texture, offset)
                : CompressSequential(data, blockSize, context, texture, offset);

            inputStream.Position = inputStream.Length;
            return bytes;
        }

        // Raw storage reads the stream straight into the output array, so no pooled buffer is
        // needed.
        if (context.Codec == CodecMethod.None)
            return StoreUncompressed(inputStream, inputLength, blockSize, texture, offset);

        using var output = new MemoryStream(GetSequentialOutputCapacity(inputLength, blockSize));
        // One pooled buffer of a whole block is reused for every read. The pool may hand back a
        // longer array, so only the first count bytes are used.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(blockSize);

        try
        {
            long totalRead = 0;
            long totalWritten = 0;
            Span<byte> compressedBlockHeader = stackalloc byte[8];

            while (inputLength > 0)
            {
                // Each block is blockSize bytes except the last, which takes what remains; e.g. 10
                // bytes with blockSize 4 are read as 4, 4 and 2.
                int count = inputLength > blockSize ? blockSize : (int)inputLength;
                inputStream.ReadExactly(buffer.AsSpan(0, count));
                var bufferSpan = buffer.AsSpan(0, count);

                int storedSize = CompressAndWriteBlock(output, bufferSpan, context, compressedBlockHeader);
                inputLength -= count;
                totalRead += count;
                totalWritten += storedSize;

                // Both totals are cumulative and totalWritten includes headers, so the offsets
                // given to the texture point at where the next block starts in the output.
                UpdateTextureMipOffsets(texture, offset, totalRead, totalWritten);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return GetExactOutputArray(output);
    }

    /// <summary>
    /// Writes each block into a MemoryStream presized for the raw-storage case. That is also the
    /// most any block can take, because CompressBlock never stores more than the input length.
    /// </summary>
    private static byte[] CompressSequential(ReadOnlySpan<byte> input, int blockSize, CompressionContext context,
        Texture texture, uint textureOffset)
    {
        using var output = new MemoryStream(GetSequentialOutputCapacity(input.Length, blockSize));
        Span<byte> compressedBlockHeader = stackalloc byte[8];
        int offset = 0;
        long totalWritten = 0;

        while (offset < input.Length)
        {
            int count = Math.Min(blockSize, input.Length - offset);

            int storedSize = CompressAndWriteBlock(output, input.Slice(offset, count), context, compressedBlockHeader);
            offset += count;
            totalWritten += storedSize;

            // offset is the count of input bytes consumed so far, which is the value the texture
            // check compares against mip sizes.
            UpdateTextureMipOffsets(texture, textureOffset, offset, totalWritten);
        }

        return GetExactOutputArray(output);
    }

    /// <summary>
    /// Writes the header and then the payload for one block, and returns the bytes added to output,
    /// 8 plus StoredSize. The finally returns the pooled buffer even if a write throws.
    /// </summary>
    private static int CompressAndWriteBlock(MemoryStream output, ReadOnlySpan<byte> input,
        CompressionContext context, Span<byte> blockHeader)
    {
        var compressedBlock = default(CompressedBlock);

        try
        {
            compressedBlock = CompressBlock(input, context);
            WriteBlockHeader(blockHeader, compressedBlock);
            output.Write(blockHeader);

            // A null Buffer means CompressBlock chose raw storage, so the payload is the input
            // itself.
            var blockToWrite = compressedBlock.Buffer is not null
                ? compressedBlock.Buffer.AsSpan(0, compressedBlock.StoredSize)
                : input;
            output.Write(blockToWrite);

            return 8 + compressedBlock.StoredSize;
        }
        finally
        {
            ReturnBuffer(ref compressedBlock);
        }
    }

    private static byte[] StoreUncompressed(ReadOnlySpan<byte> input, int blockSize, Texture texture, uint textureOffset)
    {
        return StoreUncompressedCore(null, input, input.Length, blockSize, texture, textureOffset);
    }

    private static byte[] StoreUncompressed(Stream inputStream, long inputLength, int blockSize, Texture texture,
        uint textureOffset)
    {
        return StoreUncompressedCore(inputStream, default, inputLength, blockSize, texture, textureOffset);
    }

    /// <summary>
    /// Shared raw-storage loop: a non-null inputStream is read from, otherwise input is copied. The
    /// output size is known exactly as the input plus 8 per block, so one array is allocated up
    /// front and filled in place. A zero or negative length gives an empty array.
    /// </summary>
    private static byte[] StoreUncompressedCore(Stream inputStream, ReadOnlySpan<byte> input, long inputLength,
        int blockSize, Texture texture, uint textureOffset)
    {
        if (inputLength <= 0)
            return [];

        // e.g. 10 bytes in blocks of 4 gives 10 + 3 * 8 = 34 bytes.
        long outputLength = checked(inputLength + GetBlockCount(inputLength, blockSize) * 8);
        if (outputLength > Array.MaxLength)
            throw new NotSupportedException("The compressed output is too large for a byte array.");

        // An uninitialized allocation is enough because every byte is overwritten by a header or
        // by block data.
        byte[] output = GC.AllocateUninitializedArray<byte>((int)outputLength);
        int offset = 0;
        int totalWritten = 0;

        while (offset < inputLength)
        {
            int blockLength = (int)Math.Min(blockSize, inputLength - offset);
            // Raw blocks carry method None and MethodData 0, with a stored size equal to the
            // uncompressed size.
            var block = new CompressedBlock
            {
                UncompressedSize = blockLength,
                StoredSize = blockLength,
                Method = (uint)CodecMethod.None
            };

            WriteBlockHeader(output.AsSpan(totalWritten, 8), block);
            var destination = output.AsSpan(totalWritten + 8, blockLength);
            if (inputStream is not null)
                inputStream.ReadExactly(destination);
            else
                input.Slice(offset, blockLength).CopyTo(destination);

            offset += blockLength;
            totalWritten += 8 + blockLength;

            UpdateTextureMipOffsets(texture, textureOffset, offset, totalWritten);
        }

        return output;
    }

    /// <summary>
    /// Runs in parallel only when the input spans more than one block and the codec is not None;
    /// otherwise it falls back to Compress.
    /// </summary>
    public static byte[] CompressParallel(byte[] data, GameInfo gameInfo, CodecMethod codec, CompressionLevel level, Texture texture = null, uint offset = 0)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(gameInfo);

        if (ShouldCompressInParallel(data.Length, gameInfo.MaxBufferSize, codec))
            return CompressParallelCore(data, gameInfo, codec, level, texture, offset);

        return Compress(data, gameInfo, codec, level, texture, offset);
    }

    public static byte[] CompressParallel(Stream inputStream, GameInfo gameInfo, CodecMethod codec, CompressionLevel level, Texture texture = null, uint offset = 0)
    {
        ArgumentNullException.ThrowIfNull(inputStream);
        ArgumentNullException.ThrowIfNull(gameInfo);

        long inputLength = inputStream.Length - inputStream.Position;
        if (!ShouldCompressInParallel(inputLength, gameInfo.MaxBufferSize, codec))
            return Compress(inputStream, gameInfo, codec, level, texture, offset);

        // The whole input is held in one int-indexed buffer, so longer streams are rejected.
        if (inputLength > int.MaxValue)
            throw new NotSupportedException("Parallel compression does not support inputs larger than 2 GiB.");

        int bufferLength = checked((int)inputLength);
        ReadOnlyMemory<byte> input;

        // Any MemoryStream with an exposed buffer is used in place, and other streams are read
        // fully into a new array first. Either way the stream is left at its end.
        if (inputStream is MemoryStream memoryStream && memoryStream.TryGetBuffer(out var outputBuffer))
        {
            int offsetInInput = checked((int)memoryStream.Position);
            input = new ReadOnlyMemory<byte>(outputBuffer.Array!, checked(outputBuffer.Offset + offsetInInput), bufferLength);
            memoryStream.Position = memoryStream.Length;
        }
        else
        {
            byte[] data = GC.AllocateUninitializedArray<byte>(bufferLength);
            inputStream.ReadExactly(data);
            input = data;
        }

        return CompressParallelCore(input, gameInfo, codec, level, texture, offset);
    }

    /// <summary>
    /// Compresses every block concurrently into its own slot of blocks, then sums the sizes,
    /// allocates the exact output and copies headers and payloads in index order. The result has
    /// the same layout as the sequential path.
    /// </summary>
    private static byte[] CompressParallelCore(ReadOnlyMemory<byte> input, GameInfo gameInfo, CodecMethod codec,
        CompressionLevel level, Texture texture, uint textureOffset)
    {
        int blockSize = gameInfo.MaxBufferSize;
        int blockCount = checked((int)GetBlockCount(input.Length, blockSize));
        var blocks = new CompressedBlock[blockCount];
        var context = CreateContext(codec, level);

        try
        {
            // Each iteration writes only its own slot and only reads the shared input and context,
            // so no locking is needed. The offset blockIndex * blockSize matches inputOffset in
            // the copy loop below.
            Parallel.For(0, blockCount, blockIndex =>
            {
                int offset = blockIndex * blockSize;
                int count = Math.Min(blockSize, input.Length - offset);
                blocks[blockIndex] = CompressBlock(input.Span.Slice(offset, count), context);
            });

            // Calculate final file length
            int finalLength = 0;
            // checked turns a total beyond int range into an OverflowException instead of a wrong
            // length.
            for (int i = 0; i < blocks.Length; ++i)
                finalLength = checked(finalLength + 8 + blocks[i].StoredSize);

            byte[] output = GC.AllocateUninitializedArray<byte>(finalLength);
            int totalWritten = 0;
            long totalRead = 0;
            long totalCompressedRead = 0;

            for (int i = 0; i < blocks.Length; ++i)
            {
                ref var block = ref blocks[i];

                WriteBlockHeader(output.AsSpan(totalWritten, 8), block);

                // Copy compressed block into existing array
                int inputOffset = i * blockSize;
                // Raw blocks have no buffer, and their StoredSize equals that block's input
                // length, so the slice is taken straight from input.
                var scopedInput = block.Buffer is null
                    ? input.Span.Slice(inputOffset, block.StoredSize)
                    : block.Buffer.AsSpan(0, block.StoredSize);
                scopedInput.CopyTo(output.AsSpan(totalWritten + 8, block.StoredSize));

                totalWritten += 8 + block.StoredSize;
                totalRead += block.UncompressedSize;
                totalCompressedRead += 8 + block.StoredSize;

                UpdateTextureMipOffsets(texture, textureOffset, totalRead, totalCompressedRead);
                // The buffer is returned as soon as it has been copied. ReturnBuffer nulls the
                // field, so the finally does not return it a second time.
                ReturnBuffer(ref block);
            }

            return output;
        }
        finally
        {
            // Gives back any buffers still held when compression or copying throws partway
            // through.
            for (int i = 0; i < blocks.Length; ++i)
                ReturnBuffer(ref blocks[i]);
        }
    }

    /// <summary>
    /// Ceiling division: 10 bytes in blocks of 4 gives 1 + 9 / 4 = 3, and a zero or negative length
    /// gives 0.
    /// </summary>
    private static long GetBlockCount(long inputLength, int blockSize)
    {
        return inputLength <= 0 ? 0 : 1 + (inputLength - 1) / blockSize;
    }

    /// <summary>
    /// Capacity for raw storage of every block, capped at int.MaxValue because a MemoryStream
    /// cannot hold more.
    /// </summary>
    private static int GetSequentialOutputCapacity(long inputLength, int blockSize)
    {
        if (inputLength <= 0)
            return 0;

        if (inputLength >= int.MaxValue)
            return int.MaxValue;

        return (int)Math.Min(inputLength + GetBlockCount(inputLength, blockSize) * 8, int.MaxValue);
    }

    /// <summary>
    /// Returns the stream's own array when the written bytes fill it exactly, which happens when
    /// the output matches the presized capacity, and so avoids a copy. Otherwise ToArray copies the
    /// written bytes.
    /// </summary>
    private static byte[] GetExactOutputArray(MemoryStream output)
    {
        if (!output.TryGetBuffer(out var buffer)
            || buffer.Offset != 0
            || buffer.Array is null
            || buffer.Count != buffer.Array.Length)
        {
            return output.ToArray();
        }

        return buffer.Array;
    }

    /// <summary>
    /// Both header words are big-endian. The first holds MethodData in the top byte and
    /// UncompressedSize in the low 24 bits. The second holds Method in the top byte, the guard 7 in
    /// bits 20 to 23 and StoredSize in the low 20 bits, with sizes masked to those bits. e.g.
    /// MethodData 1, UncompressedSize 0x10000 and StoredSize 0x8000 give 0x01010000 and (Method
    /// &lt;&lt; 24) | 0x708000.
    /// </summary>
    private static void WriteBlockHeader(Span<byte> destination, in CompressedBlock block)
    {
        const uint guardValue = 7 << 20;

        uint firstHeader = (block.MethodData << 24) | ((uint)block.UncompressedSize & 0xFFFFFF);
        uint secondHeader = (block.Method << 24) | guardValue | ((uint)block.StoredSize & 0xFFFFF);

        BinaryPrimitives.WriteUInt32BigEndian(destination, firstHeader);
        BinaryPrimitives.WriteUInt32BigEndian(destination[4..], secondHeader);
    }

    /// <summary>
    /// Must equal the value that WriteBlockHeader places in bits 20 to 23, because ReadCodecHeader
    /// rejects any header whose guard differs.
    /// </summary>
    public const uint GUARD_BITS = 7;

    private const int BlockHeaderSize = 8;

    private static bool ShouldCompressInParallel(long inputLength, int blockSize, CodecMethod codec)
    {
        return inputLength > blockSize && codec != CodecMethod.None;
    }

    /// <summary>
    /// Level None forces raw storage whatever codec was asked for. ZSTD gets a numeric level, and
    /// the four Oodle codecs get a compressor, a level and cached options. Other codecs keep the
    /// defaults, and CompressBlock rejects them unless they are None.
    /// </summary>
    private static CompressionContext CreateContext(CodecMethod codec, CompressionLevel level)
    {
        if (level == CompressionLevel.None)
            codec = CodecMethod.None;

        int zstdLevel = 0;
        var oodleLevel = Oodle.OodleLZ_CompressionLevel.HyperFast4;
        var oodleCompressor = Oodle.OodleLZ_Compressor.Invalid;
        nint oodleOptions = 0;

        switch (codec)
        {
            case CodecMethod.ZSTD:
                zstdLevel = level.ToZstdLevel();
                break;

            case CodecMethod.Kraken or CodecMethod.Selkie or CodecMethod.Hydra or CodecMethod.Leviathan:
                oodleLevel = level.ToOodleLevel();
                oodleCompressor = codec switch
                {
                    CodecMethod.Leviathan => Oodle.OodleLZ_Compressor.Leviathan,
                    CodecMethod.Kraken => Oodle.OodleLZ_Compressor.Kraken,
                    CodecMethod.Selkie => Oodle.OodleLZ_Compressor.Selkie,
                    CodecMethod.Hydra => Oodle.OodleLZ_Compressor.Hydra,
                    _ => throw new ArgumentException("Invalid Oodle codec specified.", nameof(codec))
                };
                oodleOptions = Oodle.GetCachedOptions(oodleCompressor, oodleLevel);
                break;
        }

        return new CompressionContext(codec, zstdLevel, oodleLevel, oodleCompressor, oodleOptions);
    }

    /// <summary>
    /// Calls the codec and keeps its output only when it is no larger than the input. A tie keeps
    /// the compressed form.
    /// </summary>
    private static CompressedBlock CompressBlock(ReadOnlySpan<byte> input, CompressionContext context)
    {
        byte[] buffer = null;
        uint methodData = 0;

        try
        {
            var compressedSize = context.Codec switch
            {
                CodecMethod.Kraken or CodecMethod.Selkie or CodecMethod.Hydra or CodecMethod.Leviathan =>
                    CompressOodle(input, out buffer, context.OodleCompressor, context.OodleOptions, context.OodleLevel),
                CodecMethod.ZSTD => CompressZStd(input, out buffer, out methodData, context.ZstdLevel),
                CodecMethod.None => input.Length,
                _ => throw new NotSupportedException($"Compression codec {context.Codec} not supported")
            };

            var storedSize = compressedSize;
            var method = (uint)context.Codec;

            // e.g. a 100-byte block that compresses to 112 bytes is returned raw with method None,
            // stored size 100 and MethodData 0.
            if (storedSize > input.Length)
            {
                if (buffer is not null)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = null;
                }

                storedSize = input.Length;
                method = (uint)CodecMethod.None;
                methodData = 0;
            }

            return new CompressedBlock
            {
                Buffer = buffer,
                UncompressedSize = input.Length,
                StoredSize = storedSize,
                Method = method,
                MethodData = methodData
            };
        }
        catch
        {
            // buffer is assigned through the out parameter before a codec can throw, so any rented
            // array is returned here before the exception is rethrown.
            if (buffer is not null)
                ArrayPool<byte>.Shared.Return(buffer);

            throw;
        }
    }

    /// <summary>
    /// Clears the field before returning the array, so a second call on the same block does
    /// nothing.
    /// </summary>
    private static void ReturnBuffer(ref CompressedBlock block)
    {
        if (block.Buffer is not null)
        {
            var buffer = block.Buffer;
            block.Buffer = null;
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Records where mip boundaries fall in the compressed output, matching only at block ends.
    /// When raw bytes consumed plus offset reach the end of mip 0, both entries get the current
    /// compressed total; at the end of mip 1, only entry 1 is updated. e.g. offset 0,
    /// MipmapSizes[0] of 65536 and 65536-byte blocks: after the first block both entries become 8
    /// plus its stored size. Textures with one mip are left untouched.
    /// </summary>
    private static void UpdateTextureMipOffsets(Texture texture, uint offset, long totalBytesRead, long totalBytesWritten)
    {
        if (texture is not null && texture.MipmapCount > 1)
        {
            if (totalBytesRead + offset == texture.MipmapSizes[0])
            {
                texture.CompressedChunkOffsets[0] = checked((uint)totalBytesWritten);
                texture.CompressedChunkOffsets[1] = checked((uint)totalBytesWritten);
            }
            else if (totalBytesRead + offset == texture.MipmapSizes[0] + texture.MipmapSizes[1])
            {
                texture.CompressedChunkOffsets[1] = checked((uint)totalBytesWritten);
            }
        }
    }

    /// <summary>
    /// Rents a buffer of the worst-case compressed size. A false result throws
    /// InvalidDataException, and any other exception is wrapped in one.
    /// </summary>
    private static int CompressZStd(ReadOnlySpan<byte> buffer, out byte[] compBuffer, out uint methodData, int compressionLevel)
    {
        int maxCompSize = (int)ZstandardEncoder.GetMaxCompressedLength(buffer.Length);
        compBuffer = ArrayPool<byte>.Shared.Rent(maxCompSize);

        try
        {
            // Use the loaded dictionary for Zstd compression if it's available
            bool success;
            int written;

            // When a dictionary is loaded, compressionLevel is ignored. MethodData 1 goes into the
            // header's top byte, which the reader takes as the sign to decode with the dictionary.
            if (ZstdDictionaryStore.HasDictionary)
            {
                success = ZstandardEncoder.TryCompress(buffer, compBuffer.AsSpan(), out written, ZstdDictionaryStore.Current, 0);
                methodData = 1; // Compressed using shared dictionary
            }
            else
            {
                success = ZstandardEncoder.TryCompress(buffer, compBuffer.AsSpan(), out written, compressionLevel, 0);
                methodData = 0; // Compressed using a compression level
            }

            if (!success)
                throw new InvalidDataException("Zstd compression failed.");

            return written;
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            throw new InvalidDataException("Zstd compression failed.", ex);
        }
    }

    /// <summary>
    /// Rents the size that Oodle reports as needed and wraps any failure in InvalidDataException.
    /// The rented buffer is left to the caller, which returns it on failure.
    /// </summary>
    private static int CompressOodle(ReadOnlySpan<byte> buffer, out byte[] compBuffer, Oodle.OodleLZ_Compressor compressor, nint options, Oodle.OodleLZ_CompressionLevel level)
    {
        var size = (int)Oodle.GetCompressedBufferSizeNeeded(compressor, (nuint)buffer.Length);
        compBuffer = ArrayPool<byte>.Shared.Rent(size);

        try
        {
            var compressedSize = Oodle.Compress(compressor, level, options, buffer, compBuffer.AsSpan());
            return compressedSize;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("Oodle compression failed.", ex);
        }
    }
}
