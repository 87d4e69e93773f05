/*
 * Common core of the partition readers. The static factories choose the legacy or RIFF subclass
 * from the engine version. ReadPartition runs the subclass's ReadInstancesCore, which fills
 * _instances and _refCounts and the original-data dictionaries. It then drops null slots and moves
 * all of these into the new partition along with the Guid, dependencies and four-character code. A
 * process-wide cache maps each CLR type's name hashes to prebuilt property setters, which
 * subclasses use to assign decoded field values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Sdk.Ebx.Serialization.Legacy;
using Sdk.Ebx.Serialization.Riff;
using Sdk.Games;
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Ebx.Serialization;

/// <summary>
/// Base class for EBX partition readers. Holds the deserialization logic shared
/// by the format-specific readers (RIFF and Legacy/CAS).
/// </summary>
public abstract class BaseEbxPartitionReader : IDisposable
{
    // Caller must dispose
    protected readonly FileReader _reader;
    /// <summary>
    /// This is the same stream _reader wraps. Pad moves its Position directly.
    /// </summary>
    protected readonly Stream _stream;

    // Populated by each reader during ReadInstancesCore()
    // List allows null slots (holes) for instances that failed to load or are unsupported
    protected List<IEbxInstance> _instances = null!;
    /// <summary>
    /// Kept parallel to _instances, with entry i belonging to instance i. ReadPartition removes
    /// from both at the same index, so both lists must have equal length.
    /// </summary>
    protected List<int> _refCounts = null!;

    // Cache of NameHash → CachedPropertyInfo mappings per type
    private static readonly ConcurrentDictionary<Type, Dictionary<uint, CachedPropertyInfo>> _propertyCache = new();

    // Types that get a typed setter - everything else uses the universal fallback
    private static readonly HashSet<Type> _typedSetterTypes = new()
    {
        typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort),
        typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double),
        typeof(Guid), typeof(Sha1Hash), typeof(ResourceRef), typeof(PointerRef)
    };

    /// <summary>
    /// Gets the partition GUID for dependency resolution.
    /// </summary>
    public abstract Guid GetPartitionGuid();

    /// <summary>
    /// Gets the root type name for this partition.
    /// </summary>
    public abstract string GetRootType();

    /// <summary>
    /// Gets the list of partition dependencies.
    /// </summary>
    public abstract HashSet<Guid> GetDependencies();

    /// <summary>
    /// Gets the root instance name.
    /// </summary>
    public abstract string GetRootInstanceName();

    /// <summary>
    /// Reads the partition content. Format-specific implementation.
    /// </summary>
    protected abstract void ReadInstancesCore();

    /// <summary>
    /// Stores Guids of value-type (struct) instances by their field path.
    /// </summary>
    protected readonly Dictionary<string, System.Guid> _boxedValueTypeGuidsByPath = new();

    /// <summary>
    /// Preserves originally decoded strings keyed by file offset.
    /// </summary>
    protected readonly Dictionary<uint, string> _originalStringsByOffset = new();

    /// <summary>
    /// Preserves original field bytes keyed by file offset.
    /// </summary>
    protected readonly Dictionary<uint, byte[]> _originalFieldBytesByOffset = new();

    protected BaseEbxPartitionReader(Stream inStream)
    {
        _stream = inStream;
        _reader = new FileReader(inStream, true);
    }

    /// <summary>
    /// Retrieves or builds cached property info for a given type.
    /// Only properties carrying a NameHashAttribute are included.
    /// </summary>
    protected static Dictionary<uint, CachedPropertyInfo> GetOrBuildPropertyCache(Type type)
    {
        // ConcurrentDictionary.GetOrAdd may run BuildPropertyCache more than once for the same
        // type under concurrent calls. Only one result is stored and returned to everyone.
        return _propertyCache.GetOrAdd(type, BuildPropertyCache);
    }

    private static Dictionary<uint, CachedPropertyInfo> BuildPropertyCache(Type type)
    {
        // Only public instance properties are scanned, so non-public properties never receive
        // setters.
        var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var cache = new Dictionary<uint, CachedPropertyInfo>(props.Length);

        foreach (var prop in props)
        {
            var nameHashAttr = prop.GetCustomAttribute<NameHashAttribute>();
            if (nameHashAttr == null)
                continue;

            uint hash = nameHashAttr.Hash;

            // First property wins for same hash
            if (cache.ContainsKey(hash))
                continue;

            cache[hash] = BuildCachedPropertyInfo(prop);
        }

        return cache;
    }

    /// <summary>
    /// Builds cached info for a single property - extracts type info and creates optimized setter.
    /// </summary>
    protected static CachedPropertyInfo BuildCachedPropertyInfo(PropertyInfo prop)
    {
        var type = prop.PropertyType;
        Type? elementType = null;
        // This flag covers the property type itself. For a List of delegates, IsElementDelegate is
        // set instead.
        bool isDelegate = typeof(IDelegate).IsAssignableFrom(type);
        bool isElementDelegate = false;
        Func<object>? createInstance = null;

        // Handle List<T> properties - extract element type and check for delegate elements
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            elementType = type.GetGenericArguments()[0];
            isElementDelegate = typeof(IDelegate).IsAssignableFrom(elementType);
            createInstance = PropertyAccessor.CreateFactory(type);
        }

        // Treat enums as int.
        // Only typed setters for types we actually handle; everything else uses the universal fallback.
        Type? typedSetterType = type.IsEnum ? typeof(int) : (_typedSetterTypes.Contains(type) ? type : null);

        // SetValue is always built. TypedSetter exists only for the listed primitives and for
        // enums, which are set through int. A string property, for example, has a null TypedSetter
        // and must use SetValue.
        return new CachedPropertyInfo
        {
            Property = prop,
            PropertyType = type,
            ElementType = elementType,
            IsDelegate = isDelegate,
            IsElementDelegate = isElementDelegate,
            SetValue = PropertyAccessor.CreateSetter(prop),
            TypedSetter = typedSetterType == null ? null : PropertyAccessor.CreateTypedSetter(prop, typedSetterType),
            CreateInstance = createInstance
        };
    }

    /// <summary>
    /// Reads the EBX file index to obtain partition metadata without deserializing any instance data.
    /// </summary>
    /// <param name="inStream">The partition file stream.</param>
    /// <param name="fs">Optional file system.</param>
    /// <param name="frostbiteVersion">The detected Frostbite engine version for the game.</param>
    /// <returns>Lightweight partition index metadata.</returns>
    public static EbxPartitionIndexData ReadIndexData(Stream inStream, FileSystem? fs, Version frostbiteVersion)
    {
        // Versions below V2020_0 use the legacy reader, and that version or newer uses RIFF. This
        // is the same threshold CreateReader uses, so index data and full reads agree on format.
        return frostbiteVersion < FrostbiteVersions.V2020_0
            ? EbxPartitionReader.ReadIndexData(inStream, fs) // Legacy CAS format
            : EbxPartitionImageReader.ReadIndexData(inStream, fs); // RIFF format
    }

    /// <summary>
    /// Factory method that creates the appropriate reader subclass based on the engine version.
    /// Pre-2020 games use the Legacy/CAS format, 2020+ games use the RIFF format.
    /// </summary>
    /// <param name="inStream">Stream positioned at the start of an EBX file.</param>
    /// <param name="fs">Optional file system.</param>
    /// <param name="frostbiteVersion">The detected Frostbite engine version for the game.</param>
    /// <returns>A reader of the appropriate subclass type, ready to call ReadPartition().</returns>
    public static BaseEbxPartitionReader CreateReader(Stream inStream, FileSystem? fs, Version frostbiteVersion)
    {
        // The threshold matches ReadIndexData. The caller owns the stream and disposes the
        // returned reader.
        return frostbiteVersion < FrostbiteVersions.V2020_0
            ? new EbxPartitionReader(inStream, fs) // Legacy CAS format
            : new EbxPartitionImageReader(inStream, fs, frostbiteVersion); // RIFF format
    }

    /// <summary>
    /// Reads the partition completely and returns an EbxPartition.
    /// Instances that failed to load are removed.
    /// </summary>
    public T ReadPartition<T>() where T : EbxPartition, new()
    {
        var partition = new T();

        // Format-specific deserialization
        ReadInstancesCore();

        // Remove instances that failed to load before handing them to the partition.
        for (int i = _instances.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps RemoveAt from shifting slots not yet visited. For example,
            // holes at 1 and 3 of 5 remove 3 then 1, leaving 3 instances.
            if (_instances[i] == null)
            {
                _instances.RemoveAt(i);
                _refCounts.RemoveAt(i);
            }
        }

        // Extract header info
        partition._partitionGuid = GetPartitionGuid();
        // The lists and dictionaries are handed over without copying, so the partition and this
        // reader share them afterwards.
        partition._instances = _instances;
        partition._refCounts = _refCounts;

        // Extract dependencies
        partition._dependencies = GetDependencies();
        partition._boxedValueTypeGuids = _boxedValueTypeGuidsByPath;

        partition._riffFourCc = GetRiffFourCc();

        partition._originalStringsByOffset = _originalStringsByOffset;
        partition._originalFieldBytesByOffset = _originalFieldBytesByOffset;

        return partition;
    }

    /// <summary>
    /// Gets the RIFF magic number for this partition format.
    /// </summary>
    public virtual uint GetRiffFourCc() => 0x00584245; // "EBX\0"

    /// <summary>
    /// Gets the original (TypeGuid, Signature) pairs read from the raw file.
    /// </summary>
    public virtual Dictionary<uint, (Guid TypeGuid, uint Signature)> GetOriginalTypeSignatures()
    {
        // The base returns a new empty dictionary on every call.
        return new Dictionary<uint, (Guid, uint)>();
    }

    /// <summary>
    /// Aligns stream position to the specified boundary.
    /// </summary>
    /// <param name="alignment">Alignment boundary (must be power of 2).</param>
    protected void Pad(int alignment)
    {
        // Rounds up with a mask. Position 13 with alignment 4 gives (13+3)&~3 = 16, and position
        // 16 stays 16.
        long pos = (_stream.Position + alignment - 1) & ~(alignment - 1);
        _stream.Position = pos;
    }

    /// <summary>
    /// Reads a 16-byte GUID.
    /// </summary>
    protected Guid ReadGuid()
    {
        // These helpers all read through _reader, so they advance the same position as the
        // subclass's own reads.
        return _reader.ReadGuid();
    }

    /// <summary>
    /// Reads a null-terminated C-string.
    /// </summary>
    protected string ReadNullTerminatedString()
    {
        return _reader.ReadNullTerminatedString();
    }

    /// <summary>
    /// Reads a fixed-size string.
    /// </summary>
    protected string ReadFixedSizedString(int size)
    {
        return _reader.ReadSizedString(size);
    }

    /// <summary>
    /// Reads a 20-byte SHA1 hash.
    /// </summary>
    protected Sha1Hash ReadSha1()
    {
        return _reader.ReadSha1Hash();
    }

    /// <summary>
    /// Disposes resources used by this reader.
    /// </summary>
    public void Dispose()
    {
        // Only the FileReader is disposed here; _stream is not disposed by this method.
        _reader.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cached property info extracted from NameHashAttribute for efficient
    /// delegate invocation during EBX deserialization.
    /// </summary>
    protected sealed class CachedPropertyInfo
    {
        /// <summary>
        /// One per property with a name hash, shared through the static cache by all readers.
        /// TypedSetter is an untyped Delegate, so callers must cast it to the setter for the
        /// matching type, which is int for enums.
        /// </summary>
        public required PropertyInfo Property { get; init; }
        public required Type PropertyType { get; init; }

        // For List<T> properties - caches the element type T
        public Type? ElementType { get; init; }

        // Cached type checks (avoid repeated IsAssignableFrom calls)
        public bool IsDelegate { get; init; }        // typeof(IDelegate).IsAssignableFrom(PropertyType)
        public bool IsElementDelegate { get; init; } // typeof(IDelegate).IsAssignableFrom(ElementType)

        // Cached universal setter delegate
        public required Action<object, object?> SetValue { get; init; }

        // Cached typed setter delegate (avoids boxing for value type primitives)
        public Delegate? TypedSetter { get; init; }

        // Cached factory for List<T> creation
        public Func<object>? CreateInstance { get; init; } // e.g. () => new List<double>()
    }
}
