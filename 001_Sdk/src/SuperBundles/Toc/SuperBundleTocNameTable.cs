/*
 * Resolves bundle name offsets to strings, either through a Huffman decoder over compressed names
 * or by reading null-terminated strings from an in-memory copy of the raw name bytes. For
 * uncompressed tables, Names and DecodeTable are empty arrays.
 */
using System.Runtime.CompilerServices;
using Sdk.Compression.Huffman;
using IO = Sdk.IO;

namespace Sdk.SuperBundles.Toc
{
    internal sealed class SuperBundleTocNameTable : IDisposable
    {
        private readonly HuffmanDecoder? _huffmanDecoder;
        private readonly IO.FileReader? _namesReader;

        public uint[] Names { get; }
        public int[] DecodeTable { get; }

        private SuperBundleTocNameTable(uint[] names, int[] decodeTable, HuffmanDecoder? huffmanDecoder, IO.FileReader? namesReader)
        {
            Names = names;
            DecodeTable = decodeTable;
            _huffmanDecoder = huffmanDecoder;
            _namesReader = namesReader;
        }

        public static SuperBundleTocNameTable CreateCompressed(uint[] names, int[] decodeTable)
        {
            return new SuperBundleTocNameTable(names, decodeTable, new HuffmanDecoder(decodeTable, names), null);
        }

        public static SuperBundleTocNameTable CreateUncompressed(byte[] namesData)
        {
            var memoryStream = new MemoryStream(namesData, 0, namesData.Length, writable: false, publiclyVisible: true);
            // Names are read through a big-endian FileReader over the bytes.
            return new SuperBundleTocNameTable(Array.Empty<uint>(), Array.Empty<int>(), null, new IO.FileReader(memoryStream, leaveOpen: false, isLittleEndian: false));
        }

        public string ReadName(uint nameOffset)
        {
            if (_huffmanDecoder != null)
            {
                // The offset is passed to the decoder as an int, and values above int.MaxValue
                // throw OverflowException.
                return _huffmanDecoder.ReadHuffmanEncodedString(checked((int)nameOffset));
            }

            // Here the offset is a byte position in the uncompressed name data.
            _namesReader!.Position = nameOffset;
            return _namesReader.ReadNullTerminatedString();
        }

        public void Dispose()
        {
            // Only the uncompressed form holds a reader to dispose.
            _namesReader?.Dispose();
        }
    }
}
