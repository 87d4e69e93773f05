/*
 * Loads a chunk file manifest from a stream into an editable form, lets callers add or change file
 * records, and hands the result to ChunkFileManifestWriter to write it back out. Read parses a
 * header of counts and offsets, then reads the roots, file records, cache indices and cache
 * records in that order, checking the stream position between blocks. The game's hashed-format
 * flag picks one of two record layouts. File records are kept in a dictionary keyed by their
 * 64-bit name hash, so records from both layouts are looked up and updated the same way.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Modding.Utility;
using Sdk;
using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;

namespace Modding.ChunkFile;

/// <summary>
/// A wrapper for the ChunkFileManifest that allows for modification and writing of the manifest.
/// </summary>
public sealed class MutableChunkFileManifest
{
	/// <summary>
	/// Keyed by FileRecord.NameHash, so at most one record exists per hash; reading, adding and
	/// updating all go through this key.
	/// </summary>
	private readonly Dictionary<ulong, FileRecord> _recordsByHash;
	private readonly string[] _roots;
	private readonly CacheIndex[] _cacheIndices;
	private readonly CacheRecord[] _cacheRecords;

	public IReadOnlyList<string> Roots => _roots;
	public IReadOnlyList<CacheIndex> CacheIndices => _cacheIndices;
	public IReadOnlyList<CacheRecord> CacheRecords => _cacheRecords;
	/// <summary>
	/// Returns a live view of the dictionary values, so records added or updated later show up
	/// here, just as with EnumerateFileRecords.
	/// </summary>
	public IEnumerable<FileRecord> FileRecords => _recordsByHash.Values;

	private MutableChunkFileManifest(
		Dictionary<ulong, FileRecord> recordsByHash,
		string[] roots,
		CacheIndex[] cacheIndices,
		CacheRecord[] cacheRecords)
	{
		_recordsByHash = recordsByHash;
		_roots = roots;
		_cacheIndices = cacheIndices;
		_cacheRecords = cacheRecords;
	}

	/// <summary>
	/// Reads a ChunkFileManifest from a stream.
	/// </summary>
	/// <param name="stream">The stream to read from.</param>
	/// <param name="gameInfo">The game info for the game.</param>
	/// <returns>The new ChunkFileManifest.</returns>
	public static MutableChunkFileManifest Read(Stream stream, GameInfo gameInfo)
	{
		ArgumentNullException.ThrowIfNull(stream);
		ArgumentNullException.ThrowIfNull(gameInfo);

		using var reader = new FileReader(stream, leaveOpen: false);

		//Local function to read a null terminated string referenced by an offset.
		string ReadString()
		{
			// The string is stored elsewhere and referenced by an 8-byte offset. The position is
			// restored afterwards so the caller keeps reading the field that follows the offset.
			long strOffset = reader.ReadInt64LittleEndian();
			long returnPos = reader.Position;
			reader.Position = strOffset;
			var result = reader.ReadNullTerminatedString();
			reader.Position = returnPos;
			return result;
		}

		//Read the header, containing the counts of each type of record and the offsets to find them
		uint numRoots = reader.ReadUInt32LittleEndian();
		long rootIndicesOffset = reader.ReadInt64LittleEndian();
		uint numFileRecords = reader.ReadUInt32LittleEndian();
		long fileOffset = reader.ReadInt64LittleEndian();
		uint numCacheIndices = reader.ReadUInt32LittleEndian();
		long cacheIndexOffset = reader.ReadInt64LittleEndian();
		uint numCacheRecords = reader.ReadUInt32LittleEndian();
		long cacheRecordOffset = reader.ReadInt64LittleEndian();
		long apChunkFileManifestOffset = 0;
		if (gameInfo.UsesHashedChunkFileManifestFormat)
		{
			//In ACU there is some unknown data
			apChunkFileManifestOffset = reader.ReadInt64LittleEndian();
			// These three 64-bit values are read only to move past them to the end of the header.
			_ = reader.ReadInt64LittleEndian();
			_ = reader.ReadInt64LittleEndian();
			_ = reader.ReadInt64LittleEndian();
		}

		//Check we have read to the correct position
		if (reader.Position != rootIndicesOffset)
		{
			// The roots block must start right after the header. Any other position means the
			// header layout did not match the game's format flag.
			throw new InvalidDataException($"Unexpected ChunkFileManifest data format, expected {rootIndicesOffset} but got {reader.Position}");
		}

		var roots = new string[numRoots];
		for (int i = 0; i < numRoots; i++)
		{
			roots[i] = ReadString();
		}

		// The roots block is followed by padding; the next check confirms that it ends exactly at
		// the file-record offset.
		reader.Pad(16);

		//Check we have read to the correct position
		if (reader.Position != fileOffset)
		{
			throw new InvalidDataException($"Unexpected ChunkFileManifest data format, expected {fileOffset} but got {reader.Position}");
		}

		// The checked cast throws OverflowException when the count is too large for an int, rather
		// than passing a negative capacity.
		var records = new Dictionary<ulong, FileRecord>(checked((int)numFileRecords));

		//In AC6 onwards, file records are of form [NameHash, CompSt, CompEnd, Offset, Size, ChunkIdIdx]
		Guid[]? apChunkGuids = null;
		if (gameInfo.UsesHashedChunkFileManifestFormat)
		{
			long startOfFooterGuids = (int)((numRoots + numCacheIndices + 6) * 4);
			// Each footer entry is a 16-byte Guid, so the count is a byte length divided by 16.
			// The chunk index fields of both file and cache records are positions in this array.
			int numFooterGuids = (int)((stream.Length - startOfFooterGuids - apChunkFileManifestOffset) / 16);
			reader.Position = apChunkFileManifestOffset;
			apChunkGuids = GC.AllocateUninitializedArray<Guid>(numFooterGuids);
			for (int i = 0; i < numFooterGuids; i++)
			{
				apChunkGuids[i] = reader.ReadGuid();
			}

			// The footer sits at the end of the data, so the reader jumps back to the file records
			// after loading it.
			reader.Position = fileOffset;
			for (int i = 0; i < numFileRecords; i++)
			{
				var nameHash = reader.ReadUInt64LittleEndian();
				var compStart = reader.ReadUInt32LittleEndian();
				var compEnd = reader.ReadUInt32LittleEndian();
				var offset = reader.ReadUInt32LittleEndian();
				var size = reader.ReadUInt32LittleEndian();
				int chunkIdIdx = reader.ReadInt32LittleEndian();

				var record = new FileRecord
				{
					NameHash = nameHash,
					Name = null,
					CompressedStartOffset = compStart,
					CompressedEndOffset = compEnd,
					Offset = offset,
					Size = size,
					ChunkId = apChunkGuids[chunkIdIdx]
				};
				// Indexer assignment means a repeated hash replaces the earlier record instead of
				// throwing, so the last one read wins.
				records[nameHash] = record;
			}
		}
		else
		{
			//AC5 and earlier take the form [Name, CompSt, CompEnd, Offset, Size, ChunkId]
			for (int i = 0; i < numFileRecords; i++)
			{
				string name = ReadString();
				// The name-based layout stores these as 64-bit values, and they are truncated to
				// uint to fit FileRecord.
				var compStart = (uint)reader.ReadInt64LittleEndian();
				var compEnd = (uint)reader.ReadInt64LittleEndian();
				var offset = (uint)reader.ReadInt64LittleEndian();
				var size = (uint)reader.ReadInt64LittleEndian();
				var chunkId = reader.ReadGuid();
				// The key is derived from the name so that name-based records share the same hash
				// key space as hashed-layout records.
				var nameHash = FnvHash.HashString64Lower(name);

				var record = new FileRecord
				{
					NameHash = nameHash,
					Name = name,
					CompressedStartOffset = compStart,
					CompressedEndOffset = compEnd,
					Offset = offset,
					Size = size,
					ChunkId = chunkId
				};
				records[nameHash] = record;
			}
		}

		reader.Pad(16);

		//Seek to the cache indices if we are not already there
		if (reader.Position != cacheIndexOffset)
		{
			// Unlike the other block boundaries, a mismatch here is not treated as an error; the
			// reader simply seeks to the stated offset.
			reader.Position = cacheIndexOffset;
		}

		//Read cache indices
		//Format [ (Name, Offset, Count), ... ]
		var cacheIndices = new CacheIndex[numCacheIndices];
		for (int i = 0; i < numCacheIndices; i++)
		{
			string name = ReadString();
			var offset = reader.ReadUInt32LittleEndian();
			var count = reader.ReadUInt32LittleEndian();
			cacheIndices[i] = new CacheIndex(name, offset, count);
		}

		//Check we have read to the correct position
		if (reader.Position != cacheRecordOffset)
		{
			// The cache indices must run straight into the cache records, with no padding between
			// them.
			throw new InvalidDataException($"Unexpected ChunkFileManifest data format, expected {cacheRecordOffset} but got {reader.Position}");
		}

		CacheRecord[] cacheRecords = new CacheRecord[numCacheRecords];
		if (gameInfo.UsesHashedChunkFileManifestFormat)
		{
			//Also in AC6 onwards, records are [size, ChunkIdIdx]
			for (int i = 0; i < numCacheRecords; i++)
			{
				var size = reader.ReadUInt32LittleEndian();
				int chunkIdIdx = reader.ReadInt32LittleEndian();
				// The null-forgiving operator holds because the same format flag filled
				// apChunkGuids while the file records were read.
				cacheRecords[i] = new CacheRecord(size, apChunkGuids![chunkIdIdx]);
			}
		}
		else
		{
			//while prior to that, they are [Size, ChunkId]
			for (int i = 0; i < numCacheRecords; i++)
			{
				var size = (uint)reader.ReadInt64LittleEndian();
				var chunkId = reader.ReadGuid();
				cacheRecords[i] = new CacheRecord(size, chunkId);
			}
		}

		return new MutableChunkFileManifest(records, roots, cacheIndices, cacheRecords);
	}

	/// <summary>
	/// Adds a file record to the manifest.
	/// </summary>
	/// <param name="record">The file record to add.</param>
	public void AddFileRecord(FileRecord record)
	{
		// An existing record with the same hash is overwritten, so this also serves as an upsert.
		_recordsByHash[record.NameHash] = record;
	}

	/// <summary>
	/// Ensure the record holder has at least enough space to hold the given number
	/// of records.
	/// </summary>
	/// <param name="capacity">The number of additional records to make space for.</param>
	public void EnsureCapacity(int capacity)
	{
		//We can do this as we will never remove records anyway
		_recordsByHash.EnsureCapacity(_recordsByHash.Count + capacity);
	}

	/// <summary>
	/// Updates an existing file record in the manifest.
	/// </summary>
	/// <param name="nameHash">The name hash of the file record to update.</param>
	/// <param name="newChunkId">The new chunk ID.</param>
	/// <param name="newOffset">The new offset.</param>
	/// <param name="newSize">The new size.</param>
	/// <param name="newCompStart">The new compressed start offset.</param>
	/// <param name="newCompEnd">The new compressed end offset.</param>
	public void UpdateFileRecord(ulong nameHash, Guid newChunkId, uint newOffset, uint newSize, uint newCompStart, uint newCompEnd)
	{
		// The reference points into the dictionary's own storage, so the assignments below change
		// the stored struct in place. A plain lookup would return a copy, and its changes would be
		// lost.
		ref FileRecord record = ref CollectionsMarshal.GetValueRefOrNullRef(_recordsByHash, nameHash);
		if (Unsafe.IsNullRef(ref record))
		{
			throw new InvalidOperationException($"File record {nameHash} not found");
		}
		// NameHash and Name are left as they are, so the record keeps its key and identity.
		record.ChunkId = newChunkId;
		record.Offset = newOffset;
		record.Size = newSize;
		record.CompressedStartOffset = newCompStart;
		record.CompressedEndOffset = newCompEnd;
	}

	/// <summary>
	/// Writes this manifest to a stream and returns the update headers for the manifest's chunk info.
	/// </summary>
	/// <param name="destination">The stream to write the manifest to.</param>
	/// <param name="gameInfo">The game info for the game.</param>
	/// <returns>The updated headers for the manifest's chunk info.</returns>
	public (uint ManifestHeaderSize, uint ManifestSize) Write(Stream destination, GameInfo gameInfo)
	{
		// Only the serialization is delegated here; the returned sizes come from the writer.
		return ChunkFileManifestWriter.Write(destination, this, gameInfo);
	}

	/// <summary>
	/// Enumerates the file records in this manifest.
	/// </summary>
	/// <returns>An enumerable of the file records in this manifest.</returns>
	public IEnumerable<FileRecord> EnumerateFileRecords()
		=> _recordsByHash.Values;

	/// <summary>
	/// Built from a name plus a start and count pair read as two uints, in file order.
	/// </summary>
	public readonly struct CacheIndex
	{
		public readonly string Name;
		public readonly uint Start;
		public readonly uint Count;
		public CacheIndex(string name, uint start, uint count)
		{
			Name = name;
			Start = start;
			Count = count;
		}
	}

	/// <summary>
	/// Holds the chunk Guid itself, resolved from the footer table in the hashed layout, so both
	/// layouts give the same shape.
	/// </summary>
	public readonly struct CacheRecord
	{
		public readonly uint Size;
		public readonly Guid ChunkId;
		public CacheRecord(uint size, Guid chunkId)
		{
			Size = size;
			ChunkId = chunkId;
		}
	}

	/// <summary>
	/// A mutable struct, so changes to a copy do not reach the manifest; UpdateFileRecord edits it
	/// by reference. Name is null for records read from the hashed layout.
	/// </summary>
	public struct FileRecord
	{
		public ulong NameHash { get; set; }
		public string? Name { get; set; }
		public uint CompressedStartOffset { get; set; }
		public uint CompressedEndOffset { get; set; }
		public uint Offset { get; set; }
		public uint Size { get; set; }
		public Guid ChunkId { get; set; }
	}
}
