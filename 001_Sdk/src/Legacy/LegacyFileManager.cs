/*
 * Indexes and edits the loose files stored inside chunk-file collector manifests. Initialize reads
 * every ChunkFileCollector EBX asset, loads its manifest chunk and records each file by name hash
 * in one shared dictionary, which AllocateCollections must create first. GetAsset either returns a
 * file's stored modification or decompresses the file's slice of its original chunk. Adds, edits
 * and duplicates compress the new bytes into a ChunkAssetModification and attach it to a chunk
 * whose ID GenerateDeterministicGuid derives from the name hash. Each such chunk is then linked to
 * its file entry and collector.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.IO;
using Serilog;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Sdk.Assets;
using Sdk.Assets.Collections;
using Sdk.ChunkFile;
using Sdk.Collections;
using Sdk.Compression;
using Sdk.Ebx;
using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;
using Sdk.Managers;
using Sdk.Resources;
using Sdk.Utilities.Extensions;
namespace Sdk.Legacy;

public sealed class LegacyFileManager
{
	public AssetManager AssetManager { get; }

	public FileSystem FileSystem => AssetManager.FileSystem;

	/// <summary>
	/// Counts every indexed entry, whether it came from a manifest or was added later.
	/// </summary>
	public int AssetCount => _legacyEntriesHashes.Count;

	/// <summary>
	/// A read-only view over the same dictionary, so it reflects later adds and removals without
	/// being rebuilt.
	/// </summary>
	public ReadOnlyObservableLegacyDictionaryValues Assets { get; private set; }

	/// <summary>
	/// Same path that Setup looks up as the default collector for newly added files.
	/// </summary>
	public const string ChunkFileCollectorEbxName = "CORE/ChunkFiles/launch/CFC_GM_Launch";

	public const string OldChunkFileCollectorEbxName = "CORE/ChunkFiles/ChunkFileCollector";

	/// <summary>
	/// Default collector assigned to added and duplicated files when the caller names none; null
	/// until Setup runs.
	/// </summary>
	private EbxAssetEntry _chunkFileCollectorEbxAssetEntry;

	/// <summary>
	/// Name hash of the "globals" superbundle, stamped onto every new chunk modification this class
	/// creates.
	/// </summary>
	public uint ChunkFileCollectorSuperBundleHash;

	private readonly RecyclableMemoryStreamManager _recyclableMemoryStreamManager;

	/// <summary>
	/// Central index keyed by FnvHash.HashString64Lower of the file name. It is null until
	/// AllocateCollections runs, so every other member depends on that call having happened.
	/// </summary>
	private ObservableDictionary<ulong, LegacyFileEntry> _legacyEntriesHashes;

	/// <summary>
	/// Maps each collector EBX entry to its manifest chunk and to the name hash of the superbundle
	/// it declares. Filled by Initialize.
	/// </summary>
	public Dictionary<EbxAssetEntry, (ChunkAssetEntry, uint)> ChunkFileManifestsByCollector;

	public LegacyFileManager(AssetManager assetManager, RecyclableMemoryStreamManager recyclableMemoryStreamManager)
	{
		AssetManager = assetManager ?? throw new ArgumentNullException("assetManager");
		_recyclableMemoryStreamManager = recyclableMemoryStreamManager ?? throw new ArgumentNullException("recyclableMemoryStreamManager");
	}

	/// <summary>
	/// Capacity has a floor of 1000, so AllocateCollections(200) still sizes the dictionary for
	/// 1000 entries. Calling it again discards all indexed entries and replaces the Assets view.
	/// </summary>
	public void AllocateCollections(int capacity)
	{
		int initialCapacity = Math.Max(capacity, 1000);
		_legacyEntriesHashes = new ObservableDictionary<ulong, LegacyFileEntry>(initialCapacity);
		this.Assets = new ReadOnlyObservableLegacyDictionaryValues(_legacyEntriesHashes);
	}

	/// <summary>
	/// Hashes the name the same way the index keys are built and returns that hash, so callers can
	/// reuse it without hashing twice.
	/// </summary>
	private bool DoesEntryExist(string filename, out ulong nameHash)
	{
		nameHash = FnvHash.HashString64Lower(filename);
		return _legacyEntriesHashes.ContainsKey(nameHash);
	}

	public bool DoesEntryExist(ulong nameHash)
	{
		return _legacyEntriesHashes.ContainsKey(nameHash);
	}

	/// <summary>
	/// Must run before any add or duplicate, because those read the default collector and the
	/// superbundle hash set here.
	/// </summary>
	public void Setup()
	{
		_chunkFileCollectorEbxAssetEntry = AssetManager.GetEbxEntry("CORE/ChunkFiles/launch/CFC_GM_Launch");
		ChunkFileCollectorSuperBundleHash = AssetManager.FileSystem.GetSuperBundle("globals").NameHash;
	}

	/// <summary>
	/// Works in two passes: first collect the usable collectors, then read their manifests into the
	/// index. AllocateCollections must have been called, or the index is null. The out set gathers
	/// every chunk ID the manifests reference.
	/// </summary>
	public void Initialize(GameInfo gameInfo, Dictionary<ulong, string> legacyHashNameMapping, out HashSet<Guid> usedChunkGuids)
	{
		Setup();
		EbxAssetEntry[] collectors = AssetManager.EnumerateEbx("ChunkFileCollector").ToArray();
		ChunkFileManifestsByCollector = new Dictionary<EbxAssetEntry, (ChunkAssetEntry, uint)>(collectors.Length);
		// Collectors whose partition or manifest chunk can't be found are logged and left out, so
		// their files never appear in the index.
		foreach (EbxAssetEntry ebxAssetEntry in collectors)
		{
			EbxPartition ebxPartition = AssetManager.GetEbxPartition(ebxAssetEntry);
			if (ebxPartition == null)
			{
				Log.Warning("Failed to obtain EBX asset data for ChunkFileCollector \"" + ebxAssetEntry.Name + "\".");
				continue;
			}
			// The collector's fields are read dynamically, so a partition lacking Manifest.ChunkId
			// or SuperBundle fails at run time with a binder exception rather than at compile
			// time.
			dynamic instance = ebxPartition.PrimaryInstance;
			Guid chunkId = instance.Manifest.ChunkId;
			ChunkAssetEntry chunkEntry = AssetManager.GetChunkEntry(chunkId);
			if (chunkEntry == null)
			{
				Log.Warning($"Failed to locate chunk entry with ID \"{chunkId}\" for ChunkFileCollector \"{ebxAssetEntry.Name}\".");
				continue;
			}
			// The superbundle name is lowercased before the index lookup, then resolved back to
			// that superbundle's name hash.
			uint nameHash = AssetManager.FileSystem.GetSuperBundle(AssetManager.FileSystem.GetSuperBundleIndex(((string)instance.SuperBundle).ToLowerInvariant())).NameHash;
			ChunkFileManifestsByCollector[ebxAssetEntry] = (chunkEntry, nameHash);
		}
		usedChunkGuids = new HashSet<Guid>(500);
		foreach (KeyValuePair<EbxAssetEntry, (ChunkAssetEntry, uint)> item in ChunkFileManifestsByCollector)
		{
			var (collectorEntry, (chunkAssetEntry, _)) = item;
			using MemoryStream stream = AssetManager.GetChunkStream(chunkAssetEntry);
			ChunkFileManifest chunkFileManifest = ChunkFileManifestReader.Read(stream, gameInfo);
			// With the hashed manifest format, used chunk IDs come from the manifest's GUID pool
			// in one go. Otherwise they are added record by record below.
			if (gameInfo.UsesHashedChunkFileManifestFormat && chunkFileManifest.GuidPool != null)
			{
				usedChunkGuids.UnionWith(chunkFileManifest.GuidPool);
			}
			IReadOnlyList<ChunkFileRecord> records = chunkFileManifest.Records;
			foreach (ChunkFileRecord chunkFileRecord in records)
			{
				if (!gameInfo.UsesHashedChunkFileManifestFormat || chunkFileManifest.GuidPool == null)
				{
					usedChunkGuids.Add(chunkFileRecord.ChunkId);
				}
				// A name hash already indexed is skipped. The first collector to list a file owns
				// it, and the order follows the collector dictionary's enumeration.
				if (_legacyEntriesHashes.ContainsKey(chunkFileRecord.NameHash))
				{
					continue;
				}
				string name = chunkFileRecord.Name;
				bool hasResolvedName = true;
				// Name fallback order: the record's own name, then the supplied hash-to-name map,
				// then the hash as decimal text. For example, an unmapped hash 1234 becomes the
				// name "1234" with HasResolvedName false.
				if (chunkFileRecord.Name == null)
				{
					hasResolvedName = legacyHashNameMapping.TryGetValue(chunkFileRecord.NameHash, out var mappedName);
					name = hasResolvedName ? mappedName : chunkFileRecord.NameHash.ToString(CultureInfo.InvariantCulture);
				}
				ChunkAssetEntry chunkEntry = AssetManager.GetChunkEntry(chunkFileRecord.ChunkId);
				// A record whose chunk is missing is dropped, even though its chunk ID was already
				// counted as used above.
				if (chunkEntry == null)
				{
					Log.Warning($"Skipping legacy file {chunkFileRecord.Name} (hash {chunkFileRecord.NameHash}) because its chunk does not exist");
					continue;
				}
				// Offset, CompressedStartOffset and Size locate the file inside its shared chunk;
				// GetAsset later uses all three to cut out the file's bytes.
				LegacyFileEntry legacyFileEntry = new LegacyFileEntry
				{
					Name = name,
					NameHash = chunkFileRecord.NameHash,
					HasResolvedName = hasResolvedName,
					CompressedStartOffset = chunkFileRecord.CompressedStartOffset,
					Offset = chunkFileRecord.Offset,
					Size = chunkFileRecord.Size,
					ChunkEntry = chunkEntry,
					ChunkFileCollectorEntry = collectorEntry
				};
				_legacyEntriesHashes[chunkFileRecord.NameHash] = legacyFileEntry;
			}
		}
	}

	/// <summary>
	/// Lazy iterator over the live dictionary, so changing the index while it is being enumerated
	/// can break the enumeration.
	/// </summary>
	public IEnumerable<LegacyFileEntry> EnumerateAssets(bool modifiedOnly)
	{
		foreach (LegacyFileEntry value in _legacyEntriesHashes.Values)
		{
			if (!modifiedOnly || value.IsModified)
			{
				yield return value;
			}
		}
	}

	public LegacyFileEntry GetAssetEntry(string name)
	{
		ArgumentNullException.ThrowIfNull(name);
		_legacyEntriesHashes.TryGetValue(FnvHash.HashString64Lower(name), out var value);
		return value;
	}

	public LegacyFileEntry GetAssetEntry(ulong nameHash)
	{
		_legacyEntriesHashes.TryGetValue(nameHash, out var value);
		return value;
	}

	/// <summary>
	/// Returns null when the entry is modified but has no modification data, or when no chunk backs
	/// it. Otherwise it returns a stream positioned at 0.
	/// </summary>
	public MemoryStream GetAsset(AssetEntry entry, bool originalData = false, MemoryStream outputStream = null)
	{
		ArgumentNullException.ThrowIfNull(entry);
		if (entry is not LegacyFileEntry legacyFileEntry)
		{
			throw new ArgumentException($"{"entry"} must be a {"LegacyFileEntry"} (got {entry.GetType().Name})", "entry");
		}
		// Added files have no original data, so a request for the original is turned into a
		// request for the current data.
		if (legacyFileEntry.IsAdded)
		{
			originalData = false;
		}
		// A modified file is served from its own modification chunk, with the recorded
		// uncompressed size passed along as the length.
		if (legacyFileEntry.IsModified && !originalData)
		{
			ChunkAssetModification modification = legacyFileEntry.Modification.ChunkEntry.Modification;
			if (modification?.Data == null)
			{
				return null;
			}
			int length = (int)legacyFileEntry.Modification.OriginalSize;
			return ResourceManager.GetResourceData(modification.Data, length);
		}
		using MemoryStream chunkStream = GetChunkStream(legacyFileEntry, originalData, decompress: false);
		if (chunkStream == null)
		{
			return null;
		}
		using DecompressionStream decompressionStream = new DecompressionStream(chunkStream, AssetManager.GameInfo);
		if (outputStream == null)
		{
			// When no output stream is given, a new one is created with the file's uncompressed
			// size as its capacity. A supplied stream receives the bytes at its current position.
			outputStream = new MemoryStream((int)legacyFileEntry.Size);
		}
		// Positions the decompressor using both record offsets: CompressedStartOffset picks where
		// in the compressed chunk to begin, and Offset locates the file within that chunk. Size
		// bytes are then copied out.
		decompressionStream.Seek(legacyFileEntry.Offset, (long)legacyFileEntry.CompressedStartOffset);
		decompressionStream.CopyCountTo(outputStream, legacyFileEntry.Size);
		outputStream.Position = 0;
		return outputStream;
	}

	/// <summary>
	/// Compresses on the parallel path, then takes the prepared-modification route below.
	/// </summary>
	public LegacyFileEntry AddAsset(string name, MemoryStream data, string chunkFileCollectorEbxAssetName = null)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(data);
		return AddAsset(name, PrepareAssetForSingleOperation(data), chunkFileCollectorEbxAssetName);
	}

	/// <summary>
	/// Rejects a name that is already indexed before any chunk is created. The stamped patch
	/// version and superbundle hash go onto the chunk's modification.
	/// </summary>
	public LegacyFileEntry AddAsset(string name, ChunkAssetModification preparedEntry, string chunkFileCollectorEbxAssetName = null)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(preparedEntry);
		ArgumentNullException.ThrowIfNull(preparedEntry.Data, "preparedEntry.Data");
		if (DoesEntryExist(name, out ulong nameHash))
		{
			throw new ArgumentException("A legacy asset with this name (" + name + ") already exists.", "name");
		}
		preparedEntry.SuperBundleHash = ChunkFileCollectorSuperBundleHash;
		preparedEntry.GamePatchVersionAtImport = AssetManager.FileSystem.Head;
		// This temporary entry exists only so GenerateDeterministicGuid can read its name hash.
		// The entry that gets indexed is built later by the private overload.
		LegacyFileEntry legacyFileEntry = new LegacyFileEntry
		{
			Name = name,
			NameHash = nameHash
		};
		ChunkAssetEntry chunkAssetEntry = new ChunkAssetEntry
		{
			Id = GenerateDeterministicGuid(AssetManager, legacyFileEntry),
			IsDirty = true,
			Modification = preparedEntry
		};
		AssetManager.AddChunk(chunkAssetEntry);
		// If indexing fails after the chunk was registered, the chunk is reverted so that no
		// unreferenced chunk stays behind.
		try
		{
			// LogicalSize carries the uncompressed length and Data.Length the compressed length;
			// these become the modification's OriginalSize and Size.
			return AddAsset(name, chunkAssetEntry, preparedEntry.LogicalSize, (uint)preparedEntry.Data.Length, chunkFileCollectorEbxAssetName, nameHash);
		}
		catch
		{
			AssetManager.RevertAsset(chunkAssetEntry);
			throw;
		}
	}

	public LegacyFileEntry AddAsset(string name, byte[] data, string chunkFileCollectorEbxAssetName = null)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(data);
		return AddAsset(name, PrepareAssetForSingleOperation(data), chunkFileCollectorEbxAssetName);
	}

	/// <summary>
	/// Links an existing chunk to a new name. A nameHash of 0 means the hash is computed from the
	/// name instead.
	/// </summary>
	public LegacyFileEntry AddAsset(string name, Guid chunkId, uint originalSize, uint size, string chunkFileCollectorEbxAssetName = null, ulong nameHash = 0)
	{
		ChunkAssetEntry chunkAssetEntry = AssetManager.GetChunkEntry(chunkId);
		if (chunkAssetEntry == null)
		{
			throw new ArgumentException($"A chunk with this ID ({chunkId}) does not exist.", "chunkId");
		}
		// An unmodified game chunk gets a modification that carries its stored bytes unchanged, so
		// the links made below have somewhere to live.
		chunkAssetEntry.Modification ??= new ChunkAssetModification
		{
			Sha1 = chunkAssetEntry.Sha1,
			Data = AssetManager.GetCompressedAssetData(chunkAssetEntry),
			GamePatchVersionAtImport = AssetManager.FileSystem.Head,
			AssetSha1AtImport = chunkAssetEntry.Sha1,
			LogicalOffset = chunkAssetEntry.LogicalOffset,
			LogicalSize = chunkAssetEntry.LogicalSize
		};
		return AddAsset(name, chunkAssetEntry, originalSize, size, chunkFileCollectorEbxAssetName, nameHash);
	}

	/// <summary>
	/// The shared end of every public add. The chunk must already have a Modification, since its
	/// fields are written here. A null collector name selects the default collector from Setup.
	/// </summary>
	private LegacyFileEntry AddAsset(string name, ChunkAssetEntry chunkEntry, uint originalSize, uint size, string chunkFileCollectorEbxAssetName = null, ulong nameHash = 0)
	{
		ArgumentNullException.ThrowIfNull(name);
		ulong key = nameHash != 0 ? nameHash : FnvHash.HashString64Lower(name);
		if (_legacyEntriesHashes.ContainsKey(key))
		{
			throw new ArgumentException("A legacy asset with this name (" + name + ") already exists.", "name");
		}
		LegacyFileEntry legacyFileEntry = new LegacyFileEntry
		{
			Name = name,
			IsAdded = true,
			NameHash = key,
			ChunkFileCollectorEntry = ((chunkFileCollectorEbxAssetName == null) ? _chunkFileCollectorEbxAssetEntry : AssetManager.GetEbxEntry(chunkFileCollectorEbxAssetName)),
			Modification = new LegacyFileModification
			{
				ChunkEntry = chunkEntry,
				OriginalSize = originalSize,
				Size = size
			}
		};
		// Three links are made so each side can find the others: the chunk's modification points
		// at the file entry, the entry links to the chunk, and the collector links to the entry.
		chunkEntry.Modification.SuperBundleHash = ChunkFileCollectorSuperBundleHash;
		chunkEntry.Modification.LegacyFileEntry = legacyFileEntry;
		legacyFileEntry.AddLinkedAsset(chunkEntry);
		legacyFileEntry.ChunkFileCollectorEntry.AddLinkedAsset(legacyFileEntry);
		_legacyEntriesHashes.Add(key, legacyFileEntry);
		return legacyFileEntry;
	}

	/// <summary>
	/// Unlike the other adds, this fills ChunkEntry, Size and zero offsets, so the whole chunk is
	/// treated as the file from its start. A duplicate hash yields false rather than an exception.
	/// </summary>
	public bool TryAddAssetInternal(string name, ChunkAssetEntry chunkEntry, uint originalSize, uint compressedSize, bool hasResolvedName, ulong nameHash)
	{
		if (_legacyEntriesHashes.ContainsKey(nameHash))
		{
			return false;
		}
		LegacyFileEntry legacyFileEntry = new LegacyFileEntry
		{
			Name = name,
			IsAdded = true,
			NameHash = nameHash,
			ChunkEntry = chunkEntry,
			Offset = 0u,
			CompressedStartOffset = 0u,
			Size = originalSize,
			HasResolvedName = hasResolvedName,
			ChunkFileCollectorEntry = _chunkFileCollectorEbxAssetEntry,
			Modification = new LegacyFileModification
			{
				ChunkEntry = chunkEntry,
				OriginalSize = originalSize,
				Size = compressedSize
			}
		};
		chunkEntry.Modification.LegacyFileEntry = legacyFileEntry;
		legacyFileEntry.AddLinkedAsset(chunkEntry);
		legacyFileEntry.ChunkFileCollectorEntry.AddLinkedAsset(legacyFileEntry);
		return _legacyEntriesHashes.TryAdd(nameHash, legacyFileEntry);
	}

	/// <summary>
	/// Same as the private AddAsset, except that it records whether the name was resolved and
	/// always uses the default collector.
	/// </summary>
	public LegacyFileEntry AddAssetInternal(string name, ChunkAssetEntry chunkEntry, uint originalSize, uint compressedSize, bool hasResolvedName, ulong nameHash = 0)
	{
		ArgumentNullException.ThrowIfNull(name);
		ulong key = nameHash != 0 ? nameHash : FnvHash.HashString64Lower(name);
		LegacyFileEntry legacyFileEntry = new LegacyFileEntry
		{
			Name = name,
			IsAdded = true,
			NameHash = key,
			HasResolvedName = hasResolvedName,
			ChunkFileCollectorEntry = _chunkFileCollectorEbxAssetEntry,
			Modification = new LegacyFileModification
			{
				ChunkEntry = chunkEntry,
				OriginalSize = originalSize,
				Size = compressedSize
			}
		};
		chunkEntry.Modification.SuperBundleHash = ChunkFileCollectorSuperBundleHash;
		chunkEntry.Modification.LegacyFileEntry = legacyFileEntry;
		legacyFileEntry.AddLinkedAsset(chunkEntry);
		legacyFileEntry.ChunkFileCollectorEntry.AddLinkedAsset(legacyFileEntry);
		_legacyEntriesHashes.Add(key, legacyFileEntry);
		return legacyFileEntry;
	}

	/// <summary>
	/// The cast throws InvalidCastException for any other AssetEntry type. An entry that isn't in
	/// the index is ignored without error.
	/// </summary>
	public void ModifyAsset(AssetEntry legacyFileEntry, byte[] data, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(legacyFileEntry);
		ArgumentNullException.ThrowIfNull(data);
		LegacyFileEntry entry = (LegacyFileEntry)legacyFileEntry;
		if (_legacyEntriesHashes.ContainsKey(entry.NameHash))
		{
			ApplyModifiedAsset(entry, PrepareAssetForSingleOperation(data, codec));
		}
	}

	public void ModifyAsset(LegacyFileEntry legacyFileEntry, MemoryStream data, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(legacyFileEntry);
		ArgumentNullException.ThrowIfNull(data);
		if (_legacyEntriesHashes.ContainsKey(legacyFileEntry.NameHash))
		{
			ApplyModifiedAsset(legacyFileEntry, PrepareAssetForSingleOperation(data, codec));
		}
	}

	/// <summary>
	/// Every entry is validated before anything is compressed, so one unregistered entry leaves all
	/// of them unchanged.
	/// </summary>
	public void ModifyAssets(IEnumerable<LegacyFileEntry> legacyFileEntries, byte[] data, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(legacyFileEntries);
		ArgumentNullException.ThrowIfNull(data);
		LegacyFileEntry[] entries = legacyFileEntries.ToArray();
		if (entries.Length == 0)
		{
			return;
		}
		foreach (LegacyFileEntry legacyFileEntry in entries)
		{
			ArgumentNullException.ThrowIfNull(legacyFileEntry, "entry");
			if (!_legacyEntriesHashes.ContainsKey(legacyFileEntry.NameHash))
			{
				throw new ArgumentException("Legacy asset entry is not registered: " + legacyFileEntry.Name, "legacyFileEntries");
			}
		}
		// Compresses once and gives each entry its own clone. ApplyModifiedAsset writes
		// LegacyFileEntry and SuperBundleHash onto the object it receives, so sharing one instance
		// would leave them all pointing at the last entry.
		ChunkAssetModification chunkAssetModification = PrepareAssetForSingleOperation(data, codec);
		foreach (LegacyFileEntry legacyFileEntry in entries)
		{
			ApplyModifiedAsset(legacyFileEntry, ClonePreparedAsset(chunkAssetModification));
		}
	}

	/// <summary>
	/// Public preparation for callers who pass the result to the prepared overloads later. It uses
	/// the sequential compressor, while the private variants use CompressParallel.
	/// </summary>
	public ChunkAssetModification PrepareAsset(MemoryStream data, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(data);
		// With no codec given, the game's LegacyCodecMethod is used.
		CodecMethod codecMethod = codec ?? AssetManager.GameInfo.LegacyCodecMethod;
		// A stream longer than uint.MaxValue throws OverflowException here instead of wrapping to
		// a smaller size.
		uint originalSize = checked((uint)data.Length);
		byte[] compressedData = Sdk.Compression.Compression.Compress(data, AssetManager.GameInfo, codecMethod, AssetManager.CompressionLevel);
		return CreatePreparedAsset(originalSize, compressedData, codecMethod);
	}

	public ChunkAssetModification PrepareAsset(byte[] data, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(data);
		CodecMethod codecMethod = codec ?? AssetManager.GameInfo.LegacyCodecMethod;
		byte[] compressedData = Sdk.Compression.Compression.Compress(data, AssetManager.GameInfo, codecMethod, AssetManager.CompressionLevel);
		return CreatePreparedAsset((uint)data.Length, compressedData, codecMethod);
	}

	private ChunkAssetModification PrepareAssetForSingleOperation(MemoryStream data, CodecMethod? codec = null)
	{
		CodecMethod codecMethod = codec ?? AssetManager.GameInfo.LegacyCodecMethod;
		uint originalSize = checked((uint)data.Length);
		byte[] compressedData = Sdk.Compression.Compression.CompressParallel(data, AssetManager.GameInfo, codecMethod, AssetManager.CompressionLevel);
		return CreatePreparedAsset(originalSize, compressedData, codecMethod);
	}

	private ChunkAssetModification PrepareAssetForSingleOperation(byte[] data, CodecMethod? codec = null)
	{
		CodecMethod codecMethod = codec ?? AssetManager.GameInfo.LegacyCodecMethod;
		byte[] compressedData = Sdk.Compression.Compression.CompressParallel(data, AssetManager.GameInfo, codecMethod, AssetManager.CompressionLevel);
		return CreatePreparedAsset((uint)data.Length, compressedData, codecMethod);
	}

	/// <summary>
	/// The SHA-1 is taken over the compressed bytes, while LogicalSize keeps the uncompressed
	/// length. A None codec records CompressionLevel.None regardless of the manager's level.
	/// </summary>
	private ChunkAssetModification CreatePreparedAsset(uint uncompressedSize, byte[] compressedData, CodecMethod codec)
	{
		return new ChunkAssetModification
		{
			Data = compressedData,
			Sha1 = Sha1Hash.Create(compressedData),
			LogicalOffset = 0u,
			LogicalSize = uncompressedSize,
			CompressionLevel = ((codec == CodecMethod.None) ? CompressionLevel.None : AssetManager.CompressionLevel)
		};
	}

	/// <summary>
	/// Copies the listed fields and shares the Data array rather than copying it. LegacyFileEntry
	/// is left unset, because ApplyModifiedAsset assigns it per entry.
	/// </summary>
	private static ChunkAssetModification ClonePreparedAsset(ChunkAssetModification source)
	{
		return new ChunkAssetModification
		{
			Data = source.Data,
			Sha1 = source.Sha1,
			OriginalSize = source.OriginalSize,
			CompressionLevel = source.CompressionLevel,
			GamePatchVersionAtImport = source.GamePatchVersionAtImport,
			AssetSha1AtImport = source.AssetSha1AtImport,
			IsBundleAssignmentOnly = source.IsBundleAssignmentOnly,
			LogicalOffset = source.LogicalOffset,
			LogicalSize = source.LogicalSize,
			SuperBundleHash = source.SuperBundleHash,
			H32 = source.H32
		};
	}

	public void ModifyAsset(LegacyFileEntry legacyFileEntry, ChunkAssetModification preparedEntry)
	{
		ArgumentNullException.ThrowIfNull(legacyFileEntry);
		ArgumentNullException.ThrowIfNull(preparedEntry);
		ArgumentNullException.ThrowIfNull(preparedEntry.Data, "preparedEntry.Data");
		if (_legacyEntriesHashes.ContainsKey(legacyFileEntry.NameHash))
		{
			ApplyModifiedAsset(legacyFileEntry, preparedEntry);
		}
	}

	/// <summary>
	/// Reuses an existing modification chunk when there is one, so the chunk ID stays the same
	/// across repeated edits. Otherwise it creates and registers a new chunk.
	/// </summary>
	private void ApplyModifiedAsset(LegacyFileEntry legacyFileEntry, ChunkAssetModification preparedEntry)
	{
		preparedEntry.SuperBundleHash = ChunkFileCollectorSuperBundleHash;
		preparedEntry.LegacyFileEntry = legacyFileEntry;
		if (legacyFileEntry.IsModified && legacyFileEntry.Modification?.ChunkEntry != null)
		{
			ChunkAssetEntry chunkEntry = legacyFileEntry.Modification.ChunkEntry;
			AssetManager.ModifyChunk(chunkEntry, preparedEntry);
			// Both sizes are refreshed from the new data; the compressed-size cast throws on
			// overflow.
			legacyFileEntry.Modification.OriginalSize = preparedEntry.LogicalSize;
			legacyFileEntry.Modification.Size = checked((uint)preparedEntry.Data.Length);
		}
		else
		{
			preparedEntry.GamePatchVersionAtImport = AssetManager.FileSystem.Head;
			ChunkAssetEntry chunkAssetEntry = new ChunkAssetEntry
			{
				Id = GenerateDeterministicGuid(AssetManager, legacyFileEntry),
				IsDirty = true,
				Modification = preparedEntry
			};
			AssetManager.AddChunk(chunkAssetEntry);
			legacyFileEntry.Modification = new LegacyFileModification
			{
				ChunkEntry = chunkAssetEntry,
				OriginalSize = preparedEntry.LogicalSize,
				Size = checked((uint)preparedEntry.Data.Length)
			};
			legacyFileEntry.AddLinkedAsset(chunkAssetEntry);
			legacyFileEntry.ChunkFileCollectorEntry.AddLinkedAsset(legacyFileEntry);
		}
		legacyFileEntry.IsDirty = true;
		// Linked assets are not notified; only the entry itself and the AssetManager hear about
		// the change.
		legacyFileEntry.OnModified(notifyLinkedAssets: false);
		AssetManager.OnAssetModified(legacyFileEntry);
	}

	public bool TryGetAsset(ulong nameHash, out LegacyFileEntry legacyFileEntry)
	{
		return _legacyEntriesHashes.TryGetValue(nameHash, out legacyFileEntry);
	}

	/// <summary>
	/// Requires chunkEntry.Modification to be non-null. Unlike ApplyModifiedAsset, it sets no dirty
	/// flag and sends no AssetManager notification.
	/// </summary>
	public void ModifyAssetInternal(LegacyFileEntry legacyFileEntry, ChunkAssetEntry chunkEntry, uint originalSize, uint compressedSize)
	{
		legacyFileEntry.Modification = new LegacyFileModification
		{
			ChunkEntry = chunkEntry,
			OriginalSize = originalSize,
			Size = compressedSize
		};
		chunkEntry.Modification.LegacyFileEntry = legacyFileEntry;
		chunkEntry.Modification.SuperBundleHash = ChunkFileCollectorSuperBundleHash;
		legacyFileEntry.AddLinkedAsset(chunkEntry);
		legacyFileEntry.ChunkFileCollectorEntry.AddLinkedAsset(legacyFileEntry);
		legacyFileEntry.OnModified(notifyLinkedAssets: false);
	}

	/// <summary>
	/// Removes the entry from the name-hash index, and throws when that hash isn't registered.
	/// </summary>
	public void RemoveAsset(LegacyFileEntry fileEntry)
	{
		ArgumentNullException.ThrowIfNull(fileEntry);
		if (!_legacyEntriesHashes.Remove(fileEntry.NameHash))
		{
			throw new ArgumentException($"An asset with this hash ({fileEntry.NameHash}) does not exist.", "fileEntry");
		}
	}

	/// <summary>
	/// The indexer assignment replaces any entry that already has the same name hash.
	/// </summary>
	public void InternalAddLegacyFileEntry(LegacyFileEntry legacyFileEntry)
	{
		_legacyEntriesHashes[legacyFileEntry.NameHash] = legacyFileEntry;
	}

	/// <summary>
	/// The copy holds the source's current data, modified if there is a modification. That data is
	/// compressed again with LegacyCodecMethod into a new chunk under the default collector.
	/// </summary>
	public void DuplicateAsset(string name, LegacyFileEntry originalAsset)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(originalAsset);
		if (DoesEntryExist(name, out ulong nameHash))
		{
			throw new ArgumentException("An asset with this name already exists.", "name");
		}
		using MemoryStream stream = GetAsset(originalAsset);
		LegacyFileEntry legacyFileEntry = new LegacyFileEntry
		{
			Name = name,
			IsAdded = true,
			NameHash = nameHash,
			HasResolvedName = true
		};
		long length = stream.Length;
		legacyFileEntry.ChunkFileCollectorEntry = _chunkFileCollectorEbxAssetEntry;
		// AddChunk compresses the stream and receives the deterministic ID and the globals
		// superbundle hash.
		ChunkAssetEntry chunkAssetEntry = AssetManager.AddChunk(stream, GenerateDeterministicGuid(AssetManager, legacyFileEntry), null, AssetManager.GameInfo.LegacyCodecMethod, null, ChunkFileCollectorSuperBundleHash);
		chunkAssetEntry.Modification.LegacyFileEntry = legacyFileEntry;
		legacyFileEntry.Modification = new LegacyFileModification
		{
			ChunkEntry = chunkAssetEntry,
			OriginalSize = (uint)length,
			Size = (uint)chunkAssetEntry.Modification.Data.Length
		};
		legacyFileEntry.ChunkFileCollectorEntry.AddLinkedAsset(legacyFileEntry);
		legacyFileEntry.AddLinkedAsset(chunkAssetEntry);
		legacyFileEntry.IsDirty = true;
		// Indexing is the last step, so a failure earlier leaves the name free.
		_legacyEntriesHashes[nameHash] = legacyFileEntry;
	}

	/// <summary>
	/// Selects the modification's chunk unless original data is requested or the entry has no
	/// modification. Returns null when the chosen chunk is missing.
	/// </summary>
	private MemoryStream GetChunkStream(LegacyFileEntry lfe, bool originalData = false, bool decompress = true)
	{
		ArgumentNullException.ThrowIfNull(lfe);
		ChunkAssetEntry chunkAssetEntry = ((!originalData && lfe.Modification != null) ? lfe.Modification.ChunkEntry : lfe.ChunkEntry);
		if (chunkAssetEntry != null)
		{
			return AssetManager.GetChunkStream(chunkAssetEntry, originalData, decompress);
		}
		return null;
	}

	/// <summary>
	/// Builds 16 bytes: the name hash, then the name hash XOR a counter, with byte 15 forced to 1.
	/// The counter is raised until the resulting ID is not a registered chunk. The same hash and
	/// the same chunk set always give the same result.
	/// </summary>
	public static Guid GenerateDeterministicGuid(AssetManager assetManager, LegacyFileEntry lfe)
	{
		ArgumentNullException.ThrowIfNull(assetManager);
		ArgumentNullException.ThrowIfNull(lfe);
		int counter = 1;
		Guid result = Guid.Empty;
		Span<byte> destination = stackalloc byte[16];
		ulong value = lfe.NameHash;
		do
		{
			BinaryPrimitives.WriteUInt64LittleEndian(destination, value);
			// Example: with NameHash 0x10, the first try writes 0x10 and then 0x11 (0x10 XOR 1),
			// both little-endian. If that ID is taken, the next try uses 0x12 (0x10 XOR 2).
			BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(8), value ^ (ulong)counter);
			// This overwrites the top byte of the second half, so it is fixed at 1 whatever the
			// XOR produced.
			destination[15] = 1;
			result = new Guid(destination);
			counter++;
		}
		while (assetManager.GetChunkEntry(result) != null);
		return result;
	}
}
