/*
 * Parses one or two RIFF-wrapped type description files into process-wide tables that only grow by
 * appending, so every index a later file stores is shifted past the entries already loaded.
 * Initialize reads the base file and then the patch file once, under a lock. Read merges types
 * that share a GUID and signature, rebases field and type indices, and fills a trie that maps runs
 * of path steps to hashes. The Get and TryGet methods look up these tables, and Reset empties them
 * so Initialize can load again.
 */
using System.Runtime.CompilerServices;
using Sdk.IO;
using Sdk.Ebx.Serialization.Legacy;
using Lock = System.Threading.Lock;

namespace Sdk.Ebx.Serialization.Riff;

internal static class EbxSharedTypeDescriptorTable
{
	private static readonly Lock _lock = new Lock();
	/// <summary>
	/// Maps a (GUID, signature) pair to the index of the first type descriptor loaded with that
	/// key; later duplicates resolve to that same index.
	/// </summary>
	private static readonly Dictionary<(Guid, uint), int> _mapping = new Dictionary<(Guid, uint), int>();
	/// <summary>
	/// Keeps the signature last read for each GUID, so a patch entry replaces the base entry.
	/// </summary>
	private static readonly Dictionary<Guid, uint> _signatureByGuid = new Dictionary<Guid, uint>();
	private static readonly List<EbxPartitionFieldDescriptor> _fieldDescriptors = new List<EbxPartitionFieldDescriptor>();
	private static readonly List<EbxPartitionTypeDescriptor> _typeDescriptors = new List<EbxPartitionTypeDescriptor>();
	private static readonly PathHashTrieNode _pathHashTrieRoot = new PathHashTrieNode();
	private static bool _isInitialized;
	private static bool _pathHashTrieBuilt;

	public static void Initialize(FileSystem? fs)
	{
		// Quick exit before taking the lock; the check is repeated inside so two callers never
		// both read the files. Without a file system there is nothing to read yet.
		if (_isInitialized || fs == null)
		{
			return;
		}
		Lock.Scope scope = _lock.EnterScope();
		try
		{
			if (!_isInitialized)
			{
				// The base file is read before the patch, so the patch's indices land after the
				// base entries and its duplicate keys resolve to base types.
				if (fs.HasInitFsFile("SharedTypeDescriptors.ebx"))
				{
					Read(fs.GetInitFsFile("SharedTypeDescriptors.ebx")!);
				}
				if (fs.HasInitFsFile("SharedTypeDescriptors_patch.ebx"))
				{
					Read(fs.GetInitFsFile("SharedTypeDescriptors_patch.ebx")!);
				}
				_isInitialized = true;
			}
		}
		finally
		{
			scope.Dispose();
		}
	}

	private static void Read(byte[] file)
	{
		using MemoryStream memoryStream = new MemoryStream(file);
		using FileReader fileReader = new FileReader(memoryStream, false, false);
		// Rejects the input unless the first tag is the one the exception names; the value after
		// it is read and ignored.
		if (fileReader.ReadUInt32LittleEndian() != RiffStream.RiffFourCc)
		{
			throw new InvalidDataException("Not a valid RIFF format");
		}
		fileReader.ReadUInt32LittleEndian();
		if (fileReader.ReadUInt32LittleEndian() != 1415070277)
		{
			throw new InvalidDataException("Not a valid EBXT chunk");
		}
		// hasTrailingValue records which of the two reflection chunk kinds was found; only the second
		// has a trailing value, read at the end of this method.
		uint reflectionTag = fileReader.ReadUInt32LittleEndian();
		bool hasTrailingValue;
		switch (reflectionTag)
		{
		case 1279673682u:
			hasTrailingValue = false;
			break;
		case 843859538u:
			hasTrailingValue = true;
			break;
		default:
			throw new InvalidDataException("Expected REFL or RFL2 chunk");
		}
		fileReader.ReadUInt32LittleEndian();
		// These counts are taken before this file's entries are appended; every index the file
		// stores is local and gets shifted by them.
		int fieldBase = _fieldDescriptors.Count;
		int typeBase = _typeDescriptors.Count;
		int keyCount = fileReader.ReadInt32LittleEndian();
		// Maps a local type index whose key was already known to the global index of the earlier
		// type. Example: with 100 types loaded, local 3 with a new key becomes 103, while local 3
		// whose key sits at 7 maps to 7.
		Dictionary<int, int> earlierTypeIndex = new Dictionary<int, int>();
		for (int i = 0; i < keyCount; i++)
		{
			Guid guid = fileReader.ReadGuid(Endian.Little);
			uint signature = fileReader.ReadUInt32LittleEndian();
			(Guid, uint) key = (guid, signature);
			if (!_mapping.TryAdd(key, i + typeBase))
			{
				earlierTypeIndex.Add(i, _mapping[key]);
			}
			_signatureByGuid[guid] = signature;
		}
		int typeCount = fileReader.ReadInt32LittleEndian();
		_typeDescriptors.Capacity = typeCount + _typeDescriptors.Count;
		for (int j = 0; j < typeCount; j++)
		{
			EbxPartitionTypeDescriptor type = new EbxPartitionTypeDescriptor
			{
				NameHash = fileReader.ReadUInt32LittleEndian(),
				FieldIndex = fileReader.ReadInt32LittleEndian() + fieldBase,
				FieldCount = fileReader.ReadUInt16LittleEndian(),
				Flags = (Sdk.Reflection.MemberInfoFlags)fileReader.ReadUInt16LittleEndian(),
				InstanceSize = fileReader.ReadUInt16LittleEndian(),
				Alignment = fileReader.ReadUInt16LittleEndian()
			};
			// Every type record is appended, duplicates included, so the position of local type j
			// stays at j + typeBase.
			_typeDescriptors.Add(type);
		}
		int fieldCount = fileReader.ReadInt32LittleEndian();
		_fieldDescriptors.Capacity = fieldCount + _fieldDescriptors.Count;
		for (int k = 0; k < fieldCount; k++)
		{
			EbxPartitionFieldDescriptor field = new EbxPartitionFieldDescriptor
			{
				NameHash = fileReader.ReadUInt32LittleEndian(),
				DataOffset = fileReader.ReadUInt32LittleEndian(),
				Flags = (Sdk.Reflection.MemberInfoFlags)fileReader.ReadUInt16LittleEndian(),
				TypeDescriptorRef = fileReader.ReadUInt16LittleEndian()
			};
			// ushort.MaxValue means the field has no type reference and is kept unchanged; any
			// other value goes to the earlier duplicate or is shifted by typeBase.
			if (field.TypeDescriptorRef != ushort.MaxValue)
			{
				if (earlierTypeIndex.TryGetValue(field.TypeDescriptorRef, out var earlierIndex))
				{
					field.TypeDescriptorRef = (ushort)earlierIndex;
				}
				else
				{
					field.TypeDescriptorRef += (ushort)typeBase;
				}
			}
			_fieldDescriptors.Add(field);
		}
		// Each record names a hash and a run of Count consecutive path steps starting at
		// RangeStart.
		int runCount = fileReader.ReadInt32LittleEndian();
		(uint Hash, int Count, uint RangeStart)[] runs = new(uint, int, uint)[runCount];
		for (int l = 0; l < runCount; l++)
		{
			uint hash = fileReader.ReadUInt32LittleEndian();
			int runLength = fileReader.ReadInt32LittleEndian();
			uint rangeStart = fileReader.ReadUInt32LittleEndian();
			runs[l] = (hash, runLength, rangeStart);
		}
		int stepCount = fileReader.ReadInt32LittleEndian();
		int stepBase = 0;
		var pathSubpaths = new PathHashStep[stepCount];
		for (int m = 0; m < stepCount; m++)
		{
			uint fieldOrString = fileReader.ReadUInt32LittleEndian();
			int storedTypeIndex = fileReader.ReadInt32LittleEndian();
			int typeIndex = storedTypeIndex;
			// Only values inside this file's type table are remapped; anything else, such as a
			// negative value, is stored unchanged.
			if (storedTypeIndex >= 0 && storedTypeIndex < keyCount)
			{
				typeIndex = (earlierTypeIndex.TryGetValue(storedTypeIndex, out var earlierIndex) ? earlierIndex : (storedTypeIndex + typeBase));
			}
			pathSubpaths[m] = new PathHashStep(fieldOrString, typeIndex);
		}
		foreach (var record in runs)
		{
			uint inHash = record.Hash;
			int inCount = record.Count;
			uint inRangeStart = record.RangeStart;
			// Empty runs and runs that would reach past the step array are skipped, so one bad
			// record does not stop the rest of the load.
			if (inCount <= 0 || inRangeStart > int.MaxValue)
			{
				continue;
			}
			int start = (int)inRangeStart + stepBase;
			if ((uint)start >= (uint)pathSubpaths.Length || (uint)(start + inCount) > (uint)pathSubpaths.Length)
			{
				continue;
			}
			PathHashTrieNode pathHashTrieNode = _pathHashTrieRoot;
			for (int k = 0; k < inCount; k++)
			{
				var step = pathSubpaths[start + k];
				var stepKey = (step.FieldOrString, step.TypeIndex);
				if (!pathHashTrieNode.Children.TryGetValue(stepKey, out var child))
				{
					child = new PathHashTrieNode();
					pathHashTrieNode.Children.Add(stepKey, child);
				}
				pathHashTrieNode = child;
			}
			// When two runs describe the same path, the hash loaded first is kept.
			if (!pathHashTrieNode.HasValue)
			{
				pathHashTrieNode.HasValue = true;
				pathHashTrieNode.Value = inHash;
			}
		}
		_pathHashTrieBuilt = true;
		if (hasTrailingValue)
		{
			fileReader.ReadInt32LittleEndian();
		}
	}

	/// <summary>
	/// Empties every table and clears both flags under the lock, so the next Initialize reads the
	/// files again.
	/// </summary>
	public static void Reset()
	{
		Lock.Scope scope = _lock.EnterScope();
		try
		{
			_mapping.Clear();
			_signatureByGuid.Clear();
			_fieldDescriptors.Clear();
			_typeDescriptors.Clear();
			_pathHashTrieRoot.Children.Clear();
			_pathHashTrieRoot.HasValue = false;
			_pathHashTrieRoot.Value = 0u;
			_pathHashTrieBuilt = false;
			_isInitialized = false;
		}
		finally
		{
			scope.Dispose();
		}
	}

	/// <summary>
	/// Throws KeyNotFoundException if the pair was never loaded; TryGetTypeDescriptorIndex is the
	/// form that does not throw.
	/// </summary>
	public static EbxPartitionTypeDescriptor GetTypeDescriptor(Guid inGuid, uint inSignature)
	{
		// Writers may add types while others read, so lookups share the table's lock.
		using Lock.Scope scope = _lock.EnterScope();
		return _typeDescriptors[_mapping[(inGuid, inSignature)]];
	}

	public static EbxPartitionTypeDescriptor GetTypeDescriptor(ushort inIndex)
	{
		using Lock.Scope scope = _lock.EnterScope();
		return _typeDescriptors[inIndex];
	}

	public static EbxPartitionFieldDescriptor GetFieldDescriptor(int inIndex)
	{
		using Lock.Scope scope = _lock.EnterScope();
		return _fieldDescriptors[inIndex];
	}

	/// <summary>
	/// Appends a type laid out by the writer (and its fields) unless the (GUID, signature) pair is
	/// already known, and returns the pair's type index.
	/// </summary>
	public static int AddType(Guid guid, uint signature, EbxPartitionTypeDescriptor type, IReadOnlyList<EbxPartitionFieldDescriptor> fields)
	{
		using Lock.Scope scope = _lock.EnterScope();
		if (_mapping.TryGetValue((guid, signature), out int existing))
		{
			return existing;
		}
		type.FieldIndex = _fieldDescriptors.Count;
		_fieldDescriptors.AddRange(fields);
		_typeDescriptors.Add(type);
		_mapping[(guid, signature)] = _typeDescriptors.Count - 1;
		_signatureByGuid[guid] = signature;
		return _typeDescriptors.Count - 1;
	}

	public static bool TryGetSignatureForGuid(Guid inGuid, out uint outSignature)
	{
		using Lock.Scope scope = _lock.EnterScope();
		if (_signatureByGuid.TryGetValue(inGuid, out var value))
		{
			outSignature = value;
			return true;
		}
		outSignature = 0u;
		return false;
	}

	public static bool TryGetTypeDescriptorIndex(Guid inGuid, uint inSignature, out int outIndex)
	{
		using Lock.Scope scope = _lock.EnterScope();
		return _mapping.TryGetValue((inGuid, inSignature), out outIndex);
	}

	/// <summary>
	/// Walks the trie one step at a time. The whole path must match a stored run, since a node
	/// reached by only part of a run holds no value.
	/// </summary>
	public static bool TryGetPathHash(ReadOnlySpan<PathHashStep> path, out uint outHash)
	{
		if (!_pathHashTrieBuilt)
		{
			outHash = 0u;
			return false;
		}
		PathHashTrieNode pathHashTrieNode = _pathHashTrieRoot;
		for (int i = 0; i < path.Length; i++)
		{
			PathHashStep pathHashStep = path[i];
			if (!pathHashTrieNode.Children.TryGetValue((pathHashStep.FieldOrString, pathHashStep.TypeIndex), out var value))
			{
				outHash = 0u;
				return false;
			}
			pathHashTrieNode = value;
		}
		if (pathHashTrieNode.HasValue)
		{
			outHash = pathHashTrieNode.Value;
			return true;
		}
		outHash = 0u;
		return false;
	}

	internal readonly struct PathHashStep
	{
		public PathHashStep(uint fieldOrString, int typeIndex)
		{
			FieldOrString = fieldOrString;
			TypeIndex = typeIndex;
		}

		public uint FieldOrString { get; }

		public int TypeIndex { get; }
	}

	private sealed class PathHashTrieNode
	{
		/// <summary>
		/// HasValue tells a stored hash of zero apart from a node that ends no run.
		/// </summary>
		public bool HasValue;
		public uint Value;
		public readonly Dictionary<(uint, int), PathHashTrieNode> Children = new Dictionary<(uint, int), PathHashTrieNode>();
	}
}
