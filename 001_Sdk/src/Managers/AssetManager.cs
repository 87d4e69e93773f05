using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.IO;
using Sdk.Assets;
using Sdk.Assets.Cache;
using Sdk.Assets.Collections;
using Sdk.Bundles;
using Sdk.Collections;
using Sdk.Compression;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;
using Sdk.Legacy;
using Sdk.Reflection;
using Sdk.Resources;
using Serilog;

namespace Sdk.Managers;

using Compression = Sdk.Compression.Compression;

/// <summary>
/// Central index of EBX, resource and chunk entries and of bundles. Bundle IDs are positions in
/// _bundles. Every entry with an index at or above DefaultBundleCount was added by the project
/// rather than loaded from game data.
/// </summary>
public sealed class AssetManager
{
	/// <summary>
	/// Identifies what the initializer is currently doing.
	/// </summary>
	public enum InitializationStage
	{
		ReadingCache,
		LoadingAssets,     // loading assets into CAS runtime
		IndexingEbxAssets, // reading asset headers to build partition + dependency maps
		IndexingLegacyFiles,
		WritingCache,
	}

	// Store assets along with what bundles they're assigned to.
	// Enumerate assets to see if they should be included for a bundle.
	private Dictionary<Guid, ChunkAssetEntry> _chunks;
	private ObservableDictionary<string, EbxAssetEntry> _ebxEntries;
	private Dictionary<Guid, EbxAssetEntry> _ebxEntriesById;
	private ObservableDictionary<string, ResAssetEntry> _resources;
	private Dictionary<ulong, ResAssetEntry> _resRidList;
	private List<BundleEntry> _bundles;

	/// <summary>
	/// Both bundle lookups map to an index in _bundles, so any removal from _bundles must also
	/// update these maps. The only removals shown take from the end, which leaves every other index
	/// valid.
	/// </summary>
	private Dictionary<string, int> _bundleIndexByName;
	private Dictionary<ulong, int> _bundleIndexByNameHash;
	/// <summary>
	/// Keyed by XxHash32 of the lowercased BundleRefTable asset name. The hash covers the string's
	/// UTF-16 bytes, not UTF-8.
	/// </summary>
	private Dictionary<uint, EbxAssetEntry> _bundleRefTables;

	// Temp list of bundle assignments accumulated during parallel EBX loading, applied after parallel loop completes
	private Dictionary<AssetEntry, List<int>> _tempBundleAssignments;

	private ObservableEbxAssetValuesCollection _observableEbxEntries;

	private ObservableResAssetValuesCollection _observableResEntries;

	// Shared stream pool for resource allocation
	private readonly RecyclableMemoryStreamManager _recyclableMemoryStreamManager;

	// Track if anything was modified for serialized objects
	private bool _isDirty;

	public event EventHandler<AssetModifiedEventArgs> AssetModified;

	/// <summary>
	/// Ambient, call-tree scoped <see cref="CasHandlePool"/>. When set, the single-asset
	/// <see cref="GetAsset"/> path prefers it over opening / closing a CAS handle per call —
	/// which makes batch read sites (export, legacy list, bulk load) clusterable onto
	/// persistent handles instead of churning Windows' minifilter on every call. Set only by
	/// <see cref="BeginHandlePoolScope"/>: <see cref="AsyncLocal{T}"/> flows it into parallel
	/// worker tasks while keeping it isolated per call tree.
	/// </summary>
	private readonly AsyncLocal<CasHandlePool> _ambientHandlePool = new();

	/// <summary>
	/// Restores the ambient pool slot when a scope ends. Only the scope that created the pool
	/// clears the slot and disposes the pool. A nested scope that borrowed the outer pool does
	/// nothing, so the outer handles stay open until the outer scope ends.
	/// </summary>
	private sealed class HandlePoolScope(AssetManager owner, CasHandlePool pool, bool ownsPool) : IDisposable
	{
		private bool _disposed;

		public void Dispose()
		{
			// Dispose can safely be called twice; only the first call has any effect.
			if (_disposed)
			{
				return;
			}

			_disposed = true;

			if (ownsPool)
			{
				// Clear the ambient slot only if this scope still owns it (nested scopes may
				// reuse the outer pool instead of installing their own).
				if (ReferenceEquals(owner._ambientHandlePool.Value, pool))
				{
					owner._ambientHandlePool.Value = null;
				}

				pool.Dispose();
			}
		}
	}

	public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Fastest;

	/// <summary>
	/// This enumerates every modified EBX, including linked ones, each time it is read. Avoid
	/// reading it inside loops.
	/// </summary>
	public bool ContainsOutdatedModifications =>
		EnumerateEbx(modifiedOnly: true, includeLinked: true).Any(ebxAssetEntry => ebxAssetEntry.IsModificationOutdated);

	public IEnumerable<EbxAssetEntry> OutdatedModifiedEbxEntries =>
		EnumerateEbx(modifiedOnly: true, includeLinked: true).Where(static ebxAssetEntry => ebxAssetEntry.IsModificationOutdated);

	public IReadOnlyList<BundleEntry> Bundles => _bundles;

	/// <summary>
	/// Set once initialization finishes, to the number of bundles loaded from game data or the
	/// cache. Bundle asset counting and Reset both treat this as the boundary between game bundles
	/// and added bundles.
	/// </summary>
	public int DefaultBundleCount { get; set; }

	public IReadOnlyCollection<ChunkAssetEntry> Chunks => _chunks.Values;

	public IEnumerable<EbxAssetEntry> EbxEntries => _ebxEntries.Values;

	public ReadOnlyObservableEbxAssetCollection ObservableEbxEntries { get; private set; }

	public IEnumerable<ResAssetEntry> Resources => _resources.Values;

	public ReadOnlyObservableResAssetCollection ObservableResources { get; private set; }

	public IReadOnlyDictionary<uint, EbxAssetEntry> BundleRefTables => _bundleRefTables;

	public int EbxCount => _ebxEntries.Count;

	public int ChunkCount => _chunks.Count;

	public int BundleCount => _bundles.Count;

	public int ResCount => _resources.Count;

	public int BundleRefTableCount => _bundleRefTables.Count;

	public LegacyFileManager LegacyFileManager { get; }

	public DataVersion DataVersion => GameInfo.DataVersion;

	public Version FrostbiteVersion => GameInfo.FrostbiteVersion;

	public GameInfo GameInfo { get; }

	public FileSystem FileSystem { get; }

	public ResourceManager ResourceManager { get; }

	public AssetManager(GameInfo gameInfo, ResourceManager resourceManager, FileSystem fileSystem,
		RecyclableMemoryStreamManager recyclableMemoryStreamManager)
	{
		GameInfo = gameInfo;
		ResourceManager = resourceManager;
		FileSystem = fileSystem;
		_recyclableMemoryStreamManager = recyclableMemoryStreamManager;
		LegacyFileManager = new LegacyFileManager(this, recyclableMemoryStreamManager);
	}

	/// <summary>
	/// Pre-allocates dictionary capacities so loading avoids rehashing.
	/// </summary>
	public void AllocateCollections(int bundleCount, int ebxCount, int resCount, int chunkCount, int bundleRefTableCount, bool estimates = false)
	{
		_bundles = new List<BundleEntry>(bundleCount);

		_bundleIndexByName = new Dictionary<string, int>(bundleCount, StringComparer.OrdinalIgnoreCase);
		_bundleIndexByNameHash = new Dictionary<ulong, int>(bundleCount);

		// Notifications stay suppressed during loading so that hundreds of thousands of adds do
		// not each raise CollectionChanged. RaiseBulkLoadComplete sends a single notification at
		// the end.
		_ebxEntries = new ObservableDictionary<string, EbxAssetEntry>(ebxCount, StringComparer.OrdinalIgnoreCase)
		{ SuppressNotifications = true };
		if (!estimates)
		{
			_ebxEntriesById = new Dictionary<Guid, EbxAssetEntry>(ebxCount);
		}

		_resources = new ObservableDictionary<string, ResAssetEntry>(resCount, StringComparer.OrdinalIgnoreCase)
		{ SuppressNotifications = true };
		_resRidList = new Dictionary<ulong, ResAssetEntry>(resCount);
		_chunks = new Dictionary<Guid, ChunkAssetEntry>(chunkCount);

		// The observable wrappers are recreated whenever the dictionaries are replaced. Bindings
		// made to an earlier instance will not see the new entries.
		_observableEbxEntries = new ObservableEbxAssetValuesCollection(_ebxEntries);
		ObservableEbxEntries = new ReadOnlyObservableEbxAssetCollection(_observableEbxEntries);

		_observableResEntries = new ObservableResAssetValuesCollection(_resources);
		ObservableResources = new ReadOnlyObservableResAssetCollection(_observableResEntries);

		_bundleRefTables = new Dictionary<uint, EbxAssetEntry>(bundleRefTableCount);
	}

	/// <summary>
	/// Allocates empty collections for an empty project.
	/// </summary>
	public void InitializeEmpty(int ebxCount = 0, int resCount = 0, int chunkCount = 0)
	{
		AllocateCollections(0, ebxCount, resCount, chunkCount, 0);
		LegacyFileManager.AllocateCollections(0);
	}

	/// <summary>
	/// Raises CollectionChanged once after bulk loading is complete.
	/// </summary>
	public void CompleteBulkLoad()
	{
		_ebxEntries.RaiseBulkLoadComplete();
		_resources.RaiseBulkLoadComplete();
	}

	/// <summary>
	/// Fast path: if the cache reader succeeds, its data is used as it stands. Otherwise the whole
	/// index is rebuilt from game data. When prePatchCache is non-null, the rebuild also reports
	/// which EBX and legacy assets a patch added, changed or removed. The collections are notified
	/// and DefaultBundleCount is fixed on both paths.
	/// </summary>
	public async Task<InitializationResult> InitializeAsync(bool forceRecreateCache,
		Dictionary<ulong, string> legacyHashNameMapping,
		Action<InitializationStage> stageChanged = null,
		CancellationToken cancellationToken = default)
	{
		stageChanged?.Invoke(InitializationStage.ReadingCache);
		long cacheReadStart = Stopwatch.GetTimestamp();

		// Try to read from cache
		if (!await AssetManagerCacheReader.ReadAsync(this, forceRecreateCache, legacyHashNameMapping,
				    out EbxAssetEntry[] prePatchCache, out uint cacheHeadVersion,
				    out Dictionary<ulong, Sha1Hash> legacyHashesFromCache,
				    out Dictionary<string, Sha1Hash> legacyHashesFromCacheViaNames, cancellationToken)
			    .ConfigureAwait(false))
		{
			stageChanged?.Invoke(InitializationStage.LoadingAssets);
			Log.Information(forceRecreateCache ? "Recreating cache..." :
				prePatchCache == null ? "No valid cache found, building from game data..." :
				"Cache out of date, recreating...");

			HashSet<Guid> usedChunkGuids = [];
			List<string> modifiedLegacyAssets = [];
			List<string> addedLegacyAssets = [];
			List<string> removedLegacyAssets = [];

			// Pre-allocate estimated capacities
			if (prePatchCache == null)
			{
				// These are capacity hints only. Going over them just costs a rehash. When
				// prePatchCache is set, the cache reader has already allocated the collections.
				AllocateCollections(40000, 780000, 400000, 400000, 170, true);
				LegacyFileManager.AllocateCollections(100_000);
			}

			// AddOrUpdateEbxEntry, AddOrUpdateResEntry and AddOrUpdateChunkEntry write into this
			// dictionary during AssetLoader.LoadAsync. It must exist before loading starts, and it
			// is set back to null afterwards.
			_tempBundleAssignments = new Dictionary<AssetEntry, List<int>>(700000);

			long assetLoadStart = Stopwatch.GetTimestamp();
			// Load and read the asset data
			await AssetLoader.LoadAsync(this, FileSystem, cancellationToken).ConfigureAwait(false);
			Log.Information("Loaded assets in " + TextUtils.FormatDuration(Stopwatch.GetElapsedTime(assetLoadStart)));

			// Apply accumulated bundle assignments (deferred EBX bundle references parsed during parallel load)
			foreach ((AssetEntry assetEntry, List<int> bundleIds) in _tempBundleAssignments)
			{
				assetEntry.SetBundles([.. bundleIds]);
			}
			_tempBundleAssignments = null;

			// Indexing must run after loading. It reads every EBX entry's header from its
			// AssetLocation, and GetEbxEntry(Guid) only works once this step has built
			// _ebxEntriesById.
			stageChanged?.Invoke(InitializationStage.IndexingEbxAssets);
			long ebxIndexStart = Stopwatch.GetTimestamp();
			// Index EBX assets
			IndexEbxAssets(cancellationToken);
			Log.Information("Indexed EBX assets in " + TextUtils.FormatDuration(Stopwatch.GetElapsedTime(ebxIndexStart)));

			// Update bundles with the object references from TOC files
			foreach (BundleEntry bundleEntry in _bundles)
			{
				bundleEntry.Type = BundleType.SharedBundle;

				EbxAssetEntry superBundleEbx = GetEbxEntry(bundleEntry.Name);
				if (superBundleEbx != null)
				{
					bundleEntry.Type = BundleType.SubLevel;
					string superBundleType = superBundleEbx.Type;
					if (!string.IsNullOrEmpty(superBundleType) && TypeRegistry.IsTypeOrSubclassOf(superBundleType, "BlueprintBundle"))
					{
						bundleEntry.Type = BundleType.BlueprintBundle;
					}
				}
			}

			// allowSubTypes is false, so only assets whose type is exactly BundleRefTable are
			// registered. Two tables whose lowercased names hash the same would make Add throw.
			foreach (EbxAssetEntry bundleRefTable in EnumerateEbx(type: "BundleRefTable", allowSubTypes: false))
			{
				// Gotta use that magic lowercase to get the hash for right bundles
				uint nameHash = XxHash32.HashToUInt32(MemoryMarshal.AsBytes(bundleRefTable.Name.ToLowerInvariant().AsSpan()));
				_bundleRefTables.Add(nameHash, bundleRefTable);
			}

			// Index type definition files (enums and structs) on a background thread.
			// This overlaps the CPU-bound work with the IO-bound legacy file indexing that follows.
			Task indexTypeInfoTask = Task.Run(() => IndexTypeInfoAssets(cancellationToken), cancellationToken);

			stageChanged?.Invoke(InitializationStage.IndexingLegacyFiles);
			long legacyInitStart = Stopwatch.GetTimestamp();
			// Legacy assets
			LegacyFileManager.Initialize(GameInfo, legacyHashNameMapping, out usedChunkGuids);
			ReadOnlyObservableLegacyDictionaryValues legacyAssets = LegacyFileManager.Assets;

			Dictionary<string, Sha1Hash> legacyHashesViaNames = null;
			Dictionary<ulong, Sha1Hash> legacyHashesViaNameHashes = null;
			// The cached legacy hashes are keyed by name hash or by name depending on the manifest
			// format. Only the dictionary that matches GameInfo.UsesHashedChunkFileManifestFormat
			// is set. With no cache, an empty one is used, which reports nothing.
			if (GameInfo.UsesHashedChunkFileManifestFormat)
			{
				legacyHashesViaNameHashes = legacyHashesFromCache ?? [];
			}
			else
			{
				legacyHashesViaNames = legacyHashesFromCacheViaNames ?? new Dictionary<string, Sha1Hash>(StringComparer.OrdinalIgnoreCase);
			}

			// Compute hashes
			IGrouping<ChunkAssetEntry, LegacyFileEntry>[] legacyAssetsArray = [.. legacyAssets.Cast<LegacyFileEntry>()
				.GroupBy(lfe => lfe.ChunkEntry)
				.OrderBy(static g => g.Key.AssetLocation.InstallChunkPersistentIndex)
				.ThenBy(static g => g.Key.AssetLocation.CasFileNumber)
				.ThenBy(static g => g.Key.AssetLocation.Offset)];

			using (CasHandlePool casPool = new CasHandlePool(FileSystem))
			{
				ParallelOptions options = new ParallelOptions { CancellationToken = cancellationToken };
				Parallel.ForEach(legacyAssetsArray, options, chunkGroup =>
				{
					// The ForEach also receives the token, but this check lets a group stop before
					// it starts its large decompression.
					options.CancellationToken.ThrowIfCancellationRequested();

					try
					{
						ChunkAssetEntry chunkEntry = chunkGroup.Key;
						AssetLocation location = chunkEntry.AssetLocation;
						SafeFileHandle handle = casPool.GetHandle(location);
						using MemoryStream chunkStream = ResourceManager.GetResourceData(handle, location.Offset, chunkEntry.Size,
							true, (int)(chunkEntry.LogicalSize + chunkEntry.LogicalOffset), 0);

						foreach (LegacyFileEntry legacyFileEntry in chunkGroup)
						{
							try
							{
								// Read asset data from chunk stream and hash it
								byte[] buffer = ArrayPool<byte>.Shared.Rent((int)legacyFileEntry.Size);
								try
								{
									chunkStream.Position = legacyFileEntry.Offset;
									int read = chunkStream.Read(buffer, 0, (int)legacyFileEntry.Size);
									// After a short read Sha1 stays at its previous value. The
									// patch comparison below will then probably report the file as
									// modified.
									if (read != legacyFileEntry.Size)
									{
										Log.Warning("Failed to read expected amount of data for {FileName}: expected {Expected}, got {Actual}",
											         legacyFileEntry.Name, legacyFileEntry.Size, read);
									}
									else
									{
										legacyFileEntry.Sha1 = Sha1Hash.Create(buffer.AsSpan(0, (int)legacyFileEntry.Size));
									}
								}
								finally
								{
									ArrayPool<byte>.Shared.Return(buffer);
								}
							}
							catch (Exception e)
							{
								Log.Error(e, "Failed to generate hash for asset {AssetName} in chunk {ChunkId}", legacyFileEntry.Name, chunkEntry.Id);
							}
						}
					}
					catch (Exception e)
					{
						Log.Error(e, $"Failed to process chunk {chunkGroup.Key.Id}");
					}
				});
			}
			Log.Information("Initialized legacy file manager in " + TextUtils.FormatDuration(Stopwatch.GetElapsedTime(legacyInitStart)));

			// Detect patch changes via legacy asset hashes
			if (prePatchCache != null)
			{
				// A cache entry with no live file counts as removed, and a live file with no cache
				// entry counts as added. When the name hash is missing from legacyHashNameMapping,
				// the removed file is reported by its name hash in invariant decimal form.
				if (GameInfo.UsesHashedChunkFileManifestFormat && legacyHashesViaNameHashes != null)
				{
					foreach (KeyValuePair<ulong, Sha1Hash> kvp in legacyHashesViaNameHashes)
					{
						LegacyFileEntry legacyEntry = LegacyFileManager.GetAssetEntry(kvp.Key);
						if (legacyEntry != null)
						{
							if (kvp.Value != legacyEntry.Sha1)
							{
								modifiedLegacyAssets.Add(legacyEntry.Name);
							}
						}
						else
						{
							removedLegacyAssets.Add(legacyHashNameMapping.TryGetValue(kvp.Key, out string name) ? name : kvp.Key.ToString(CultureInfo.InvariantCulture));
						}
					}

					foreach (LegacyFileEntry legacyEntry in legacyAssets)
					{
						if (!legacyHashesViaNameHashes.ContainsKey(legacyEntry.NameHash))
						{
							addedLegacyAssets.Add(legacyEntry.Name);
						}
					}
				}
				else if (!GameInfo.UsesHashedChunkFileManifestFormat && legacyHashesViaNames != null)
				{
					foreach (KeyValuePair<string, Sha1Hash> kvp in legacyHashesViaNames)
					{
						LegacyFileEntry legacyEntry = LegacyFileManager.GetAssetEntry(kvp.Key);
						if (legacyEntry != null)
						{
							if (kvp.Value != legacyEntry.Sha1)
							{
								modifiedLegacyAssets.Add(legacyEntry.Name);
							}
						}
						else
						{
							removedLegacyAssets.Add(kvp.Key);
						}
					}

					foreach (LegacyFileEntry legacyEntry in legacyAssets)
					{
						if (!legacyHashesViaNames.ContainsKey(legacyEntry.Name))
						{
							addedLegacyAssets.Add(legacyEntry.Name);
						}
					}
				}
			}

			// Detect patch changes via EBX asset SHA1 comparison (cache path only; fresh reads have no prior snapshot)
			HashSet<string> processedPreviousAssets = new HashSet<string>(prePatchCache?.Length ?? 0, StringComparer.OrdinalIgnoreCase);
			List<string> modifiedEbxAssets = [];
			List<string> addedEbxAssets = [];
			List<string> removedEbxAssets =  [];

			if (prePatchCache != null)
			{
				// A cached asset with no live entry is counted as removed. A live asset with a
				// different Sha1 is counted as modified. Any live asset not matched here is
				// counted as added in the next loop.
				foreach (EbxAssetEntry entry in prePatchCache)
				{
					EbxAssetEntry liveEntry = GetEbxEntry(entry.Name);
					if (liveEntry != null)
					{
						processedPreviousAssets.Add(entry.Name);
						if (liveEntry.Sha1 != entry.Sha1)
						{
							modifiedEbxAssets.Add(liveEntry.Name);
						}
					}
					else
					{
						removedEbxAssets.Add(entry.Name);
					}
				}

				foreach (EbxAssetEntry entry in _ebxEntries.Values)
				{
					if (!processedPreviousAssets.Contains(entry.Name))
					{
						addedEbxAssets.Add(entry.Name);
					}
				}
			}

			if (prePatchCache != null)
			{
				Log.Information($"Updated cache due to new patch. EBX: {addedEbxAssets.Count} added, {modifiedEbxAssets.Count} modified, {removedEbxAssets.Count} removed. Legacy: {addedLegacyAssets.Count} added, {modifiedLegacyAssets.Count} modified, {removedLegacyAssets.Count} removed.");
			}

			await indexTypeInfoTask.ConfigureAwait(false);

			// Write cache
			stageChanged?.Invoke(InitializationStage.WritingCache);
			// The cache file sits next to the application binaries, not in a user data folder.
			// FileMode.Create truncates any old cache before writing.
			string cacheFilename = Path.Combine(AppContext.BaseDirectory, GameInfo.CacheName);
			long cacheWriteStart = Stopwatch.GetTimestamp();
			try
			{
				using FileStream cacheOutputStream = new FileStream(cacheFilename, FileMode.Create);
				await new AssetManagerCacheWriter(this, usedChunkGuids).WriteAsync(cacheOutputStream, cancellationToken).ConfigureAwait(false);
				Log.Information("Wrote cache in " + TextUtils.FormatDuration(Stopwatch.GetElapsedTime(cacheWriteStart)));
			}
			catch (Exception e)
			{
				Log.Error(e, "Failed to write the cache. Deleting the cache file.");
				try
				{
					File.Delete(cacheFilename);
				}
				catch (Exception ex)
				{
					Log.Error(ex, "Failed to delete the cache file.");
				}
				throw;
			}

			InitializationResult initializationResult = prePatchCache != null
				? new InitializationResult(cacheHeadVersion, FileSystem.Head, addedEbxAssets, modifiedEbxAssets, removedEbxAssets, addedLegacyAssets, modifiedLegacyAssets, removedLegacyAssets)
				: new InitializationResult(FileSystem.Head);
			// This must come after loading and before any AddBundle call. Bundles added before
			// this point would otherwise be treated as game bundles.
			DefaultBundleCount = _bundles.Count;
			_ebxEntries.RaiseBulkLoadComplete();
			_resources.RaiseBulkLoadComplete();
			return initializationResult;
		}

		Log.Information("Loaded cache in " + TextUtils.FormatDuration(Stopwatch.GetElapsedTime(cacheReadStart)));

		InitializationResult result = new InitializationResult(FileSystem.Head);
		DefaultBundleCount = _bundles.Count;
		_ebxEntries.RaiseBulkLoadComplete();
		_resources.RaiseBulkLoadComplete();

		return result;
	}

	public void ClearDirtyFlag()
	{
		_isDirty = false;
	}

	/// <summary>
	/// Checks the flag set by structural changes (assets removed from the manager) and then each
	/// entry's own flag. It stops at the first dirty entry it finds. In the worst case it scans
	/// every collection.
	/// </summary>
	public bool IsDirty()
	{
		if (_isDirty)
		{
			return true;
		}

		if (_ebxEntries.Any(static kvp => kvp.Value.IsDirty))
		{
			return true;
		}

		if (_resources.Any(static kvp => kvp.Value.IsDirty))
		{
			return true;
		}

		if (_chunks.Any(static kvp => kvp.Value.IsDirty))
		{
			return true;
		}

		// Check legacy entries
		return LegacyFileManager.EnumerateAssets(modifiedOnly: false).Any(static entry => entry.IsDirty);
	}

	/// <summary>
	/// Before IndexEbxAssets has run on the fresh-build path, _ebxEntriesById may still be null.
	/// </summary>
	public EbxAssetEntry GetEbxEntry(Guid ebxGuid)
	{
		if (!_ebxEntriesById.TryGetValue(ebxGuid, out EbxAssetEntry value))
		{
			return null;
		}

		return value;
	}

	public EbxAssetEntry GetEbxEntry(string name)
	{
		ArgumentNullException.ThrowIfNull(name);

		if (!_ebxEntries.TryGetValue(name, out EbxAssetEntry value))
		{
			return null;
		}

		return value;
	}

	public ResAssetEntry GetResEntry(ulong resRid)
	{
		if (!_resRidList.TryGetValue(resRid, out ResAssetEntry value))
		{
			return null;
		}

		return value;
	}

	public ResAssetEntry GetResEntry(string name)
	{
		ArgumentNullException.ThrowIfNull(name);

		if (!_resources.TryGetValue(name, out ResAssetEntry value))
		{
			return null;
		}

		return value;
	}

	public ChunkAssetEntry GetChunkEntry(Guid id)
	{
		if (!_chunks.TryGetValue(id, out ChunkAssetEntry value))
		{
			return null;
		}

		return value;
	}

	/// <summary>
	/// Returns the EBX partition for modification in the project.
	/// Uses cached modification data if available.
	/// </summary>
	public EbxPartition GetEbxPartitionToModify(EbxAssetEntry entry, bool originalData = false)
	{
		ArgumentNullException.ThrowIfNull(entry);

		MemoryStream stream = null;

		if (entry.Modification != null
			&& (!originalData || entry.IsAdded)
			&& entry.Modification.Partition != null)
		{
			// Write the cached partition onto a fresh stream.
			MemoryStream modifiedStream = new MemoryStream();
			BaseEbxPartitionWriter.CreateWriter(modifiedStream, FileSystem, GameInfo.FrostbiteVersion).WritePartition(entry.Modification.Partition);
			modifiedStream.Position = 0;
			stream = modifiedStream;
		}
		else if (entry.Modification != null && (!originalData || entry.IsAdded))
		{
			using MemoryStream compressedStream = new MemoryStream(entry.Modification.Data);
			// OriginalSize is only a capacity hint here. Decompress grows the stream if it needs
			// more room.
			MemoryStream modifiedStream = new MemoryStream((int)entry.Modification.OriginalSize);
			Decompression.Decompress(compressedStream, modifiedStream);
			modifiedStream.Position = 0;
			stream = modifiedStream;
		}

		stream ??= GetAsset(entry, originalData: originalData);
		if (stream == null)
		{
			return null;
		}

		_ = entry.AssetLocation.InPatch;

		using BaseEbxPartitionReader reader = BaseEbxPartitionReader.CreateReader(stream, FileSystem, GameInfo.FrostbiteVersion);
		return reader.ReadPartition<EbxPartition>();
	}

	/// <summary>
	/// Unlike GetEbxPartitionToModify, this returns the cached partition object itself when there
	/// is one, so every caller shares the same instance. Callers must not change it unless they
	/// then call ModifyEbx.
	/// </summary>
	public EbxPartition GetEbxPartition(EbxAssetEntry entry, bool originalData = false)
	{
		ArgumentNullException.ThrowIfNull(entry);

		MemoryStream stream = null;

		if (entry.Modification != null && (!originalData || entry.IsAdded))
		{
			// A cached partition takes priority over Data. After ModifyEbx with a partition, Data
			// is null until SerializeModifiedEbx runs.
			if (entry.Modification.Partition != null)
			{
				return entry.Modification.Partition; // Cached partition object
			}

			if (entry.Modification.Data != null)
			{
				using MemoryStream compressedStream = new MemoryStream(entry.Modification.Data);
				MemoryStream modifiedStream = new MemoryStream((int)entry.Modification.OriginalSize);
				Decompression.Decompress(compressedStream, modifiedStream);
				modifiedStream.Position = 0;
				stream = modifiedStream;
			}
		}

		stream ??= GetAsset(entry, originalData: originalData);
		if (stream == null)
		{
			return null;
		}

		_ = entry.AssetLocation.InPatch;

		using BaseEbxPartitionReader reader = BaseEbxPartitionReader.CreateReader(stream, FileSystem, GameInfo.FrostbiteVersion);
		EbxPartition partition = reader.ReadPartition<EbxPartition>();

		// Cache the parsed partition on the modification so the app and plugin can share one
		// parsed object across multiple Get calls. Only cache when not reading originalData —
		// originalData=true reads a different partition (the unmodified base) and shouldn't
		// interfere with the cached modified one.
		if (entry.Modification != null && !originalData)
		{
			entry.Modification.Partition = partition;
		}

		return partition;
	}

	/// <summary>
	/// For added assets, originalData is ignored because there is no game copy to return. An entry
	/// that is only indirectly modified is read from the game files.
	/// </summary>
	public MemoryStream GetEbxStream(EbxAssetEntry entry, bool originalData = false)
	{
		MemoryStream stream;
		if ((entry.IsDirectlyModified && !originalData) || entry.IsAdded)
		{
			// Prefer the compressed bytes over the cached partition.
			if (entry.Modification.Data != null)
			{
				using MemoryStream compressedStream = new MemoryStream(entry.Modification.Data);
				stream = new MemoryStream((int)entry.Modification.OriginalSize);
				Decompression.Decompress(compressedStream, stream);
				stream.Position = 0;
			}
			else
			{
				// Fallback for partition-only modifications (shouldn't happen - use 'SerializeModifiedEbx' instead)
				MemoryStream modifiedStream = new MemoryStream();
				BaseEbxPartitionWriter.CreateWriter(modifiedStream, FileSystem, GameInfo.FrostbiteVersion).WritePartition(entry.Modification.Partition);
				modifiedStream.Position = 0;
				return modifiedStream;
			}
		}
		else
		{
			stream = GetAsset(entry, originalData: originalData);
		}

		return stream;
	}

	public void SerializeModifiedEbx(EbxAssetEntry entry)
	{
		SerializeModifiedEbx(entry, parallelCompression: true);
	}

	/// <summary>
	/// Serialize a single EBX entry's modification to compressed bytes if it has a Partition
	/// waiting to be written. When parallelCompression is true, the internal compress step
	/// spawns its own Task.Run worker — used for the "save one entry from the UI thread" path
	/// where there's no outer Parallel.ForEach to flood its own thread pool.
	/// </summary>
	private void SerializeModifiedEbx(EbxAssetEntry entry, bool parallelCompression)
	{
		// Does nothing when there is nothing to serialize or when Data is already current.
		// ModifyEbx clears Data whenever a new partition is set, which is what marks the partition
		// as waiting to be written.
		EbxAssetModification modified = entry.Modification;
		if (modified == null || modified.Partition == null || modified.Data != null)
		{
			return;
		}

		SerializePartitionInto(modified, modified.Partition, parallelCompression);
	}

	/// <summary>
	/// Serializes the partition into the modification's Data/OriginalSize/Sha1 and explicitly
	/// stamps CompressionLevel = CompressionLevel (the asset manager's current setting). Does not
	/// clear Partition.
	/// </summary>
	/// <param name="parallelCompression">
	/// When true, the compress step is offloaded to <see cref="Task.Run"/> via
	/// <see cref="Compression.CompressParallel(Stream, GameInfo, CodecMethod, CompressionLevel, Texture, uint)"/>
	/// and OodleNative parallelizes across internal chunks. Set to false in batch contexts that
	/// already run on N worker threads — otherwise the inner Oodle parallelism compounds with
	/// the outer parallelism and oversubscribes the CPU.
	/// </param>
	private void SerializePartitionInto(EbxAssetModification modified, EbxPartition partition, bool parallelCompression)
	{
		using MemoryStream tempStream = new MemoryStream();
		using BaseEbxPartitionWriter writer = BaseEbxPartitionWriter.CreateWriter(tempStream, FileSystem, GameInfo.FrostbiteVersion);
		writer.WritePartition(partition);

		tempStream.Position = 0;

		modified.Data = parallelCompression
			? Compression.CompressParallel(tempStream, GameInfo, GameInfo.EbxCodecMethod, CompressionLevel)
			: Compression.Compress(tempStream, GameInfo, GameInfo.EbxCodecMethod, CompressionLevel);
		// OriginalSize is the uncompressed length, and Sha1 covers the compressed bytes. Every
		// modify path in this class follows that rule.
		modified.OriginalSize = (uint)tempStream.Length;
		modified.Sha1 = Sha1Hash.Create(modified.Data);
		modified.CompressionLevel = CompressionLevel;
	}

	/// <summary>
	/// Serializes all dirty EBX partitions in parallel.
	/// Call before export to materialize cached partitions into serialized bytes in parallel.
	/// </summary>
	public void SerializeModifiedEbxParallel(IReadOnlyList<EbxAssetEntry> entries)
	{
		ArgumentNullException.ThrowIfNull(entries);

		// The filter runs once, before the parallel loop. Each entry appears only once in the
		// array, so no entry is serialized twice at the same time.
		EbxAssetEntry[] dirty = entries
			.Where(static e => e.IsDirectlyModified && e.Modification is { Data: null, Partition: not null })
			.ToArray();

		// parallelCompression: false — this whole loop is itself parallelised across cores,
		// so letting each entry spawn its own Oodle compress task would stack two layers of
		// thread creation on top of each other.
		Parallel.ForEach(dirty, entry => SerializeModifiedEbx(entry, parallelCompression: false));
	}

	public MemoryStream GetResStream(ResAssetEntry entry, bool originalData = false)
	{
		ArgumentNullException.ThrowIfNull(entry);

		return GetAsset(entry, originalData: originalData);
	}

	public MemoryStream GetChunkStream(ChunkAssetEntry entry, bool originalData = false, bool decompress = true)
	{
		ArgumentNullException.ThrowIfNull(entry);

		return GetAsset(entry, decompress, originalData);
	}

	/// <summary>
	/// Streams a chunk's decompressed bytes into the provided output stream. Works for both
	/// uncompressed chunks (bytes are copied verbatim) and compressed ones (run through
	/// <see cref="Decompression.Decompress(Stream, Stream)"/>), mirroring the decompress branch of
	/// <see cref="GetAsset(AssetEntry, bool, bool)"/> without buffering the result through a
	/// MemoryStream. Used by the texture export path where the consumer is already a
	/// FileStream and an extra in-memory copy is pure overhead.
	/// </summary>
	public void CopyChunkTo(ChunkAssetEntry entry, Stream output, bool originalData = false)
	{
		ArgumentNullException.ThrowIfNull(entry);
		ArgumentNullException.ThrowIfNull(output);

		// Use the modified chunk data when available.
		if (!originalData || entry.IsAdded)
		{
			byte[] modifiedBytes = entry.Modification?.Data;
			if (modifiedBytes != null)
			{
				using MemoryStream modifiedStream = new MemoryStream(modifiedBytes, writable: false);
				Decompression.Decompress(modifiedStream, output);
				return;
			}
		}

		// Otherwise stream the chunk bytes directly from the (pooled) CAS handle —
		// no intermediate MemoryStream.
		CasHandlePool handlePool = _ambientHandlePool.Value;
		if (handlePool != null)
		{
			ResourceManager.DecompressResourceData(handlePool.GetHandle(entry.AssetLocation), entry.AssetLocation.Offset, entry.Size, output);
			return;
		}

		string filePath = FileSystem.GetCasFilePath(
			entry.AssetLocation.InstallChunkPersistentIndex,
			entry.AssetLocation.CasFileNumber,
			entry.AssetLocation.InPatch);

		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException($"CAS file path {filePath} does not exist for {entry.Name}");
		}

		ResourceManager.DecompressResourceData(filePath, entry.AssetLocation.Offset, entry.Size, output);
	}

	public Stream GetAssetStream(AssetEntry entry, bool originalData = false)
	{
		return entry switch
		{
			EbxAssetEntry ebxEntry => GetEbxStream(ebxEntry, originalData: originalData),
			ResAssetEntry resEntry => GetResStream(resEntry, originalData: originalData),
			ChunkAssetEntry chunkEntry => GetChunkStream(chunkEntry, originalData: originalData),
			LegacyFileEntry legacyEntry => LegacyFileManager.GetAsset(legacyEntry, originalData),
			_ => throw new NotSupportedException("Unhandled asset entry type"),
		};
	}

	public BundleEntry GetBundleEntry(int bundleId)
	{
		if (bundleId >= 0 && bundleId < _bundles.Count)
		{
			return _bundles[bundleId];
		}

		return null;
	}

	public string GetSuperBundleName(byte id)
	{
		return FileSystem.GetSuperBundleName(id);
	}

	/// <summary>
	/// Gets the compressed asset stream for a given asset entry, or null if its modification holds no data.
	/// </summary>
	public Stream GetCompressedAssetStream(AssetEntry entry, bool originalData = false)
	{
		ArgumentNullException.ThrowIfNull(entry);

		// Returns null for modifications that have only a partition, because there are no
		// compressed bytes to return yet. Serialize them first.
		if (entry.Modification != null && entry.Modification.Data == null)
		{
			return null;
		}

		return GetAsset(entry, false, originalData);
	}

	/// <summary>
	/// Pushes a persistent CAS handle pool for one export/copy operation. In the scope, <see cref="GetAsset(AssetEntry, bool, bool)"/>
	/// reads clustered by CAS file through reused handles instead of opening/closing a file per call — faster on
	/// large texture sets and far gentler on antivirus (grouped reuse vs scattered open/close). Scopes may nest:
	/// an inner call reuses the outer pool rather than opening a second set of files. Always dispose
	/// (use `using`). Reads outside any scope keep the one-shot per-call path, so behavior is identical with
	/// no scope pushed.
	/// </summary>
	public IDisposable BeginHandlePoolScope()
	{
		CasHandlePool existing = _ambientHandlePool.Value;
		if (existing != null)
		{
			// Already scoped (e.g. copy-all then export): share the outer persistent handles.
			return new HandlePoolScope(this, existing, ownsPool: false);
		}

		CasHandlePool pool = new CasHandlePool(FileSystem);
		_ambientHandlePool.Value = pool;
		return new HandlePoolScope(this, pool, ownsPool: true);
	}

	/// <summary>
	/// decompress=false returns the stored compressed bytes unchanged. For unmodified assets it
	/// still reads from the CAS file, and the size arguments are ignored in that case.
	/// </summary>
	private MemoryStream GetAsset(AssetEntry entry, bool decompress = true, bool originalData = false)
	{
		// An asset counts as modified only when it has compressed bytes. A partition-only EBX
		// modification is read from the game data here.
		bool isModified = (!originalData || entry.IsAdded) && entry.Modification?.Data != null;

		int countBytesToCopy = 0;
		int copyBufferSize;

		switch (entry)
		{
			case ChunkAssetEntry chunk:
				// For chunks, the output buffer is LogicalOffset + LogicalSize. For example,
				// offset 0x10000 and size 0x2000 give a 0x12000-byte buffer. When both are zero,
				// countBytesToCopy falls back to the compressed size.
				copyBufferSize = (int)(isModified
					? (chunk.Modification?.LogicalSize + chunk.Modification?.LogicalOffset) ?? 0
					: chunk.LogicalSize + chunk.LogicalOffset);

				if (copyBufferSize == 0)
				{
					countBytesToCopy = isModified ? chunk.Modification?.Data?.Length ?? 0 : (int)chunk.Size;
				}

				break;
			default:
				// The ! operator is valid because isModified already requires a non-null
				// Modification.
				copyBufferSize = (int)(isModified ? entry.Modification!.OriginalSize : entry.OriginalSize);
				break;
		}

		if (isModified)
		{
			return decompress ? ResourceManager.GetResourceData(entry.Modification!.Data, copyBufferSize, countBytesToCopy) : new MemoryStream(entry.Modification!.Data);
		}

		// Use the ambient persistent handle pool when a scope is active (batch export /
		// legacy list / bulk load). Reads then cluster by CAS file through reused handles
		// instead of opening + closing a CAS file per call. With no scope pushed, fall
		// through to the one-shot path.
		CasHandlePool handlePool = _ambientHandlePool.Value;
		if (handlePool != null)
		{
			return ResourceManager.GetResourceData(
				handlePool.GetHandle(entry.AssetLocation),
				entry.AssetLocation.Offset, entry.Size, decompress, copyBufferSize, countBytesToCopy);
		}

		string filePath = FileSystem.GetCasFilePath(
			entry.AssetLocation.InstallChunkPersistentIndex,
			entry.AssetLocation.CasFileNumber,
			entry.AssetLocation.InPatch);

		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException($"CAS file path {filePath} does not exist for {entry.Name}");
		}

		return ResourceManager.GetResourceData(filePath, entry.AssetLocation.Offset, entry.Size, decompress, copyBufferSize, countBytesToCopy);
	}

	/// <summary>
	/// The modification holds a copy of the asset's current compressed bytes, so the unchanged data
	/// can be written again into the extra bundles. Its Sha1 matches the original.
	/// </summary>
	public void AddUnmodifiedAssetToBundle(EbxAssetEntry entry, IEnumerable<int> bundles)
	{
		// Add a modification object so we can add bundles and readd the modified object to rebuild modified bundles
		if (entry.Modification == null)
		{
			EbxAssetModification modified = new EbxAssetModification
			{
				OriginalSize = entry.OriginalSize,
				Sha1 = entry.Sha1,
				Data = GetCompressedAssetData(entry),
				GamePatchVersionAtImport = FileSystem.Head,
				AssetSha1AtImport = entry.Sha1,
				CompressionLevel = CompressionLevel.Best
			};

			entry.Modification = modified;
		}

		// The flag is set even on an existing modification. RevertAsset reads it to decide whether
		// to decrement bundle counts, and RemoveBundleOnlyAssignment reads it to decide whether to
		// drop the modification.
		entry.Modification.IsBundleAssignmentOnly = true;
		entry.IsDirty = true;
		entry.AddBundleAssignments(bundles);
	}

	public void AddUnmodifiedAssetToBundle(ResAssetEntry entry, IEnumerable<int> bundles)
	{
		// Add a modification object so we can add bundles and readd the modified object to rebuild modified bundles
		if (entry.Modification == null)
		{
			ResAssetModification modified = new ResAssetModification
			{
				OriginalSize = entry.OriginalSize,
				Sha1 = entry.Sha1,
				Data = GetCompressedAssetData(entry),
				GamePatchVersionAtImport = FileSystem.Head,
				AssetSha1AtImport = entry.Sha1,
				CompressionLevel = CompressionLevel.Best
			};

			entry.Modification = modified;
		}

		entry.Modification.IsBundleAssignmentOnly = true;
		entry.IsDirty = true;
		entry.AddBundleAssignments(bundles);
	}

	public void AddUnmodifiedAssetToBundle(ChunkAssetEntry entry, string resName, IEnumerable<int> bundles)
	{
		// Add a modification object so we can add bundles and readd the modified object to rebuild modified bundles
		if (entry.Modification == null)
		{
			ChunkAssetModification modified = new ChunkAssetModification
			{
				Sha1 = entry.Sha1,
				Data = GetCompressedAssetData(entry),
				GamePatchVersionAtImport = FileSystem.Head,
				AssetSha1AtImport = entry.Sha1,
				CompressionLevel = CompressionLevel.Best,
				LogicalOffset = entry.LogicalOffset,
				LogicalSize = entry.LogicalSize,
				H32 = FrostbiteVersion >= FrostbiteVersions.V2024_1_2 ? Djb2Hash.HashStringLower64(resName) : Djb2Hash.HashStringLower32(resName),
				IsBundleAssignmentOnly = true
			};

			entry.Modification = modified;
		}

		entry.IsDirty = true;
		entry.AddBundleAssignments(bundles);
	}

	public byte[] GetCompressedAssetData(AssetEntry entry)
	{
		if (entry.Modification?.Data != null)
		{
			return entry.Modification.Data;
		}

		// Reads the file directly with no ambient handle pool, whether or not a scope is active.
		return ResourceManager.GetCompressedResourceData(
			FileSystem.GetCasFilePath(
				entry.AssetLocation.InstallChunkPersistentIndex,
				entry.AssetLocation.CasFileNumber,
				entry.AssetLocation.InPatch),
			entry.AssetLocation.Offset, entry.Size);
	}

	public ChunkAssetEntry AddChunk(byte[] buffer, Guid? overrideGuid = null, Texture texture = null, CodecMethod? codec = null, IEnumerable<int> bundles = null, uint superBundle = 0)
	{
		ArgumentNullException.ThrowIfNull(buffer);

		CodecMethod codecMethod = codec ?? GameInfo.ChunkCodecMethod;
		byte[] compressedData = Compression.CompressParallel(buffer, GameInfo, codecMethod, CompressionLevel, texture);
		return AddCompressedChunk((uint)buffer.Length, compressedData, codecMethod, overrideGuid, texture, bundles, superBundle);
	}

	public ChunkAssetEntry AddChunk(MemoryStream buffer, Guid? overrideGuid = null, Texture texture = null, CodecMethod? codec = null, IEnumerable<int> bundles = null, uint superBundle = 0)
	{
		ArgumentNullException.ThrowIfNull(buffer);

		CodecMethod codecMethod = codec ?? GameInfo.ChunkCodecMethod;
		byte[] compressedData = Compression.CompressParallel(buffer, GameInfo, codecMethod, CompressionLevel, texture);
		return AddCompressedChunk((uint)buffer.Length, compressedData, codecMethod, overrideGuid, texture, bundles, superBundle);
	}

	private ChunkAssetEntry AddCompressedChunk(uint uncompressedSize, byte[] compressedData, CodecMethod codec, Guid? overrideGuid, Texture texture, IEnumerable<int> bundles, uint superBundle)
	{
		ChunkAssetEntry entry = new ChunkAssetEntry
		{
			IsAdded = true,
			IsDirty = true,
			Modification = new ChunkAssetModification
			{
				LogicalSize = uncompressedSize,
				LogicalOffset = 0,
				Data = compressedData,
				CompressionLevel = codec == CodecMethod.Oodle_Null ? CompressionLevel.None : CompressionLevel,
				GamePatchVersionAtImport = FileSystem.Head
			}
		};

		// Used for the TOC size field
		if (texture != null)
		{
			entry.Modification.LogicalOffset = texture.LogicalOffset;
			entry.Modification.LogicalSize = texture.LogicalSize;
		}

		// Mod data
		entry.Modification.Sha1 = Sha1Hash.Create(entry.Modification.Data);

		if (bundles != null)
		{
			// Only bundles added to the project are counted; see IncrementBundleAssetCount.
			foreach (int bundleId in bundles)
			{
				IncrementBundleAssetCount(bundleId);
			}

			entry.AddBundleAssignments(bundles);
		}

		entry.Modification.SuperBundleHash = superBundle;

		// An override GUID that is already used by a chunk makes _chunks.Add throw. By then the
		// bundle counts above have already been incremented.
		if (overrideGuid != null)
		{
			entry.Id = overrideGuid.Value;
		}
		else
		{
			// Generate random uuid and set variant bit to always be 1 (FB)
			byte[] guidArr = Guid.NewGuid().ToByteArray();
			// Byte 15 is the last byte of Guid.ToByteArray. Setting its low bit makes every
			// generated GUID odd in that byte.
			guidArr[15] |= 1;
			entry.Id = new Guid(guidArr);
		}

		_chunks.Add(entry.Id, entry);
		OnAssetModified(entry, false);

		return entry;
	}

	/// <summary>
	/// Generates a deterministic chunk GUID from an identity string.
	/// The lowercase identity is hashed with XxHash64 into both halves of the GUID, the second half
	/// varied by an attempt counter until the GUID does not collide with an existing chunk.
	/// Byte 15 is set to 1 to mark it as a FrostyManager-assigned GUID.
	/// </summary>
	public Guid GenerateDeterministicChunkGuid(string identity)
	{
		ArgumentException.ThrowIfNullOrEmpty(identity);

		// The identity is lowercased before hashing, so identities that differ only in case
		// produce the same GUID.
		ulong nameHash = XxHash64.HashToUInt64(MemoryMarshal.AsBytes(identity.ToLowerInvariant().AsSpan()));

		Span<byte> guidBytes = stackalloc byte[16];
		int attempt = 1;
		Guid guid;
		do
		{
			// First 8 bytes are unique per-resource, second 8 bytes have variation via XOR with attempt counter
			BinaryPrimitives.WriteUInt64LittleEndian(guidBytes, nameHash);
			BinaryPrimitives.WriteUInt64LittleEndian(guidBytes[8..], nameHash ^ (uint)attempt);
			// Overwriting byte 15 discards the top byte of the second half. The attempt counter
			// only changes the low bytes, so it still changes the result.
			guidBytes[15] = 1; // Mark as FrostyManager-assigned
			guid = new Guid(guidBytes);
			attempt++;
		} while (GetChunkEntry(guid) != null);

		return guid;
	}

	public ChunkAssetEntry DuplicateChunk(ChunkAssetEntry oldChunkEntry, Guid? overrideGuid = null, IEnumerable<int> bundles = null, uint superBundle = 0)
	{
		ArgumentNullException.ThrowIfNull(oldChunkEntry);

		// The duplicate copies the source's current data and metadata, including any modification,
		// at the moment of the call. Later edits to the source do not carry over.
		byte[] buffer = GetCompressedAssetData(oldChunkEntry);
		bool modified = oldChunkEntry.Modification != null;

		ChunkAssetEntry entry = new ChunkAssetEntry
		{
			IsAdded = true,
			IsDirty = true,
			Modification = new ChunkAssetModification
			{
				LogicalSize = modified ? oldChunkEntry.Modification.LogicalSize : oldChunkEntry.LogicalSize,
				LogicalOffset = modified ? oldChunkEntry.Modification.LogicalOffset : oldChunkEntry.LogicalOffset,
				Data = buffer,
				CompressionLevel = CompressionLevel.Best,
				GamePatchVersionAtImport = FileSystem.Head,
				Sha1 = modified ? oldChunkEntry.Modification.Sha1 : oldChunkEntry.Sha1,
				AssetSha1AtImport = modified ? oldChunkEntry.Modification.AssetSha1AtImport : oldChunkEntry.Sha1
			}
		};

		if (bundles != null)
		{
			foreach (int bundleId in bundles)
			{
				IncrementBundleAssetCount(bundleId);
			}

			entry.AddBundleAssignments(bundles);
		}

		entry.Modification.SuperBundleHash = superBundle;

		if (overrideGuid != null)
		{
			entry.Id = overrideGuid.Value;
		}
		else
		{
			// Generate random uuid and set variant bit to always be 1 (FB)
			byte[] guidArr = Guid.NewGuid().ToByteArray();
			guidArr[15] |= 1;
			entry.Id = new Guid(guidArr);
		}

		_chunks.Add(entry.Id, entry);
		OnAssetModified(entry, false);

		return entry;
	}

	/// <summary>
	/// This is a lazy iterator. The set of matching types is built on the first MoveNext, and the
	/// entries are enumerated live, so adding or removing EBX entries during the loop will throw.
	/// </summary>
	public IEnumerable<EbxAssetEntry> EnumerateEbx(string type = "", bool modifiedOnly = false, bool includeLinked = false, string pathPrefix = "", bool allowSubTypes = true)
	{
		bool filterByPath = !string.IsNullOrEmpty(pathPrefix);
		bool filterByType = !string.IsNullOrEmpty(type);

		// Resolve the set of type names that match the requested type + subtypes once,
		// instead of calling TypeRegistry.IsTypeOrSubclassOf per asset.
		HashSet<string> matchingTypeNames = null;
		// An unknown type name leaves the set empty, so the filter returns no entries rather than
		// all of them.
		if (filterByType && allowSubTypes)
		{
			Type clrType = TypeRegistry.GetClrType(type);
			matchingTypeNames = new HashSet<string>(StringComparer.Ordinal);

			if (clrType != null)
			{
				foreach (ITypeInfo typeInfo in TypeRegistry.GetNamedTypes())
				{
					Type candidateType = typeInfo.ClrType;
					if (candidateType == null)
					{
						continue;
					}

					if (candidateType == clrType || candidateType.IsSubclassOf(clrType))
					{
						matchingTypeNames.Add(typeInfo.Name);
					}
				}
			}
		}

		foreach (EbxAssetEntry entry in _ebxEntries.Values)
		{
			if (filterByPath && !entry.Name.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// Indirectly modified assets are returned only when includeLinked is set, unless they
			// are also directly modified.
			if (modifiedOnly && (!entry.IsModified || (entry.IsIndirectlyModified && !includeLinked && !entry.IsDirectlyModified)))
			{
				continue;
			}

			if (filterByType && (entry.Type == null || (allowSubTypes ? !matchingTypeNames.Contains(entry.Type) : entry.Type != type)))
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<EbxAssetEntry> EnumerateDirectlyModifiedEbx()
	{
		foreach (EbxAssetEntry entry in _ebxEntries.Values)
		{
			if (!entry.IsDirectlyModified)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<EbxAssetEntry> EnumerateAllModifiedEbx()
	{
		foreach (EbxAssetEntry entry in _ebxEntries.Values)
		{
			if (!entry.IsModified)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<ChunkAssetEntry> EnumerateChunks(bool modifiedOnly = false)
	{
		foreach (ChunkAssetEntry entry in _chunks.Values)
		{
			if (modifiedOnly && !entry.IsDirectlyModified)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<ChunkAssetEntry> EnumerateModifiedChunks()
	{
		foreach (ChunkAssetEntry entry in _chunks.Values)
		{
			if (!entry.IsModified)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<BundleEntry> EnumerateBundles(BundleType type = BundleType.None, bool addedOnly = false)
	{
		foreach (BundleEntry entry in _bundles)
		{
			if (type != BundleType.None && entry.Type != type)
			{
				continue;
			}

			if (addedOnly && !entry.IsAdded)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<BundleEntry> EnumerateAddedBundles()
	{
		foreach (BundleEntry entry in _bundles)
		{
			if (!entry.IsAdded)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<ResAssetEntry> EnumerateModifiedRes()
	{
		foreach (ResAssetEntry entry in _resources.Values)
		{
			if (!entry.IsModified)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<ResAssetEntry> EnumerateDirectlyModifiedRes()
	{
		foreach (ResAssetEntry entry in _resources.Values)
		{
			if (!entry.IsDirectlyModified)
			{
				continue;
			}

			yield return entry;
		}
	}

	public IEnumerable<ResAssetEntry> EnumerateRes(uint resType = 0, bool modifiedOnly = false, string pathPrefix = "")
	{
		bool filterByPath = !string.IsNullOrEmpty(pathPrefix);

		foreach (ResAssetEntry entry in _resources.Values)
		{
			if (filterByPath && !entry.Name.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			if (modifiedOnly && !entry.IsDirectlyModified)
			{
				continue;
			}

			if (resType != 0 && entry.ResType != resType)
			{
				continue;
			}

			yield return entry;
		}
	}

	/// <summary>
	/// Reverts the linked assets first, then the asset itself. Entries the project added are
	/// removed from the manager, which sets the manager-wide dirty flag. Entries that already
	/// existed are kept and marked dirty so that their reverted state gets saved.
	/// </summary>
	public void RevertAsset(AssetEntry entry, bool dataOnly = false, bool suppressOnModify = true, bool transient = false, bool revertLinkedAssets = true, bool handleBundles = true)
	{
		if (!entry.IsModified)
		{
			return;
		}

		// Revert linked assets first, which will clear the linked asset from our entries list
		// Revert dependents first, then dependencies - recursive.
		if (revertLinkedAssets)
		{
			foreach (AssetEntry linkedEntry in entry.LinkedAssets)
			{
				// Each linked asset is reverted as fully as its parent, using the same dataOnly,
				// transient and handleBundles values.
				RevertAsset(linkedEntry, dataOnly, suppressOnModify, transient: transient, revertLinkedAssets: true, handleBundles: handleBundles);
			}
		}

		bool removedFromManager = false;
		bool isBundleAssignmentOnly = entry.Modification is { IsBundleAssignmentOnly: true };

		entry.ClearModifications();
		if (!dataOnly)
		{
			// Remove linked
			entry.ClearLinkedAssets();
			// For legacy chunk assets, remove the chunk collector as well so that it can be readded if required later
			if (entry is LegacyFileEntry legacyEntry && !transient)
			{
				legacyEntry.ChunkFileCollectorEntry?.RemoveLinkedAsset(legacyEntry);
			}

			if (entry.IsAdded)
			{
				switch (entry)
				{
					case EbxAssetEntry ebxEntry:
						_ebxEntriesById.Remove(ebxEntry.PartitionGuid);
						_ebxEntries.Remove(ebxEntry.Name);
						removedFromManager = true;
						break;
					case ResAssetEntry resEntry:
						_resRidList.Remove(resEntry.ResRid);
						_resources.Remove(resEntry.Name);
						removedFromManager = true;
						break;
					case ChunkAssetEntry chunkEntry:
						_chunks.Remove(chunkEntry.Id);
						removedFromManager = true;
						break;
					case LegacyFileEntry addedLegacyEntry:
						if (!transient)
						{
							LegacyFileManager.RemoveAsset(addedLegacyEntry);
							removedFromManager = true;
						}

						break;
				}
			}

			// Decrement added bundle count before clearing added bundles
			if (handleBundles && !isBundleAssignmentOnly)
			{
				foreach (int bundleId in entry.AddedBundleIds)
				{
					DecrementBundleAssetCount(bundleId);
				}
			}

			entry.ClearAddedBundles();
		}

		if (removedFromManager)
		{
			_isDirty = true;
		}

		// An entry removed from the manager is no longer tracked on its own, so its state is
		// recorded in _isDirty instead.
		entry.IsDirty = !removedFromManager;

		if (!suppressOnModify)
		{
			entry.OnModified(transient);
		}

		OnAssetModified(entry, transient);
	}

	/// <inheritdoc cref="ModifyEbx(EbxAssetEntry, EbxPartition)"/>
	public void ModifyEbx(string name, EbxPartition partition)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(partition);

		if (_ebxEntries.TryGetValue(name, out EbxAssetEntry entry))
		{
			ModifyEbx(entry, partition);
		}
	}

	/// <summary>
	/// Marks an EBX entry as modified using an in-memory <paramref name="partition"/>.
	/// Defers serialization until the app save path: <see cref="EbxAssetModification.Partition"/> is set and
	/// <see cref="EbxAssetModification.Data"/> is cleared. The cached partition is reused by subsequent
	/// reads (avoiding re-deserialization) until the app serializes it during save.
	/// </summary>
	public void ModifyEbx(EbxAssetEntry ebxAssetEntry, EbxPartition partition)
	{
		ArgumentNullException.ThrowIfNull(ebxAssetEntry);
		ArgumentNullException.ThrowIfNull(partition);

		if (ebxAssetEntry.Modification == null)
		{
			ebxAssetEntry.Modification = new EbxAssetModification();
		}

		// Partition-only modification: clear Data so the app serializes during save.
		ebxAssetEntry.Modification.Data = null;
		ebxAssetEntry.Modification.Partition = partition;
		ebxAssetEntry.Modification.OriginalSize = 0;
		ebxAssetEntry.Modification.Sha1 = Sha1Hash.Zero;
		ebxAssetEntry.Modification.CompressionLevel = CompressionLevel.Invalid;
		ebxAssetEntry.Modification.ClearDependencies();
		ebxAssetEntry.Modification.AddDependencies(partition.Dependencies);
		// The import patch version and the asset's Sha1 at import are used later to detect
		// modifications made against an older game patch.
		ebxAssetEntry.Modification.GamePatchVersionAtImport = FileSystem.Head;
		ebxAssetEntry.Modification.AssetSha1AtImport = ebxAssetEntry.Sha1;
		ebxAssetEntry.Modification.IsBundleAssignmentOnly = false;
		ebxAssetEntry.IsDirty = true;

		OnAssetModified(ebxAssetEntry, false);
	}

	/// <inheritdoc cref="ModifyEbx(EbxAssetEntry, MemoryStream, bool)"/>
	public void ModifyEbx(string name, byte[] assetData)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(assetData);

		using MemoryStream assetStream = new MemoryStream(assetData);
		ModifyEbx(name, assetStream);
	}

	/// <inheritdoc cref="ModifyEbx(EbxAssetEntry, MemoryStream, bool)"/>
	public void ModifyEbx(EbxAssetEntry ebxAssetEntry, byte[] assetData)
	{
		ArgumentNullException.ThrowIfNull(ebxAssetEntry);
		ArgumentNullException.ThrowIfNull(assetData);

		using MemoryStream assetStream = new MemoryStream(assetData);
		ModifyEbx(ebxAssetEntry, assetStream, parallelCompression: true);
	}

	/// <inheritdoc cref="ModifyEbx(EbxAssetEntry, MemoryStream, bool)"/>
	public void ModifyEbx(string name, MemoryStream assetData)
	{
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(assetData);

		if (_ebxEntries.TryGetValue(name, out EbxAssetEntry entry))
		{
			ModifyEbx(entry, assetData, parallelCompression: true);
		}
	}

	/// <summary>
	/// Marks an EBX entry as modified using raw (uncompressed) EBX bytes.
	/// Parses a partition to cache it, and compresses for serialization.
	/// </summary>
	/// <param name="parallelCompression">
	/// Forwarded to the internal compress step. See <see cref="SerializePartitionInto"/>.
	/// </param>
	public void ModifyEbx(EbxAssetEntry ebxAssetEntry, MemoryStream assetData, bool parallelCompression = true)
	{
		ArgumentNullException.ThrowIfNull(ebxAssetEntry);
		ArgumentNullException.ThrowIfNull(assetData);

		if (ebxAssetEntry.Modification == null)
		{
			ebxAssetEntry.Modification = new EbxAssetModification();
		}

		// Cache the partition so later plugin tab opens don't re-read and re-deserialize
		using BaseEbxPartitionReader reader = BaseEbxPartitionReader.CreateReader(assetData, FileSystem, GameInfo.FrostbiteVersion);
		try
		{
			EbxPartition partition = reader.ReadPartition<EbxPartition>();
			ebxAssetEntry.Modification.Partition = partition;
			ebxAssetEntry.Modification.SetDependencies(partition.Dependencies);
		}
		catch
		{
			ebxAssetEntry.Modification.Partition = null;
		}

		// Reset stream position
		assetData.Position = 0;

		ebxAssetEntry.Modification.Data = parallelCompression
			? Compression.CompressParallel(assetData, GameInfo, GameInfo.EbxCodecMethod, CompressionLevel)
			: Compression.Compress(assetData, GameInfo, GameInfo.EbxCodecMethod, CompressionLevel);
		ebxAssetEntry.Modification.OriginalSize = (uint)assetData.Length;
		ebxAssetEntry.Modification.Sha1 = Sha1Hash.Create(ebxAssetEntry.Modification.Data);
		ebxAssetEntry.Modification.CompressionLevel = CompressionLevel;
		ebxAssetEntry.Modification.GamePatchVersionAtImport = FileSystem.Head;
		ebxAssetEntry.Modification.AssetSha1AtImport = ebxAssetEntry.Sha1;
		ebxAssetEntry.Modification.IsBundleAssignmentOnly = false;
		ebxAssetEntry.IsDirty = true;

		OnAssetModified(ebxAssetEntry, false);
	}

	/// <inheritdoc cref="ModifyChunk(ChunkAssetEntry, MemoryStream, Texture, CodecMethod?, bool)"/>
	public bool ModifyChunk(Guid chunkId, MemoryStream buffer, Texture texture = null, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(buffer);

		if (!_chunks.TryGetValue(chunkId, out ChunkAssetEntry chunkAssetEntry))
		{
			return false;
		}

		ModifyChunk(chunkAssetEntry, buffer, texture, codec);
		return true;
	}

	/// <param name="parallelCompression">
	/// Forwarded to the internal compress step. Default true — appropriate for the
	/// "modify one chunk on the UI thread" path (e.g. in-app texture editing) where there's
	/// nothing else competing for the thread pool. Plugin-driven batches that call this from
	/// inside their own Parallel.ForEach should pass false to avoid oversubscription.
	/// </param>
	public void ModifyChunk(ChunkAssetEntry chunkAssetEntry, MemoryStream buffer, Texture texture = null, CodecMethod? codec = null, bool parallelCompression = true)
	{
		ArgumentNullException.ThrowIfNull(chunkAssetEntry);
		ArgumentNullException.ThrowIfNull(buffer);

		CodecMethod codecMethod = codec ?? GameInfo.ChunkCodecMethod;
		byte[] compressedData = parallelCompression
			? Compression.CompressParallel(buffer, GameInfo, codecMethod, CompressionLevel, texture)
			: Compression.Compress(buffer, GameInfo, codecMethod, CompressionLevel, texture);
		ApplyModifiedChunkData(chunkAssetEntry, (uint)buffer.Length, compressedData, codecMethod, texture);
	}

	private void ApplyModifiedChunkData(ChunkAssetEntry chunkAssetEntry, uint uncompressedSize, byte[] compressedData, CodecMethod codec, Texture texture)
	{
		if (chunkAssetEntry.Modification == null)
		{
			chunkAssetEntry.Modification = new ChunkAssetModification();
		}

		chunkAssetEntry.Modification.Data = compressedData;
		chunkAssetEntry.Modification.Sha1 = Sha1Hash.Create(chunkAssetEntry.Modification.Data);
		chunkAssetEntry.Modification.LogicalSize = uncompressedSize;
		chunkAssetEntry.Modification.CompressionLevel = codec == CodecMethod.Oodle_Null ? CompressionLevel.None : CompressionLevel;
		chunkAssetEntry.Modification.GamePatchVersionAtImport = FileSystem.Head;
		chunkAssetEntry.Modification.AssetSha1AtImport = chunkAssetEntry.Sha1;
		chunkAssetEntry.Modification.IsBundleAssignmentOnly = false;

		// Mod texture data
		if (texture != null)
		{
			chunkAssetEntry.Modification.LogicalOffset = texture.LogicalOffset;
			chunkAssetEntry.Modification.LogicalSize = texture.LogicalSize;
		}

		chunkAssetEntry.IsDirty = true;

		OnAssetModified(chunkAssetEntry, false);
	}

	/// <summary>
	/// Applies a pre-built <see cref="ChunkAssetModification"/> (compressed + sha1 + logical fields populated).
	/// Reshapes the existing modification in place when one already exists rather than allocating a new
	/// <see cref="ChunkAssetModification"/> per edit.
	/// </summary>
	internal void ModifyChunk(ChunkAssetEntry chunkAssetEntry, ChunkAssetModification preparedEntry)
	{
		ArgumentNullException.ThrowIfNull(chunkAssetEntry);
		ArgumentNullException.ThrowIfNull(preparedEntry);
		ArgumentNullException.ThrowIfNull(preparedEntry.Data);

		// An existing modification is updated in place. Its bundle assignments and any other
		// fields not copied here are kept.
		ChunkAssetModification modification = chunkAssetEntry.Modification;
		if (modification == null)
		{
			modification = chunkAssetEntry.Modification = preparedEntry;
		}
		else
		{
			modification.Data = preparedEntry.Data;
			modification.Sha1 = preparedEntry.Sha1;
			modification.LogicalOffset = preparedEntry.LogicalOffset;
			modification.LogicalSize = preparedEntry.LogicalSize;
			modification.CompressionLevel = preparedEntry.CompressionLevel;
		}

		modification.GamePatchVersionAtImport = FileSystem.Head;
		modification.AssetSha1AtImport = chunkAssetEntry.Sha1;
		modification.IsBundleAssignmentOnly = false;

		chunkAssetEntry.IsDirty = true;
		OnAssetModified(chunkAssetEntry, false);
	}

	/// <returns>False if the chunk could not be found.</returns>
	public bool ModifyChunk(Guid chunkId, byte[] buffer, Texture texture = null, CodecMethod? codec = null)
	{
		ArgumentNullException.ThrowIfNull(buffer);

		if (!_chunks.TryGetValue(chunkId, out ChunkAssetEntry chunkAssetEntry))
		{
			return false;
		}

		CodecMethod codecMethod = codec ?? GameInfo.ChunkCodecMethod;
		byte[] compressedData = Compression.CompressParallel(buffer, GameInfo, codecMethod, CompressionLevel, texture);
		ApplyModifiedChunkData(chunkAssetEntry, (uint)buffer.Length, compressedData, codecMethod, texture);

		return true;
	}

	public void ModifyRes(string resName, MemoryStream buffer, byte[] meta = null)
	{
		ArgumentNullException.ThrowIfNull(resName);
		ArgumentNullException.ThrowIfNull(buffer);

		if (_resources.TryGetValue(resName, out ResAssetEntry entry))
		{
			ModifyRes(entry, buffer, meta);
		}
	}

	/// <param name="parallelCompression">
	/// See <see cref="ModifyChunk(ChunkAssetEntry, MemoryStream, Texture, CodecMethod?, bool)"/>.
	/// </param>
	public void ModifyRes(ResAssetEntry resAssetEntry, MemoryStream buffer, byte[] meta = null, bool parallelCompression = true)
	{
		ArgumentNullException.ThrowIfNull(resAssetEntry);
		ArgumentNullException.ThrowIfNull(buffer);

		CodecMethod codecMethod = GameInfo.ResCodecMethod;
		byte[] compressedData = parallelCompression
			? Compression.CompressParallel(buffer, GameInfo, codecMethod, CompressionLevel)
			: Compression.Compress(buffer, GameInfo, codecMethod, CompressionLevel);
		ApplyModifiedResData(resAssetEntry, (uint)buffer.Length, compressedData, codecMethod, meta);
	}

	private void ApplyModifiedResData(ResAssetEntry resAssetEntry, uint uncompressedSize, byte[] compressedData, CodecMethod codec, byte[] meta)
	{
		// Meta must be null or exactly 16 bytes.
		if (meta != null && meta.Length != 16)
		{
			throw new ArgumentException($@"Meta must be 16 bytes long, got {meta.Length} bytes for resource ""{resAssetEntry.Name}"".");
		}

		if (resAssetEntry.Modification == null)
		{
			resAssetEntry.Modification = new ResAssetModification();
		}

		resAssetEntry.Modification.Data = compressedData;
		resAssetEntry.Modification.OriginalSize = uncompressedSize;
		resAssetEntry.Modification.Sha1 = Sha1Hash.Create(resAssetEntry.Modification.Data);
		resAssetEntry.Modification.CompressionLevel = codec == CodecMethod.Oodle_Null ? CompressionLevel.None : CompressionLevel;
		resAssetEntry.Modification.GamePatchVersionAtImport = FileSystem.Head;
		resAssetEntry.Modification.AssetSha1AtImport = resAssetEntry.Sha1;
		resAssetEntry.Modification.IsBundleAssignmentOnly = false;

		resAssetEntry.Modification.ResMeta = meta;

		resAssetEntry.IsDirty = true;

		OnAssetModified(resAssetEntry, false);
	}

	public void ModifyRes(string resName, byte[] buffer, byte[] meta = null)
	{
		ArgumentNullException.ThrowIfNull(resName);
		ArgumentNullException.ThrowIfNull(buffer);

		if (_resources.TryGetValue(resName, out ResAssetEntry resAssetEntry))
		{
			CodecMethod codecMethod = GameInfo.ResCodecMethod;
			byte[] compressedData = Compression.CompressParallel(buffer, GameInfo, codecMethod, CompressionLevel);
			ApplyModifiedResData(resAssetEntry, (uint)buffer.Length, compressedData, codecMethod, meta);
		}
	}

	/// <summary>
	/// Transfers an in-progress chunk edit from the old GUID's entry to a new GUID's entry, then removes the old entry.
	/// Preserves the modification state across the GUID change so the export writes the edited content at the new GUID.
	/// </summary>
	/// <param name="newChunkEntry">The new chunk entry the modification was transferred to.</param>
	/// <returns>False if either the source chunk has no modification to migrate, or the target chunk does not exist.</returns>
	public bool ChangeChunkIdentifier(Guid oldChunkId, Guid newChunkId, out ChunkAssetEntry newChunkEntry)
	{
		// Returns false and leaves the manager unchanged when the old chunk has no modification or
		// the new GUID is unknown.
		newChunkEntry = null;

		if (!_chunks.TryGetValue(oldChunkId, out ChunkAssetEntry oldChunkEntry) || oldChunkEntry.Modification == null)
		{
			return false;
		}

		if (!_chunks.TryGetValue(newChunkId, out newChunkEntry))
		{
			return false;
		}

		// The old chunk is dropped from the index entirely, not reverted. The new entry then
		// shares the same modification object.
		_chunks.Remove(oldChunkEntry.Id);

		newChunkEntry.Modification = oldChunkEntry.Modification;
		newChunkEntry.Modification.GamePatchVersionAtImport = FileSystem.Head;
		newChunkEntry.Modification.AssetSha1AtImport = newChunkEntry.Sha1;
		newChunkEntry.IsDirty = true;

		OnAssetModified(newChunkEntry, false);

		return true;
	}

	public byte GetSuperBundleIndex(string sbname)
	{
		return FileSystem.GetSuperBundleIndex(sbname);
	}

	/// <summary>
	/// Game bundles already include their assets, so only added bundles (index at or above
	/// DefaultBundleCount) are counted. The counts decide when an added bundle becomes empty.
	/// </summary>
	private void IncrementBundleAssetCount(int bundleId)
	{
		// Only track count for added bundles - cached bundles keep their original count
		if (bundleId >= DefaultBundleCount)
		{
			_bundles[bundleId].AssetCount++;
		}
	}

	private void DecrementBundleAssetCount(int bundleId)
	{
		// Only track count for added bundles - don't touch cached bundles
		if (bundleId >= DefaultBundleCount)
		{
			BundleEntry bundle = _bundles[bundleId];
			// When an added bundle's count reaches zero, assets that were only assigned to it
			// (with no data changes) are cleaned up across all collections.
			if (--bundle.AssetCount <= 0)
			{
				RemoveBundleOnlyAssignments(bundleId);
			}
		}
	}

	private void RemoveBundleOnlyAssignments(int bundleId)
	{
		foreach (EbxAssetEntry entry in _ebxEntries.Values)
		{
			RemoveBundleOnlyAssignment(entry, bundleId);
		}

		foreach (ResAssetEntry entry in _resources.Values)
		{
			RemoveBundleOnlyAssignment(entry, bundleId);
		}

		foreach (ChunkAssetEntry entry in _chunks.Values)
		{
			RemoveBundleOnlyAssignment(entry, bundleId);
		}
	}

	private void RemoveBundleOnlyAssignment(AssetEntry entry, int bundleId)
	{
		// Leaves assets with real data changes alone, and assets not assigned to this bundle.
		if (entry.Modification is not { IsBundleAssignmentOnly: true } || !entry.HasAddedBundle(bundleId))
		{
			return;
		}

		entry.RemoveAddedBundle(bundleId);
		if (!entry.HasAnyAddedBundle)
		{
			// Bundle-only modifications have no asset data. Once their last added bundle is gone,
			// keeping the modification would make the asset appear modified but generate invalid/empty output.
			entry.ClearModifications();
			entry.IsDirty = false;
		}

		OnAssetModified(entry, false);
	}

	public (BundleEntry bundle, int index) AddBundle(string name, BundleType type, string sbname)
	{
		byte sbIndex = GetSuperBundleIndex(sbname);
		return AddBundle(name, type, sbIndex);
	}

	public (BundleEntry bundle, int index) AddBundle(string name, BundleType type, byte sbIndex)
	{
		// Bundle names are stored in lowercase, so the name hash and the index key match whatever
		// case is passed in.
		name = name.ToLowerInvariant();

		if (_bundleIndexByName.TryGetValue(name, out int existingIndex))
		{
			// Adding a name that already exists returns the existing bundle instead of a second
			// copy.
			return (_bundles[existingIndex], existingIndex);
		}

		BundleEntry bundleEntry = new BundleEntry
		{
			Name = name,
			NameHash = XxHash3.HashToUInt64(MemoryMarshal.AsBytes(name.AsSpan())),
			SuperBundleIndex = sbIndex,
			Type = type,
			IsAdded = true,
			AssetCount = 0
		};
		_bundles.Add(bundleEntry);
		_bundleIndexByName.Add(name, _bundles.Count - 1);
		_bundleIndexByNameHash.Add(bundleEntry.NameHash, _bundles.Count - 1);

		OnAssetModified(bundleEntry, false);

		return (bundleEntry, _bundles.Count - 1);
	}

	public EbxAssetEntry AddEbx(string name, EbxPartition partition, IEnumerable<int> bundles = null)
	{
		EbxAssetEntry entry = new EbxAssetEntry
		{
			Name = name,
			PartitionGuid = partition.PartitionGuid
		};

		// Both indexes are checked before any work is done. If one check fails, the entry already
		// added to the other index is removed, so the manager is left unchanged.
		if (!_ebxEntries.TryAdd(name, entry))
		{
			throw new ArgumentException($"An EBX asset named \"{name}\" already exists.", nameof(name));
		}

		if (!_ebxEntriesById.TryAdd(entry.PartitionGuid, entry))
		{
			_ebxEntries.Remove(name);
			throw new ArgumentException($"An EBX asset with partition GUID {entry.PartitionGuid} already exists, cannot add \"{name}\".", nameof(partition));
		}

		try
		{
			entry.Type = partition.PrimaryInstance.GetType().Name;

			// Serialize the partition to produce valid EBX (data, sizes, and SHA1)
			entry.Modification = new EbxAssetModification { Partition = partition };
			// Serializing right away gives an added asset real bytes, sizes and Sha1. The
			// partition is also kept on the modification for later reads.
			SerializePartitionInto(entry.Modification, partition, parallelCompression: true);

			entry.Modification.GamePatchVersionAtImport = FileSystem.Head;
			entry.IsDirty = true;
			entry.IsAdded = true;

			if (bundles != null)
			{
				foreach (int bundleId in bundles)
				{
					IncrementBundleAssetCount(bundleId);
				}

				entry.AddBundleAssignments(bundles);
			}
		}
		catch
		{
			_ebxEntries.Remove(name);
			_ebxEntriesById.Remove(entry.PartitionGuid);
			throw;
		}

		OnAssetModified(entry, false);

		return entry;
	}

	/// <summary>
	/// Generates a unique resource ID (RID) for a new resource.
	/// The ID is a random 64-bit number with bit 0 set for identification.
	/// </summary>
	private static ulong GenerateResourceId()
	{
		Span<byte> buffer = stackalloc byte[sizeof(ulong)];
		Random.Shared.NextBytes(buffer);
		// Setting bit 0 guarantees the ID is never zero. A zero RID means "not indexed" in
		// BulkAddRes and AddOrUpdateResEntry.
		return BitConverter.ToUInt64(buffer) | 1;
	}

	public ResAssetEntry AddRes(string name, ResourceType resType, byte[] resMeta, Stream resStream, IEnumerable<int> bundles = null)
	{
		name = name.ToLowerInvariant();

		// Metadata is checked before anything is added, so a bad length leaves the manager
		// unchanged.
		if (resMeta is not { Length: 16 })
		{
			throw new ArgumentException($@"Meta must be 16 bytes long, got {resMeta?.Length ?? 0} bytes for resource ""{name}"".");
		}
		
		ResAssetEntry entry = new ResAssetEntry
		{
			Name = name,
			ResType = (uint)resType,
			ResMeta = resMeta,
			IsAdded = true,
			IsDirty = true,
			ResRid = GenerateResourceId()
		};

		if (!_resources.TryAdd(name, entry))
		{
			throw new ArgumentException($"A resource named \"{name}\" already exists.", nameof(name));
		}

		// Generate a unique resource ID: extremely unlikely but just in-case we have a collision.
		while (!_resRidList.TryAdd(entry.ResRid, entry))
		{
			entry.ResRid = GenerateResourceId();
		}

		try
		{
			CodecMethod codecMethod = GameInfo.ResCodecMethod;
			entry.Modification = new ResAssetModification
			{
				OriginalSize = (uint)resStream.Length,
				Data = Compression.CompressParallel(resStream, GameInfo, codecMethod, CompressionLevel),
				ResMeta = resMeta,
				CompressionLevel = codecMethod == CodecMethod.Oodle_Null ? CompressionLevel.None : CompressionLevel,
				GamePatchVersionAtImport = FileSystem.Head
			};

			entry.Modification.Sha1 = Sha1Hash.Create(entry.Modification.Data);

			if (bundles != null)
			{
				foreach (int bundleId in bundles)
				{
					IncrementBundleAssetCount(bundleId);
				}

				entry.AddBundleAssignments(bundles);
			}
		}
		catch
		{
			_resources.Remove(name);
			_resRidList.Remove(entry.ResRid);
			throw;
		}

		OnAssetModified(entry, false);

		return entry;
	}

	public ResAssetEntry DuplicateRes(ResAssetEntry oldEntry, string name, IEnumerable<int> bundles = null)
	{
		name = name.ToLowerInvariant();

		byte[] buffer = GetCompressedAssetData(oldEntry);
		bool modified = oldEntry.Modification != null;

		ResAssetEntry entry = new ResAssetEntry
		{
			Name = name,
			ResType = oldEntry.ResType,
			ResMeta = oldEntry.GetResMeta().ToArray(),
			IsAdded = true,
			IsDirty = true,
			ResRid = GenerateResourceId(),
			Modification = new ResAssetModification
			{
				OriginalSize = modified ? oldEntry.Modification.OriginalSize : oldEntry.OriginalSize,
				Data = buffer,
				CompressionLevel = CompressionLevel.Best,
				GamePatchVersionAtImport = FileSystem.Head,
				Sha1 = modified ? oldEntry.Modification.Sha1 : oldEntry.Sha1,
				AssetSha1AtImport = modified ? oldEntry.Modification.AssetSha1AtImport : oldEntry.Sha1
			}
		};

		// Bundle counts are incremented before the entry is added. If AddRes throws on a duplicate
		// name or RID, the counts stay raised.
		if (bundles != null)
		{
			foreach (int bundleId in bundles)
			{
				IncrementBundleAssetCount(bundleId);
			}

			entry.AddBundleAssignments(bundles);
		}

		AddRes(entry);

		return entry;
	}

	public void AddEbx(EbxAssetEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		entry.IsAdded = true;

		if (!TryAddEbx(entry))
		{
			throw new ArgumentException($"An EBX asset with the same name or partition GUID already exists: \"{entry.Name}\" ({entry.PartitionGuid}).", nameof(entry));
		}
	}

	/// <summary>
	/// Attempts to add an EBX entry. Returns false if an entry with the same name or partition GUID already exists,
	/// leaving the manager unchanged.
	/// </summary>
	public bool TryAddEbx(EbxAssetEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);

		// The name is checked first. If the ID check then fails, the name is removed again, so a
		// false result never leaves a half-added entry.
		if (!_ebxEntries.TryAdd(entry.Name, entry))
		{
			return false;
		}

		if (!_ebxEntriesById.TryAdd(entry.PartitionGuid, entry))
		{
			_ebxEntries.Remove(entry.Name);
			return false;
		}

		OnAssetModified(entry, false);
		return true;
	}

	public void AddRes(ResAssetEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		entry.IsAdded = true;

		if (!TryAddRes(entry))
		{
			throw new ArgumentException($"A resource with the same name or RID already exists: \"{entry.Name}\" (RID {entry.ResRid}).", nameof(entry));
		}
	}

	/// <summary>
	/// Attempts to add a resource entry. Returns false if an entry with the same name or RID already exists,
	/// leaving the manager unchanged.
	/// </summary>
	public bool TryAddRes(ResAssetEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);

		if (!_resources.TryAdd(entry.Name, entry))
		{
			return false;
		}

		if (!_resRidList.TryAdd(entry.ResRid, entry))
		{
			_resources.Remove(entry.Name);
			return false;
		}

		OnAssetModified(entry, false);
		return true;
	}

	public bool TryAddChunk(ChunkAssetEntry entry)
	{
		if (_chunks.TryAdd(entry.Id, entry))
		{
			OnAssetModified(entry, false);
			return true;
		}
		return false;
	}

	public void AddChunk(ChunkAssetEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		entry.IsAdded = true;
		_chunks.Add(entry.Id, entry);
		OnAssetModified(entry, false);
	}

	public bool RemoveChunk(Guid chunkId)
	{
		// Removes the chunk from the index only. Bundle counts and the entry's own state are left
		// unchanged.
		return _chunks.Remove(chunkId);
	}

	public int GetBundleId(string name)
	{
		if (!_bundleIndexByName.TryGetValue(name, out int index))
		{
			return -1;
		}

		return index;
	}

	public int GetBundleId(ulong nameHash)
	{
		if (!_bundleIndexByNameHash.TryGetValue(nameHash, out int index))
		{
			return -1;
		}

		return index;
	}

	public void Reset()
	{
		// Collect items that need reverting first to avoid modifying collections during enumeration
		List<EbxAssetEntry> ebxToRevert = new List<EbxAssetEntry>();
		foreach (EbxAssetEntry ebxEntry in _ebxEntries.Values)
		{
			ebxEntry.IsDirty = false; // Set flag to false without checking if they are indirectly modified
			if (ebxEntry.IsModified)
			{
				ebxToRevert.Add(ebxEntry);
			}
		}

		List<ResAssetEntry> resToRevert = new List<ResAssetEntry>();
		foreach (ResAssetEntry resEntry in _resources.Values)
		{
			resEntry.IsDirty = false;
			if (resEntry.IsModified)
			{
				resToRevert.Add(resEntry);
			}
		}

		List<ChunkAssetEntry> chunkToRevert = new List<ChunkAssetEntry>();
		foreach (ChunkAssetEntry chunkEntry in _chunks.Values)
		{
			chunkEntry.IsDirty = false;
			if (chunkEntry.IsModified)
			{
				chunkToRevert.Add(chunkEntry);
			}
		}

		List<LegacyFileEntry> legacyToRevert = new List<LegacyFileEntry>();
		foreach (LegacyFileEntry legacyEntry in LegacyFileManager.Assets)
		{
			legacyEntry.IsDirty = false;
			if (legacyEntry.IsModified)
			{
				legacyToRevert.Add(legacyEntry);
			}
		}

		// Now revert all collected items
		foreach (EbxAssetEntry ebxEntry in ebxToRevert)
		{
			// handleBundles is false because all added bundles are deleted below, so updating
			// their counts one by one would be wasted work.
			RevertAsset(ebxEntry, false, suppressOnModify: true, transient: false, revertLinkedAssets: true, handleBundles: false);
			// RevertAsset marks kept entries dirty, but after a full reset nothing is pending, so
			// the flag is cleared again.
			ebxEntry.IsDirty = false;
		}

		foreach (ResAssetEntry resEntry in resToRevert)
		{
			RevertAsset(resEntry, false, suppressOnModify: true, transient: false, revertLinkedAssets: true, handleBundles: false);
			resEntry.IsDirty = false;
		}

		foreach (ChunkAssetEntry chunkEntry in chunkToRevert)
		{
			RevertAsset(chunkEntry, false, suppressOnModify: true, transient: false, revertLinkedAssets: true, handleBundles: false);
			chunkEntry.IsDirty = false;
		}

		foreach (LegacyFileEntry legacyEntry in legacyToRevert)
		{
			RevertAsset(legacyEntry, false, suppressOnModify: true, transient: false, revertLinkedAssets: true, handleBundles: false);
			legacyEntry.IsDirty = false;
		}

		_isDirty = false;

		// Remove bundles added to the project
		if (_bundles.Count > DefaultBundleCount)
		{
			// Removing from the end keeps the indexes of the remaining bundles valid while the
			// loop runs.
			for (int i = _bundles.Count - 1; i >= DefaultBundleCount; i--)
			{
				BundleEntry bundleEntry = _bundles[i];
				_bundleIndexByName.Remove(bundleEntry.Name);
				_bundleIndexByNameHash.Remove(bundleEntry.NameHash);
				_bundles.RemoveAt(i);
			}
		}
	}

	public bool InternalAddBundle(BundleEntry bundleEntry)
	{
		// The new bundle's index is the current count, recorded before the Add call. A duplicate
		// name is rejected before anything changes.
		if (_bundleIndexByName.TryAdd(bundleEntry.Name, _bundles.Count))
		{
			_bundles.Add(bundleEntry);
			_bundleIndexByNameHash.Add(bundleEntry.NameHash, _bundles.Count - 1);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Removes the last added bundle if it has the given name and holds no assets, so that
	/// no other bundle index shifts.
	/// </summary>
	public bool TryRemoveLastEmptyAddedBundle(string name)
	{
		if (_bundles.Count <= DefaultBundleCount)
		{
			return false;
		}

		// Only the last bundle can be removed. Any other position would shift the bundle IDs
		// stored on assets.
		int index = _bundles.Count - 1;
		BundleEntry bundle = _bundles[index];
		if (!bundle.IsAdded || bundle.AssetCount != 0 || !string.Equals(bundle.Name, name, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// Also checks the assets themselves, because bundle-only assignments never increment
		// AssetCount.
		if (_ebxEntries.Values.Any(e => e.HasAddedBundle(index))
			|| _resources.Values.Any(e => e.HasAddedBundle(index))
			|| _chunks.Values.Any(e => e.HasAddedBundle(index)))
		{
			return false;
		}

		// A map entry is removed only if it still points to this index. Another bundle with the
		// same name or hash at a different index stays reachable.
		if (_bundleIndexByName.TryGetValue(bundle.Name, out int byNameIndex) && byNameIndex == index)
		{
			_bundleIndexByName.Remove(bundle.Name);
		}

		if (_bundleIndexByNameHash.TryGetValue(bundle.NameHash, out int byHashIndex) && byHashIndex == index)
		{
			_bundleIndexByNameHash.Remove(bundle.NameHash);
		}

		_bundles.RemoveAt(index);

		return true;
	}

	public void InternalAddBundleRefTable(uint nameHash, Guid guid)
	{
		// The GUID must already be indexed, otherwise the indexer throws KeyNotFoundException.
		_bundleRefTables.Add(nameHash, _ebxEntriesById[guid]);
	}

	public void InternalAddChunk(ChunkAssetEntry chunkAssetEntry)
	{
		ArgumentNullException.ThrowIfNull(chunkAssetEntry);
		_chunks.Add(chunkAssetEntry.Id, chunkAssetEntry);
	}

	/// <summary>
	/// Bulk adds EBX entries to dictionary and byId index in parallel.
	/// Must be called after AllocateCollections().
	/// </summary>
	internal void BulkAddEbx(EbxAssetEntry[] entries)
	{
		// Each task writes to a different dictionary, so the two can run at the same time. Within
		// each list the entries are added in order, one at a time. A duplicate name throws, while
		// a duplicate partition GUID keeps the first entry.
		Parallel.Invoke(
			() =>
			{
				foreach (EbxAssetEntry entry in entries)
				{
					_ebxEntries.Add(entry.Name, entry);
				}
			},
			() =>
			{
				foreach (EbxAssetEntry entry in entries)
				{
					if (entry.PartitionGuid != Guid.Empty)
					{
						_ebxEntriesById.TryAdd(entry.PartitionGuid, entry);
					}
				}
			});
	}

	/// <summary>
	/// Bulk adds res entries to dictionary and resRidList index in parallel.
	/// Must be called after AllocateCollections().
	/// </summary>
	internal void BulkAddRes(ResAssetEntry[] entries)
	{
		Parallel.Invoke(
			() =>
			{
				foreach (ResAssetEntry entry in entries)
				{
					_resources.Add(entry.Name, entry);
				}
			},
			() =>
			{
				foreach (ResAssetEntry entry in entries)
				{
					if (entry.ResRid != 0)
					{
						_resRidList.TryAdd(entry.ResRid, entry);
					}
				}
			});
	}

	/// <summary>
	/// Adds an EBX entry if no entry with the same name exists yet, and records the bundle ID
	/// for the stored entry. All bundle IDs from duplicate bundle assignments are merged together.
	/// </summary>
	public void AddOrUpdateEbxEntry(EbxAssetEntry entry, int bundleId)
	{
		// The first entry seen for a name is kept. Later entries with the same name only add their
		// bundle ID.
		ref EbxAssetEntry entryRef = ref _ebxEntries.GetValueRefOrAddDefault(entry.Name, out bool exists);
		AssetEntry targetEntry;
		if (!exists)
		{
			entryRef = entry;
			targetEntry = entry;

			// Only index by GUID if present
			if (entry.PartitionGuid != Guid.Empty)
			{
				_ebxEntriesById.TryAdd(entry.PartitionGuid, entry);
			}
		}
		else
		{
			targetEntry = entryRef;
		}

		// Accumulate bundle ID in temp list - applied after parallel loop completes
		if (!_tempBundleAssignments.TryGetValue(targetEntry, out List<int> bundleDestinations))
		{
			bundleDestinations = [];
			_tempBundleAssignments[targetEntry] = bundleDestinations;
		}

		bundleDestinations.Add(bundleId);
	}

	/// <summary>
	/// Adds or updates a Resource entry with duplicate detection and metadata merging.
	/// If an entry with the same name exists in the caches, merges bundle assignments
	/// into the cached entry. All bundle IDs from duplicate bundle assignments are merged together.
	/// </summary>
	public void AddOrUpdateResEntry(ResAssetEntry entry, int bundleId)
	{
		ref ResAssetEntry entryRef = ref _resources.GetValueRefOrAddDefault(entry.Name, out bool exists);
		AssetEntry targetEntry;
		if (!exists)
		{
			entryRef = entry;
			targetEntry = entry;

			// Only index by RID if non-zero
			if (entry.ResRid != 0)
			{
				_resRidList.TryAdd(entry.ResRid, entry);
			}
		}
		else
		{
			targetEntry = entryRef;
		}

		// Accumulate bundle ID in temp list - applied after parallel loop completes
		if (!_tempBundleAssignments.TryGetValue(targetEntry, out List<int> bundleDestinations))
		{
			bundleDestinations = [];
			_tempBundleAssignments[targetEntry] = bundleDestinations;
		}

		bundleDestinations.Add(bundleId);
	}

	/// <summary>
	/// Adds or updates a Chunk entry with duplicate detection and metadata merging.
	/// If an entry with the same GUID exists in the caches, merges bundle assignments
	/// into the cached entry. All bundle IDs from duplicate bundle assignments are merged together.
	/// </summary>
	public void AddOrUpdateChunkEntry(ChunkAssetEntry entry, int bundleId)
	{
		// Chunks are matched by GUID, not by name. The first entry seen for a GUID is kept.
		ref ChunkAssetEntry entryRef = ref CollectionsMarshal.GetValueRefOrAddDefault(_chunks, entry.Id, out bool exists);
		AssetEntry targetEntry;
		if (!exists)
		{
			entryRef = entry;
			targetEntry = entry;
		}
		else
		{
			targetEntry = entryRef;
		}

		// Accumulate bundle ID in temp list - applied after parallel loop completes
		if (!_tempBundleAssignments.TryGetValue(targetEntry, out List<int> bundleDestinations))
		{
			bundleDestinations = [];
			_tempBundleAssignments[targetEntry] = bundleDestinations;
		}

		bundleDestinations.Add(bundleId);
	}

	/// <summary>
	/// Raises the <see cref="AssetModified"/> event. Call after modifying an asset entry's properties.
	/// </summary>
	internal void OnAssetModified(object asset, bool transient = false)
	{
		// Raised on the calling thread. Handlers run synchronously before the modify call returns.
		AssetModified?.Invoke(this, new AssetModifiedEventArgs(asset, transient));
	}

	/// <summary>
	/// Indexes all EBX assets by partition GUID.
	/// Reads each asset from CAS in sorted disk order for optimal throughput on both HDD and SSD.
	/// </summary>
	public void IndexEbxAssets(CancellationToken cancellationToken = default)
	{
		ConcurrentDictionary<Guid, EbxAssetEntry> tempEbxEntriesById = new ConcurrentDictionary<Guid, EbxAssetEntry>(Environment.ProcessorCount, _ebxEntries.Count);
		// Sorting by CAS location means each worker's reads mostly move forward through the same
		// files on the shared pooled handles.
		EbxAssetEntry[] ebxSortedByDisk = CasHandlePool.SortByCasLocation(_ebxEntries.Values, static e => e.AssetLocation);

		using CasHandlePool handlePool = new CasHandlePool(FileSystem);

		Parallel.ForEach(ebxSortedByDisk, new ParallelOptions { CancellationToken = cancellationToken }, ebxAssetEntry =>
		{
			try
			{
				AssetLocation location = ebxAssetEntry.AssetLocation;
				using MemoryStream ebxStream = ResourceManager.GetResourceData(handlePool.GetHandle(location), location.Offset, ebxAssetEntry.Size, _recyclableMemoryStreamManager, (int)ebxAssetEntry.OriginalSize);
				EbxPartitionIndexData indexData = BaseEbxPartitionReader.ReadIndexData(ebxStream, FileSystem, GameInfo.FrostbiteVersion);

				// Store the index data directly, removing the need to later iterate over every asset in the manager and deserialize the full EBX files
				ebxAssetEntry.Type = indexData.RootType;
				ebxAssetEntry.PartitionGuid = indexData.PartitionGuid;

				// An empty GUID cannot be used as a key. The entry keeps the type it has already
				// been given, but it is left out of the ID index.
				if (ebxAssetEntry.PartitionGuid == Guid.Empty)
				{
					throw new InvalidDataException($"EBX asset '{ebxAssetEntry.Name}' has an empty partition GUID");
				}

				// Adopt the casing of the root instance name when it matches the asset name.
				if (ebxAssetEntry.Name.Equals(indexData.RootInstanceName, StringComparison.OrdinalIgnoreCase))
				{
					ebxAssetEntry.Name = indexData.RootInstanceName;
				}

				if (indexData.Dependencies.Count > 0)
				{
					Guid[] deps = new Guid[indexData.Dependencies.Count];
					indexData.Dependencies.CopyTo(deps);
					ebxAssetEntry.SetDependencies(deps);
				}

				// Add to temp concurrent dictionary for building partition GUID lookup table
				if (!tempEbxEntriesById.TryAdd(ebxAssetEntry.PartitionGuid, ebxAssetEntry))
				{
					Log.Warning("Duplicate partition GUID {Guid} — '{NewAsset}' collides with '{ExistingAsset}'",
						ebxAssetEntry.PartitionGuid, ebxAssetEntry.Name, tempEbxEntriesById[ebxAssetEntry.PartitionGuid].Name);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Failed to index EBX asset '{AssetName}'", ebxAssetEntry.Name);
			}
		});

		// Copy from concurrent dictionary to regular dictionary
		_ebxEntriesById = new Dictionary<Guid, EbxAssetEntry>(tempEbxEntriesById);
	}

	/// <summary>
	/// Indexes all TypeInfoAsset entries.
	/// Reads them in parallel, then registers each type (enum or struct) with the TypeRegistry.
	/// </summary>
	internal void IndexTypeInfoAssets(CancellationToken cancellationToken = default)
	{
		Type typeInfoAssetType = TypeRegistry.GetClrType("TypeInfoAsset");
		EbxAssetEntry[] typeInfoAssets = CasHandlePool.SortByCasLocation(
			_ebxEntries.Values.Where(e =>
				e.Type is not null &&
				TypeRegistry.IsTypeOrSubclassOf(e.Type, typeInfoAssetType)),
			static e => e.AssetLocation);

		if (typeInfoAssets.Length == 0)
		{
			return;
		}

		long assetReadStart = Stopwatch.GetTimestamp();
		// Results are stored by array position, so the workers never share a slot and no locking
		// is needed.
		object[] primaryInstances = new object[typeInfoAssets.Length];
		Guid[] primaryGuids = new Guid[typeInfoAssets.Length];

		// The scope makes GetEbxPartition read through shared pooled handles rather than opening
		// the CAS file for every asset.
		using (BeginHandlePoolScope())
		{
			Parallel.For(0, typeInfoAssets.Length, new ParallelOptions { CancellationToken = cancellationToken }, i =>
			{
				try
				{
					EbxPartition partition = GetEbxPartition(typeInfoAssets[i]);
					primaryInstances[i] = partition.PrimaryInstance;
					primaryGuids[i] = partition.PrimaryInstanceGuid;
				}
				catch (Exception ex)
				{
					Log.Warning(ex, "Failed to read TypeInfoAsset '{AssetName}'", typeInfoAssets[i].Name);
				}
			});
		}

		// Register all types sequentially — AddTypeInfoAsset mutates shared TypeRegistry state.
		int registered = 0;
		for (int i = 0; i < primaryInstances.Length; i++)
		{
			// Slots for assets that failed to read stay null and are skipped. Types are registered
			// in disk order.
			if (primaryInstances[i] != null)
			{
				TypeRegistry.AddTypeInfoAsset(primaryGuids[i], primaryInstances[i]);
				registered++;
			}
		}

		Log.Information($"Registered {registered} data-defined types in {TextUtils.FormatDuration(Stopwatch.GetElapsedTime(assetReadStart))}");
	}
}
