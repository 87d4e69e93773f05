/*
 * Reads a superbundle TOC stream in sequence, with methods meant to be called in a set order by
 * the mutable TOC reader. The constructor reads or skips the deployment header and then reads the
 * TOC header. Every later seek is TocBodyOffset plus an offset taken from that header. The reader
 * owns the stream and closes it on Dispose.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Sdk.SuperBundles.Toc
{
    internal sealed class SuperBundleTocBinaryReader : IDisposable
    {
        /// <summary>
        /// Start of the TOC header in the file; all header offsets count from here.
        /// </summary>
        internal const int TocBodyOffset = 0x22C;

        private readonly IO.FileReader _reader;
        private readonly Version _frostbiteVersion;
        private readonly bool _usesFnv1Catalog;

        public SuperBundleTocHeader Header { get; }
        public byte[]? Signature { get; }
        public byte[]? XorKey { get; }

        public SuperBundleTocBinaryReader(Stream stream, Games.GameInfo gameInfo, bool readDeploymentHeader)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ArgumentNullException.ThrowIfNull(gameInfo);

            _reader = new IO.FileReader(stream, leaveOpen: false, isLittleEndian: true);
            _frostbiteVersion = gameInfo.FrostbiteVersion;
            // From this version on, load plans mark catalog entries with a different flag.
            _usesFnv1Catalog = _frostbiteVersion >= Games.FrostbiteVersions.V2022_2_1;

            if (readDeploymentHeader)
            {
                // Skips two 32-bit words, then reads 256 signature bytes and 289 key bytes, 553
                // bytes in all; padded to four bytes this is 556, the 0x22C that the other branch
                // seeks to directly.
                _ = _reader.ReadUInt32LittleEndian();
                _ = _reader.ReadUInt32LittleEndian();
                Signature = _reader.ReadBytes(256);
                XorKey = _reader.ReadBytes(289);
                _reader.Pad(4);
            }
            else
            {
                _reader.Position = TocBodyOffset;
            }

            Header = SuperBundleTocHeader.Read(_reader);
        }

        public SuperBundleTocNameTable ReadNameTable()
        {
            if (Header.Flags.HasFlag(SuperBundleTocFlags.CompressedStrings))
            {
                _reader.Position = TocBodyOffset + (int)Header.NamesOffset;
                // Compressed names are Huffman data of NamesSize words, followed by a table of
                // NamesDecodeTableSize entries, both big-endian.
                uint[] names = Compression.Huffman.HuffmanDecoder.ReadCompressedData(_reader, checked((int)Header.NamesSize), Endian.Big);

                _reader.Position = TocBodyOffset + (int)Header.NamesDecodeTableOffset;
                int[] decodeTable = Compression.Huffman.HuffmanDecoder.ReadHuffmanTable(_reader, checked((int)Header.NamesDecodeTableSize), Endian.Big);
                return SuperBundleTocNameTable.CreateCompressed(names, decodeTable);
            }

            _reader.Position = TocBodyOffset + (int)Header.NamesOffset;
            // Uncompressed names run from NamesOffset to the end of the stream and are all loaded
            // into memory.
            byte[] namesData = _reader.ReadBytes(checked((int)(_reader.Length - _reader.Position)));
            return SuperBundleTocNameTable.CreateUncompressed(namesData);
        }

        public void SeekToBundleRecords()
        {
            _reader.Position = TocBodyOffset + (int)Header.BundleValueOffset;
        }

        public SuperBundleTocBundleRecord ReadBundleRecord()
        {
            uint nameOffset = _reader.ReadUInt32BigEndian();
            uint sizeWithFlags = _reader.ReadUInt32BigEndian();
            ulong offset = _reader.ReadUInt64BigEndian();
            return new SuperBundleTocBundleRecord(nameOffset, sizeWithFlags, offset);
        }

        /// <summary>
        /// Keys each record by its 24-bit offset, so a later record with the same offset replaces
        /// the earlier one. A count of zero or less returns an empty dictionary without seeking.
        /// </summary>
        public Dictionary<uint, SuperBundleChunk> ReadChunkRecords(int chunkCount)
        {
            var result = new Dictionary<uint, SuperBundleChunk>(chunkCount);
            if (chunkCount <= 0)
            {
                return result;
            }

            _reader.Position = TocBodyOffset + (int)Header.ChunkValueOffset;
            for (int i = 0; i < chunkCount; i++)
            {
                Guid guid = _reader.ReadReversedGuidLittleEndian();
                uint decodeAndOffset = _reader.ReadUInt32BigEndian();
                var chunk = new SuperBundleChunk(guid, decodeAndOffset);
                result[chunk.Offset] = chunk;
            }

            return result;
        }

        public void SeekToChunkLocations()
        {
            _reader.Position = TocBodyOffset + (int)Header.DataOffset;
        }

        public SuperBundleTocChunkRecord ReadChunkLocation(IReadOnlyDictionary<uint, SuperBundleChunk> chunksByDataOffset)
        {
            // The data area is indexed in 4-byte units, so the current word index is the key; for
            // example, 24 bytes past DataOffset gives key 6. A missing key throws
            // KeyNotFoundException, so this must follow SeekToChunkLocations or the previous
            // location read.
            uint currentDataOffset = checked((uint)((_reader.Position - TocBodyOffset - Header.DataOffset) / 4));
            SuperBundleChunk chunk = chunksByDataOffset[currentDataOffset];
            LoadPlanEntry entry = ReadLoadPlanEntry();
            return new SuperBundleTocChunkRecord(chunk.Guid, chunk.LoadPlanFlags, entry);
        }

        public bool MoveToBundleLoadPlans()
        {
            // Decode-table entries are four bytes each, so the load plans start
            // NamesDecodeTableSize * 4 bytes after the table offset; reaching the stream end means
            // there are no load plans.
            _reader.Position = TocBodyOffset + Header.NamesDecodeTableOffset + Header.NamesDecodeTableSize * 4L;
            return _reader.Position != _reader.Length;
        }

        public SuperBundleTocLoadPlanReader OpenLoadPlan(ulong bundleOffset)
        {
            return new SuperBundleTocLoadPlanReader(_reader, _frostbiteVersion, _usesFnv1Catalog, bundleOffset);
        }

        /// <summary>
        /// Only the two storage bits are examined, and a bundle with neither bit set returns false.
        /// </summary>
        public static bool IsInlineReadBundle(SuperBundleTocBundleFlags flags)
        {
            SuperBundleTocBundleFlags storageFlags = flags & SuperBundleTocBundleFlags.All;
            if (storageFlags == SuperBundleTocBundleFlags.MemoryResident)
            {
                throw new NotSupportedException("A bundle uses the unsupported memory-resident TOC layout.");
            }

            if (storageFlags == SuperBundleTocBundleFlags.All)
            {
                throw new InvalidDataException("A bundle has both mutually exclusive TOC storage flags set.");
            }

            return storageFlags == SuperBundleTocBundleFlags.InlineRead;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }

        /// <summary>
        /// A chunk location always carries its own CAS file id, unlike load-plan entries, which may
        /// reuse the previous entry's id.
        /// </summary>
        private LoadPlanEntry ReadLoadPlanEntry()
        {
            (bool inPatch, uint installChunkPersistentIndex, byte casFileNumber) = IO.CasFile.ReadCasFileId(_reader, _frostbiteVersion);
            uint offset = _reader.ReadUInt32BigEndian();
            uint size = _reader.ReadUInt32BigEndian();
            return new LoadPlanEntry(inPatch, installChunkPersistentIndex, casFileNumber, offset, size);
        }
    }
}
