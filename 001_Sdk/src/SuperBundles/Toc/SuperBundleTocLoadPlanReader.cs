/*
 * Reads one bundle's load plan, made of a header, one flag byte per entry and the entry data. The
 * constructor rents a buffer, loads all flag bytes into it and leaves the shared reader at the
 * entry data. Each ReadNext consumes one flag and one entry. Dispose returns the buffer and places
 * the reader after the flag bytes.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Sdk.SuperBundles.Toc
{
    internal struct SuperBundleTocLoadPlanReader : IDisposable
    {
        /// <summary>
        /// Shared with the TOC reader; this struct moves its position.
        /// </summary>
        private readonly IO.FileReader _reader;
        private readonly Version _frostbiteVersion;
        private readonly bool _usesFnv1Catalog;
        private readonly long _endPosition;
        private byte[]? _flags;
        private int _index;
        private bool _inPatch;
        private uint _installChunkPersistentIndex;
        private byte _casFileNumber;

        public int EntryCount { get; }

        public SuperBundleTocLoadPlanReader(IO.FileReader reader, Version frostbiteVersion, bool usesFnv1Catalog, ulong bundleOffset)
        {
            _reader = reader;
            _frostbiteVersion = frostbiteVersion;
            _usesFnv1Catalog = usesFnv1Catalog;
            _index = 0;
            _inPatch = false;
            // Entries report these defaults until an entry sets a CAS id.
            _installChunkPersistentIndex = uint.MaxValue;
            _casFileNumber = 0;

            long dataStartPos = SuperBundleTocBinaryReader.TocBodyOffset + (long)bundleOffset;
            _reader.Position = dataStartPos;

            LoadPlanHeader header = LoadPlanHeader.Read(_reader);
            // Newer versions have one extra 32-bit word after the header, which is skipped here.
            if (frostbiteVersion >= Games.FrostbiteVersions.V2023_1_2)
            {
                _ = _reader.ReadInt32BigEndian();
            }

            EntryCount = checked((int)header.DecodeCount);
            // The flag bytes end at DecodeOffset plus one byte per entry, and Dispose seeks to
            // this position.
            _endPosition = dataStartPos + header.DecodeOffset + EntryCount;
            // Rent may return a longer array, so only the first EntryCount bytes are used.
            _flags = ArrayPool<byte>.Shared.Rent(EntryCount);
            try
            {
                _reader.Position = dataStartPos + header.DecodeOffset;
                _ = _reader.ReadBytes(_flags.AsSpan(0, EntryCount), exactly: true);
                _reader.Position = dataStartPos + header.DataOffset;
            }
            catch
            {
                // Returns the buffer here because Dispose is never reached when the constructor
                // throws.
                ArrayPool<byte>.Shared.Return(_flags);
                _flags = null;
                throw;
            }
        }

        public LoadPlanEntry ReadNext()
        {
            return ReadNext(out _);
        }

        public LoadPlanEntry ReadNext(out LoadPlanFlags loadPlanFlags)
        {
            // The unsigned compare also rejects a negative index.
            if ((uint)_index >= (uint)EntryCount)
            {
                throw new InvalidOperationException("The superbundle TOC load plan has no more entries.");
            }

            loadPlanFlags = (LoadPlanFlags)_flags![_index++];
            // Only this version's catalog flag and Delta are allowed; any other bit throws.
            LoadPlanFlags catalogFlag = _usesFnv1Catalog ? LoadPlanFlags.FNV1Catalog : LoadPlanFlags.CAS;
            LoadPlanFlags supportedFlags = catalogFlag | LoadPlanFlags.Delta;
            if ((loadPlanFlags & ~supportedFlags) != 0)
            {
                throw new InvalidDataException($"Invalid TOC format (unsupported load-plan flag 0x{(byte)loadPlanFlags:X2}).");
            }

            // An entry without the catalog flag reuses the CAS id from the last entry that had
            // one.
            if ((loadPlanFlags & catalogFlag) != 0)
            {
                (bool inPatch, uint installChunkPersistentIndex, byte casFileNumber) = IO.CasFile.ReadCasFileId(_reader, _frostbiteVersion);
                _inPatch = inPatch;
                _installChunkPersistentIndex = installChunkPersistentIndex;
                _casFileNumber = casFileNumber;
            }

            uint offset = _reader.ReadUInt32BigEndian();
            uint size = _reader.ReadUInt32BigEndian();
            return new LoadPlanEntry(_inPatch, _installChunkPersistentIndex, _casFileNumber, offset, size);
        }

        public void Dispose()
        {
            // The null check makes a second Dispose do nothing.
            if (_flags != null)
            {
                ArrayPool<byte>.Shared.Return(_flags);
                _flags = null;
                _reader.Position = _endPosition;
            }
        }
    }
}
