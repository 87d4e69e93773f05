using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using Sdk.IO;

namespace Sdk.Compression.Huffman;

/// <summary>
/// Decodes Huffman-encoded string data using a pre-generated decode table.
/// </summary>
internal sealed class HuffmanDecoder
{
    private readonly int[] _table;
    private readonly uint[] _data;
    private readonly StringBuilder _stringBuilder = new();

    /// <summary>
    /// Initialises the decoder for the given Huffman decode table and data stream.
    /// </summary>
    /// <param name="table">The flat decode table (from <see cref="HuffmanTree.BuildDecodingTable"/>).</param>
    /// <param name="data">The bit-stream data (32-bit words).</param>
    public HuffmanDecoder(int[] table, uint[] data)
    {
        // The table is expected in the layout that HuffmanTree.BuildDecodingTable emits: two
        // entries per internal node, with the root pair last.
        _table = table ?? throw new ArgumentNullException(nameof(table));
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    /// <summary>
    /// Reads <paramref name="count"/> uint32 words from the current reader position,
    /// interpreting each word in the given <paramref name="endian"/> byte order.
    /// </summary>
    public static uint[] ReadCompressedData(FileReader reader, int count, Endian endian = Endian.Little)
    {
        ArgumentNullException.ThrowIfNull(reader, nameof(reader));

        var data = new uint[count];
        int byteCount = count * 4;
        // A rented array may be longer than byteCount, so every read is bounded by the span.
        byte[] raw = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            ReadOnlySpan<byte> span = raw.AsSpan(0, byteCount);
            // The last argument is passed as true; its meaning is defined by FileReader.
            reader.ReadBytes(raw.AsSpan(0, byteCount), true);
            if (endian == Endian.Big)
            {
                for (int i = 0; i < count; i++)
                {
                    data[i] = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(i * 4));
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    data[i] = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i * 4));
                }
            }
        }
        finally
        {
            // Returning the buffer in finally keeps the pool balanced even when ReadBytes throws.
            ArrayPool<byte>.Shared.Return(raw);
        }

        return data;
    }

    /// <summary>
    /// Reads <paramref name="count"/> int32 (signed) words from the current reader position,
    /// interpreting each word in the given <paramref name="endian"/> byte order.
    /// </summary>
    public static int[] ReadHuffmanTable(FileReader reader, int count, Endian endian = Endian.Little)
    {
        ArgumentNullException.ThrowIfNull(reader, nameof(reader));

        var data = new int[count];
        int byteCount = count * 4;
        // Same layout as ReadCompressedData, but the words are read as signed because leaf entries
        // are negative.
        byte[] raw = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            ReadOnlySpan<byte> span = raw.AsSpan(0, byteCount);
            reader.ReadBytes(raw.AsSpan(0, byteCount), true);
            if (endian == Endian.Big)
            {
                for (int i = 0; i < count; i++)
                {
                    data[i] = BinaryPrimitives.ReadInt32BigEndian(span.Slice(i * 4));
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    data[i] = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(i * 4));
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(raw);
        }

        return data;
    }

    /// <summary>
    /// Decodes a null-terminated Huffman-encoded string starting at the given bit position.
    /// Reads bits LSB-first and traverses the decode table until the sentinel 0 symbol is found.
    /// </summary>
    /// <param name="bitIndex">
    /// The starting bit position in the data stream. The bit at position
    /// <c>data[bitIndex / 32]</c> bit <c>(bitIndex % 32)</c> is read first.
    /// </param>
    /// <returns>The decoded string (excluding the null terminator symbol).</returns>
    public string ReadHuffmanEncodedString(int bitIndex)
    {
        // The builder is shared across calls, so this method must not be called concurrently on
        // one instance.
        StringBuilder sb = _stringBuilder;
        sb.Clear();

        int[] table = _table;
        uint[] data = _data;

        // Root of the decode tree is the last node in the table
        int root = table.Length / 2 - 1;

        int wordIndex = bitIndex >> 5;   // bitIndex / 32
        int bitOffset = bitIndex & 31;   // bitIndex % 32

        // A bitIndex beyond the data throws IndexOutOfRangeException before any bit is decoded.
        uint word = data[wordIndex];

        while (true)
        {
            int node = root;

            // Descend the tree until we hit a leaf (negative value)
            while (true)
            {
                // Refill the word when we've consumed 32 bits
                if (bitOffset == 32)
                {
                    bitOffset = 0;
                    wordIndex++;
                    word = data[wordIndex];
                }

                uint bit = (word >> bitOffset) & 1u;
                bitOffset++;

                // A non-negative entry is the index of the next internal node. A missing child is
                // stored as 0, which would send decoding back to node 0.
                node = table[node * 2 + (int)bit];
                if (node < 0)
                {
                    break;
                }
            }

            // Negative value encodes -(symbol+1); symbol 0 is the sentinel terminator
            int symbol = -1 - node;
            if (symbol == 0)
            {
                break;
            }

            // Symbols are cast to char, so any symbol above 0xFFFF would be truncated.
            sb.Append((char)symbol);
        }

        return sb.ToString();
    }
}
