using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;

namespace Sdk.ChunkFile;

/// <summary>
/// Parses a ChunkFile manifest blob into a <see cref="ChunkFileManifest"/>.
/// </summary>
public sealed class ChunkFileManifestReader
{
    /// <summary>
    /// Parses the decompressed manifest blob held in <paramref name="stream"/>.
    /// </summary>
    /// <param name="stream">Stream positioned at offset 0 of the decompressed blob.</param>
    /// <param name="gameInfo">Game descriptor; <see cref="GameInfo.UsesHashedChunkFileManifestFormat"/>
    /// selects hashed (true) vs. name-string (false) layout.</param>
    /// <returns>A fully populated <see cref="ChunkFileManifest"/>.</returns>
    public static ChunkFileManifest Read(MemoryStream stream, GameInfo gameInfo)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Disposing the reader also closes the stream, because leaveOpen is false.
        using var reader = new FileReader(stream, leaveOpen: false, useFastStrings: true);

        // Helper: follows an int64 file-offset pointer to a null-terminated string.
        // Saves and restores position.
        string ReadString()
        {
            // The offset is absolute from the start of the blob. Reading it moves past the 8-byte
            // pointer, and the restored position leaves the cursor after that pointer.
            long offset = reader.ReadInt64LittleEndian();
            // An offset equal to stream.Length is allowed. The string reader then starts at end of
            // stream.
            if (offset < 0 || offset > stream.Length)
            {
                throw new InvalidDataException($"Invalid string offset: {offset}");
            }

            long saved = reader.Position;
            reader.Position = offset;
            string s = reader.ReadNullTerminatedString();
            reader.Position = saved;
            return s;
        }

        // Header (same layout for both modes)
        uint dirNamesCount      = reader.ReadUInt32LittleEndian(); // _0
        _ = reader.ReadInt64LittleEndian();                        // _1 skip
        uint recordsCount       = reader.ReadUInt32LittleEndian(); // _2
        long recordsMetadata    = reader.ReadInt64LittleEndian();  // _3 pointer
        uint extendedCount      = reader.ReadUInt32LittleEndian(); // _4
        _ = reader.ReadInt64LittleEndian();                        // _5 skip
        _ = reader.ReadUInt32LittleEndian();                       // _6 skip
        _ = reader.ReadInt64LittleEndian();                        // _7 skip

        // Hashed mode only: guid-pool metadata pointers
        long guidPoolMetadata = 0;
        // The hashed header has four extra int64 fields, so records in the two layouts start after
        // headers of different sizes.
        if (gameInfo.UsesHashedChunkFileManifestFormat)
        {
            guidPoolMetadata = reader.ReadInt64LittleEndian(); // gPool
            _ = reader.ReadInt64LittleEndian();                // gPool2
            _ = reader.ReadInt64LittleEndian();                // _8 skip
            _ = reader.ReadInt64LittleEndian();                // _9 skip
        }

        long streamLength = stream.Length;
        if (recordsMetadata < 0 || recordsMetadata > streamLength)
        {
            throw new InvalidDataException($"Invalid records offset: {recordsMetadata}");
        }

        // Each record occupies 28 bytes in hashed mode and 56 bytes in name-string mode
        int recordSize = gameInfo.UsesHashedChunkFileManifestFormat ? 28 : 56;
        // Dividing before comparing avoids overflow from recordsCount * recordSize. For example,
        // 100 bytes remaining at 28 bytes per record allows at most 3 records.
        if (recordsCount > (streamLength - recordsMetadata) / recordSize)
        {
            throw new InvalidDataException($"Invalid record count: {recordsCount}");
        }

        // Jump to records section
        reader.Position = recordsMetadata;

        var records = new ChunkFileRecord[recordsCount];
        Guid[]? guidPool = null;

        if (gameInfo.UsesHashedChunkFileManifestFormat)
        {
            // Compute dir-names offset and guid-pool count
            if (guidPoolMetadata < 0 || guidPoolMetadata > streamLength)
            {
                throw new InvalidDataException($"Invalid GUID pool offset: {guidPoolMetadata}");
            }

            // Example: dirNamesCount 2 and extendedCount 1 give (2 + 1 + 6) * 4 = 36 bytes, which
            // are subtracted before the pool size is divided by 16.
            long nameMetadata = (int)((dirNamesCount + extendedCount + 6) * 4);
            long guidCountValue = ((long)stream.Length - nameMetadata - guidPoolMetadata) / 16;
            // This bounds the pool so it cannot extend past the end of the stream.
            if (guidCountValue < 0 || guidCountValue > (streamLength - guidPoolMetadata) / 16)
            {
                throw new InvalidDataException($"Invalid GUID count: {guidCountValue}");
            }

            int  guidCount    = (int)guidCountValue;

            // Read GUID pool
            reader.Position = guidPoolMetadata;
            guidPool = new Guid[guidCount];
            for (int i = 0; i < guidCount; i++)
            {
                guidPool[i] = reader.ReadGuid(Endian.Little);
            }

            // Read hashed file records
            reader.Position = recordsMetadata;
            for (long fileIndex = 0; fileIndex < recordsCount; fileIndex++)
            {
                ulong fileNameHash = reader.ReadUInt64LittleEndian();
                uint  group        = reader.ReadUInt32LittleEndian();
                uint  index        = reader.ReadUInt32LittleEndian();
                uint  uncompressed = reader.ReadUInt32LittleEndian();
                uint  compressed   = reader.ReadUInt32LittleEndian();
                int   guidIndex    = reader.ReadInt32LittleEndian();

                // Each record's index is checked against the pool, so dataSetId always comes from
                // a GUID that was actually read.
                if (guidIndex < 0 || guidIndex >= guidCount)
                {
                    throw new InvalidDataException(
                        $"Invalid GUID index: {guidIndex} for file {fileNameHash}");
                }

                Guid dataSetId = guidPool[guidIndex];

                // Name is not stored in hashed mode
                records[fileIndex] = new ChunkFileRecord(
                    fileNameHash,
                    name: null,
                    group,
                    index,
                    uncompressed,
                    compressed,
                    dataSetId);
            }
        }
        else
        {
            // Name-string format
            for (int fileIndex = 0; fileIndex < recordsCount; fileIndex++)
            {
                // ReadString consumes only the 8-byte pointer, so the fields below follow it in
                // the 56-byte record.
                string fileName   = ReadString();
                ulong  group      = reader.ReadUInt64LittleEndian();
                ulong  index      = reader.ReadUInt64LittleEndian();
                ulong  uncompBlocks = reader.ReadUInt64LittleEndian();
                ulong  compBlocks   = reader.ReadUInt64LittleEndian();
                Guid   dataSetId  = reader.ReadGuid(Endian.Little);

                // The hash is computed from the name in lowercase, so names that differ only in
                // case get the same hash.
                ulong fileNameHash = FnvHash.HashString64Lower(fileName);

                // Name-string mode: fields are uint64 → cast to uint32
                records[fileIndex] = new ChunkFileRecord(
                    fileNameHash,
                    fileName,
                    group:       (uint)group,
                    index:       (uint)index,
                    uncompressed:(uint)uncompBlocks,
                    compressed:  (uint)compBlocks,
                    dataSetId);
            }
        }

        return new ChunkFileManifest(records, gameInfo.UsesHashedChunkFileManifestFormat ? guidPool : null);
    }
}
