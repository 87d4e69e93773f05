/*
 * Parses a RIFF-framed EBX partition into SDK instance objects. The constructor checks the form
 * type and reads the data, fixup and boxed-value chunks, keeping the payload start and building a
 * type resolver from the fixup's type GUIDs and signatures. ReadInstancesCore creates every
 * instance first and fills their fields in a second, sequential pass, so pointer fields can
 * resolve to instances stored later in the payload. ReadType walks each type descriptor's fields
 * and sends arrays, nested types, boxed values, pointers, strings and scalars through typed fast
 * paths or boxed fallbacks. For fields with no matching SDK property, it keeps the raw bytes or
 * strings keyed by payload offset. ReadIndexData is a separate static scan that pulls header-level
 * partition data without building a reader.
 */
using System.Collections.Concurrent;
using Sdk.Collections;
using Sdk.Games;
using Sdk.IO;
using Sdk.Reflection;
using Sdk.Ebx.Serialization.Legacy;

namespace Sdk.Ebx.Serialization.Riff;

public sealed class EbxPartitionImageReader : BaseEbxPartitionReader
{
    private const uint EbxFourCc = 0x00584245;             // "EBX\0"
    private const uint EbxSharedFourCc = 0x53584245;       // "EBXS"
    private const uint DataChunkFourCc = 0x44584245;       // "EBXD"
    private const uint FixupChunkFourCc = 0x58494645;      // "EFIX"
    private const uint BoxedValueChunkFourCc = 0x58584245; // "EBXX"
    /// <summary>
    /// Top bit of a TypeRef or delegate flags word; when set, the low 31 bits carry member flags
    /// for a primitive type instead of a type index.
    /// </summary>
    private const uint IsPrimitiveTypeFlag = 0x80000000;
    private const uint PrimitiveTypeFlagsMask = 0x7FFFFFFF;

    /// <summary>
    /// Absolute stream position where the data chunk's payload starts. Instance offsets, pointer
    /// targets and boxed-value keys are relative to it.
    /// </summary>
    private long _payloadOffset;
    /// <summary>
    /// Set by ReadFixupChunk. Almost every other member reads from it, so the fixup chunk must be
    /// processed before the type resolver is built or any instance is read.
    /// </summary>
    private EbxFixup _fixup;
    private readonly EbxPartitionTypeResolver _typeResolver;
    private readonly Version _frostbiteVersion;
    private readonly uint _riffFourCc;

    /// <summary>
    /// Descriptors from the boxed-value chunk, keyed by their payload-relative offset.
    /// ReadBoxedValueRef looks them up by the offset its field points at.
    /// </summary>
    private readonly Dictionary<uint, EbxAllocDescriptor> _boxedValues = new();
    /// <summary>
    /// Names of the instance type and the nested properties currently being read. Enumerated in
    /// reverse, it forms the dotted path under which external boxed pointer types are recorded.
    /// </summary>
    private readonly Stack<string> _pathStack = new();
    /// <summary>
    /// Decoded C strings keyed by absolute stream position, so strings that several fields share
    /// are read only once per reader.
    /// </summary>
    private readonly Dictionary<long, string> _stringCache = new();

    /// <summary>
    /// Resolves the runtime SDK type for a Guid+signature pair, falling back to the
    /// shared type descriptor table when the registry has no entry for the guid.
    /// </summary>
    private static ITypeInfo ResolveTypeInfo(Guid guid, uint signature)
    {
        // Tries the registry by GUID first. Only when that fails does it consult the shared
        // descriptor table, which needs both the GUID and the signature.
        var result = TypeRegistry.GetType(guid);

        if (result == null)
        {
            try
            {
                var desc = EbxSharedTypeDescriptorTable.GetTypeDescriptor(guid, signature);
                // The shared descriptor gives only a name hash, so a second registry lookup turns
                // it into a type. This can still give null if the registry has no type with that
                // hash.
                result = TypeRegistry.GetType(desc.NameHash);
            }
            catch (KeyNotFoundException)
            {
                // No shared descriptor knows this guid; leave unresolved.
            }
        }

        return result;
    }

    public EbxPartitionImageReader(Stream inStream, FileSystem fs, Version frostbiteVersion) : base(inStream)
    {
        _frostbiteVersion = frostbiteVersion;
        // Must run before any chunk is read. Type resolution later falls back to this shared
        // table.
        EbxSharedTypeDescriptorTable.Initialize(fs);

        var riffStream = new RiffStream(_stream);
        riffStream.ReadHeader(out var fourcc, out var size);

        // Both the plain and the shared EBX form types are accepted. Any other RIFF form is
        // rejected before chunks are read.
        if (fourcc is not (EbxFourCc or EbxSharedFourCc))
            throw new InvalidDataException("Not a valid EBX chunk");

        _riffFourCc = fourcc;

        // ProcessChunk picks the handler by chunk tag, so the file's chunk order decides which of
        // these calls fills _fixup. Chunks with other tags are passed over without effect.
        riffStream.ReadNextChunk(ref size, ProcessChunk);
        riffStream.ReadNextChunk(ref size, ProcessChunk);

        // Built between the second and third chunk reads because it needs the fixup's type GUIDs
        // and signatures. The fixup chunk therefore has to be among the first two chunks.
        _typeResolver = new EbxPartitionTypeResolver(_fixup.TypeInfoGuids, _fixup.Signatures);

        riffStream.ReadNextChunk(ref size, ProcessChunk);
    }

    private void ProcessChunk(Stream inStream, uint inFourCc, uint inSize)
    {
        switch (inFourCc)
        {
            case DataChunkFourCc:
                ReadDataChunk(inStream);
                break;
            case FixupChunkFourCc:
                ReadFixupChunk(inStream, inSize);
                break;
            case BoxedValueChunkFourCc:
                ReadBoxedValueAndArrayChunk(inStream);
                break;
        }
    }

    private void ReadDataChunk(Stream inStream)
    {
        // Pad(16) runs before the position is taken, so _payloadOffset is the position after
        // padding, not the chunk's first byte.
        Pad(16);
        _payloadOffset = inStream.Position;
    }

    private void ReadFixupChunk(Stream inStream, uint chunkSize)
    {
        // The fixup layout is version dependent. The reader's Frostbite version is compared with
        // 2021.0 to pick the format.
        var isV2021OrNewer = _frostbiteVersion >= FrostbiteVersions.V2021_0;
        // Passes the chunk's end so the fixup parser knows where the chunk stops.
        var endOffset = inStream.Position + chunkSize;
        _fixup = EbxFixup.Read(_reader, isV2021OrNewer, endOffset);
    }

    private void ReadBoxedValueAndArrayChunk(Stream inStream)
    {
        // The first count is for 16-byte entries that are checked against the remaining length and
        // then skipped whole.
        var skippedEntryCount = CheckCount(_reader.ReadInt32LittleEndian(), 16, inStream);
        var allocCount = _reader.ReadInt32LittleEndian();

        inStream.Position += skippedEntryCount * 16L;
        // The alloc count is checked only after the seek, so it is measured against the bytes that
        // really remain for 16-byte descriptors.
        CheckCount(allocCount, 16, inStream);
        _boxedValues.EnsureCapacity(allocCount);

        for (var i = 0; i < allocCount; i++)
        {
            // Each descriptor is 16 bytes: 4 for offset, 4 for element count, 4 for path hash, 2
            // for type flags and 2 for type id.
            var desc = new EbxAllocDescriptor
            {
                Offset = _reader.ReadUInt32LittleEndian(),
                ElementCount = _reader.ReadInt32LittleEndian(),
                PathHash = _reader.ReadUInt32LittleEndian(),
                TypeFlags = new MemberInfoFlags(_reader.ReadUInt16LittleEndian()),
                TypeId = _reader.ReadUInt16LittleEndian()
            };

            // Dictionary.Add throws on a repeated offset, so two descriptors at the same payload
            // offset stop the read.
            _boxedValues.Add(desc.Offset, desc);
        }
    }

    public override Dictionary<uint, (Guid, uint)> GetOriginalTypeSignatures()
    {
        // Pairs GUIDs and signatures by index, up to the shorter list. Types that do not resolve
        // are left out, and a later index with the same name hash overwrites an earlier one.
        var count = Math.Min(_fixup.TypeInfoGuids.Count, _fixup.Signatures.Count);
        var result = new Dictionary<uint, (Guid, uint)>(count);

        for (var i = 0; i < count; i++)
        {
            var typeInfo = ResolveTypeInfo(i);
            if (typeInfo != null)
                result[typeInfo.NameHash] = (_fixup.TypeInfoGuids[i], _fixup.Signatures[i]);
        }

        return result;
    }

    public override Guid GetPartitionGuid()
    {
        return _fixup.PartitionGuid;
    }

    public override uint GetRiffFourCc()
    {
        return _riffFourCc;
    }

    public override string GetRootType()
    {
        // The root is taken to be the first instance. Its leading ushort is an index into the
        // fixup's type tables.
        _stream.Position = _payloadOffset + _fixup.InstanceOffsets[0];
        var typeRef = _reader.ReadUInt16LittleEndian();
        // When no type resolves, the name is built from the GUID in "N" format (32 hex digits, no
        // hyphens) so it stays unique.
        return ResolveTypeInfo(typeRef)?.Name ?? $"UnknownEbx_{_fixup.TypeInfoGuids[typeRef]:N}";
    }

    public override HashSet<Guid> GetDependencies()
    {
        return _fixup.Dependencies;
    }

    public override string GetRootInstanceName()
    {
        // The current position is saved and restored, so this can be called between other reads
        // without moving the stream.
        var originalPosition = _stream.Position;
        _stream.Position = _payloadOffset + _fixup.StringTableOffset;
        var result = ReadNullTerminatedString();
        _stream.Position = originalPosition;
        return result;
    }

    /// <summary>
    /// Reads the partition guid, root type name, dependencies and root instance name
    /// of a partition without reading its instances.
    /// </summary>
    internal static EbxPartitionIndexData ReadIndexData(Stream stream, FileSystem fs)
    {
        EbxSharedTypeDescriptorTable.Initialize(fs);

        // leaveOpen keeps the caller's stream usable after the reader is disposed.
        using var reader = new FileReader(stream, false, leaveOpen: true);

        // riff::EbxHeader
        reader.ReadUInt32LittleEndian(); // "RIFF"
        reader.ReadUInt32LittleEndian(); // RIFF size
        reader.ReadUInt32LittleEndian(); // form type ("EBX\0" or "EBXS")
        reader.ReadUInt32LittleEndian(); // "EBXD" chunk tag
        // Size of the EBX data chunk. It is used only to step over that chunk to the fixup chunk
        // that follows.
        var chunkSize = reader.ReadUInt32LittleEndian();

        var sizeOffset = stream.Position;
        reader.Pad(16);
        var dataStartOffset = stream.Position;
        // RIFF chunks are padded to an even size, so the size is rounded up. For example,
        // chunkSize 0x13 becomes 0x14, and the seek lands 0x14 bytes past the size field.
        stream.Position = sizeOffset + ((chunkSize + 1) & ~1);

        // riff::FixupChunk
        reader.ReadUInt32LittleEndian(); // totalPartitionCount
        reader.ReadUInt32LittleEndian(); // dependentPartitionCount
        var partitionGuid = reader.ReadGuid(Endian.Little);

        // Each type GUID takes 16 bytes, so the count may not exceed the remaining length divided
        // by 16.
        var typeInfoCount = CheckCount(reader.ReadInt32LittleEndian(), 16, stream);
        var typeInfoGuids = new Guid[typeInfoCount];

        for (var i = 0; i < typeInfoCount; i++)
            typeInfoGuids[i] = reader.ReadGuid(Endian.Little);

        // Signatures are 4 bytes each and are checked the same way.
        var signatureCount = CheckCount(reader.ReadInt32LittleEndian(), 4, stream);
        var signatures = new uint[signatureCount];

        for (var i = 0; i < signatureCount; i++)
            signatures[i] = reader.ReadUInt32LittleEndian();

        stream.Position += 4; // typeGuidCount

        // The first value after this count is kept as the string table offset. The remaining
        // chunkCount - 1 four-byte values are skipped below.
        var chunkCount = reader.ReadInt32LittleEndian();
        var stringTableOffset = reader.ReadUInt32LittleEndian();

        if (chunkCount > 1)
            stream.Position += (chunkCount - 1) * 4L;

        // Each of these index tables is a count followed by that many 4-byte entries, and all are
        // skipped. Only the dependency table between them is parsed.
        var indexCount = reader.ReadInt32LittleEndian();
        stream.Position += indexCount * 4L;

        indexCount = reader.ReadInt32LittleEndian();
        stream.Position += indexCount * 4L;

        var dependencyCount = reader.ReadInt32LittleEndian();
        var dependencies = EbxImportReference.ReadDependencies(reader, dependencyCount);

        indexCount = reader.ReadInt32LittleEndian();
        stream.Position += indexCount * 4L;

        indexCount = reader.ReadInt32LittleEndian();
        stream.Position += indexCount * 4L;
        // The two connection counts are 4 bytes each; both are passed over with no entries read.
        stream.Position += 8; // eventConnectionIndexCount + propertyConnectionIndexCount

        var rootInstanceNameOffset = reader.ReadUInt32LittleEndian();

        // The ushort read here is treated as an index into the type GUID array, so the root type
        // is taken from this position in the data chunk.
        stream.Position = dataStartOffset + stringTableOffset;
        var typeDescriptorRef = reader.ReadUInt16LittleEndian();

        var typeInfoGuid = typeInfoGuids[typeDescriptorRef];
        // If the index is past the signature list, it tries the shared table's known signature for
        // the GUID and uses 0 when none exists.
        var signature = typeDescriptorRef < signatures.Length
            ? signatures[typeDescriptorRef]
            : EbxSharedTypeDescriptorTable.TryGetSignatureForGuid(typeInfoGuid, out var known) ? known : 0;
        // Name resolution falls through three steps: the normal type lookup, then a fixed
        // GUID-to-name override, then an "UnknownEbx_" name built from the GUID.
        var managedTypeName = ResolveTypeInfo(typeInfoGuid, signature)?.Name
            ?? ResolveIndexTypeNameOverride(typeInfoGuid)
            ?? $"UnknownEbx_{typeInfoGuid:N}";

        stream.Position = dataStartOffset + rootInstanceNameOffset;
        var rootInstanceName = reader.ReadNullTerminatedString();

        return new EbxPartitionIndexData(partitionGuid, typeInfoGuid, managedTypeName, dependencies, rootInstanceName);
    }

    /// <summary>
    /// Rejects negative counts and counts whose elements could not fit in the bytes left. For
    /// example, with 100 bytes left and 16-byte elements, the largest accepted count is 6.
    /// </summary>
    private static int CheckCount(int count, long elementSize, Stream stream)
    {
        if (count < 0 || count > (stream.Length - stream.Position) / elementSize)
            throw new InvalidDataException($"Invalid element count: {count}");
        return count;
    }

    private static string ResolveIndexTypeNameOverride(Guid guid)
    {
        return guid == new Guid("e39ea887-300d-121e-7062-8b7d6162047a") ? "TextureAsset" : null;
    }

    /// <summary>
    /// Index-based lookup for a live reader. The registry is tried by GUID first, then the
    /// partition's own type resolver supplies a name hash for a second registry lookup.
    /// </summary>
    private ITypeInfo ResolveTypeInfo(int index)
    {
        var guid = _fixup.TypeInfoGuids[index];
        var result = TypeRegistry.GetType(guid);

        if (result == null)
        {
            result = TypeRegistry.GetType(_typeResolver.ResolveType(index).NameHash);
        }

        return result;
    }

    /// <summary>
    /// Static, so each list factory is built once per element type and shared by every reader and
    /// thread. That is why a ConcurrentDictionary is used.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Func<object>> _boxedListFactories = new();

    protected override void ReadInstancesCore()
    {
        // Two passes are needed. All instances must exist before any field is read, because
        // ReadPointerRef indexes _instances by target offset, and the target may come later than
        // the pointer.
        var instanceCount = _fixup.InstanceOffsets.Count;
        var typeIndices = new int[instanceCount];

        _instances = new List<IEbxInstance>(instanceCount);
        _refCounts = new List<int>(instanceCount);

        for (var i = 0; i < instanceCount; i++)
        {
            // The first pass seeks to each instance's recorded offset only to read its leading
            // type index. An instance whose type does not resolve stays null.
            _stream.Position = _payloadOffset + _fixup.InstanceOffsets[i];
            var typeRef = _reader.ReadUInt16LittleEndian();
            typeIndices[i] = typeRef;

            var typeInfo = ResolveTypeInfo(typeRef);
            _instances.Add((IEbxInstance)(typeInfo != null ? TypeRegistry.CreateInstance(typeInfo.Guid) : null));
            _refCounts.Add(0);
        }

        // The second pass reads straight through from the payload start. It relies on ReadType
        // leaving the stream at the end of each instance rather than seeking to InstanceOffsets
        // again.
        _stream.Position = _payloadOffset;

        for (var i = 0; i < _fixup.InstanceOffsets.Count; i++)
        {
            var typeDescriptor = _typeResolver.ResolveType(typeIndices[i]);
            Pad(typeDescriptor.Alignment);

            // Only the first ExportedInstanceCount instances carry a GUID before their data. The
            // others get Guid.Empty and are identified by index.
            var isExported = i < _fixup.ExportedInstanceCount;
            var guid = isExported ? ReadGuid() : Guid.Empty;

            var instance = _instances[i];
            if (instance != null)
                instance.InstanceId = new EbxInstanceId(guid, i, isExported);

            _pathStack.Clear();
            // Resets the path for each instance, starting from the SDK type name or "Unknown" when
            // the instance could not be created.
            _pathStack.Push(instance?.GetType().Name ?? "Unknown");

            ReadType(typeDescriptor, instance, _stream.Position);
            _pathStack.Pop();
        }
    }

    private void ReadType(EbxPartitionTypeDescriptor inTypeDescriptor, object obj, long inStartOffset)
    {
        // Instances with no SDK type are not parsed. The stream is moved past their fixed size and
        // padded to their alignment so the next instance starts in the right place.
        if (obj == null)
        {
            _stream.Position = inStartOffset + inTypeDescriptor.InstanceSize;
            Pad(inTypeDescriptor.Alignment);
            return;
        }

        var propertyMap = GetOrBuildPropertyCache(obj.GetType());

        for (var i = 0; i < inTypeDescriptor.FieldCount; i++)
        {
            // A type's fields are a contiguous run in the shared field table, starting at
            // FieldIndex.
            var fieldDescriptor = EbxPartitionTypeResolver.ResolveField(inTypeDescriptor.FieldIndex + i);

            // Properties are matched by field name hash. A missing entry leaves prop null, and the
            // field is then read but not assigned.
            propertyMap.TryGetValue(fieldDescriptor.NameHash, out var prop);

            // Each field is read from its own offset inside the instance, so the order of fields
            // does not depend on the order of the stream.
            _stream.Position = inStartOffset + fieldDescriptor.DataOffset;

            var type = fieldDescriptor.Flags.GetTypeCode();

            if (fieldDescriptor.Flags.GetTypeCategory() == MemberInfoFlags.TypeCategory.Array)
            {
                if (prop == null)
                {
                    // With no property to fill, the array is still walked so nested reads
                    // (strings, pointers, structs) take effect, and every element is dropped.
                    ReadArray(fieldDescriptor, _ => { });
                    continue;
                }

                // A new list is put on the property before it is filled, so the filled object
                // holds that exact list instance.
                var freshList = (System.Collections.IList)(prop.CreateInstance?.Invoke() ?? Activator.CreateInstance(prop.PropertyType));
                prop.SetValue(obj, freshList);

                // The primitive fast path is tried only for non-delegate elements. When it returns
                // false it has not moved the stream, so the generic ReadArray can start from the
                // same field.
                if (prop.IsElementDelegate || !TryReadPrimitiveArray(type, freshList))
                {
                    bool isElementDelegate = prop.IsElementDelegate;
                    var elementType = prop.ElementType;
                    ReadArray(fieldDescriptor, val =>
                    {
                        // Delegate element values arrive as type infos and are wrapped in a new
                        // delegate object. Null values for other elements are skipped, not added.
                        if (isElementDelegate)
                        {
                            var del = (IDelegate)Activator.CreateInstance(elementType);
                            del.FunctionType = (ITypeInfo)val;
                            val = del;
                        }
                        else if (val == null)
                        {
                            return;
                        }

                        freshList.Add(val);
                    });
                }
            }
            else if ((ushort)type == 0)
            {
                // A type code of 0 means the field refers to another type descriptor. That type's
                // fields are read into the same object at the same start offset.
                ReadType(EbxPartitionTypeResolver.ResolveTypeFromField(fieldDescriptor.TypeDescriptorRef), obj, inStartOffset);
            }
            else
            {
                var hasExternalFix = false;

                // A property name is pushed only when boxed values exist and the field is a mapped
                // BoxedValueRef or struct, so nested boxed pointers get a dotted path. A pushed
                // name always has prop non-null and so is popped below.
                if (_boxedValues.Count > 0 && prop != null &&
                    (type == MemberInfoFlags.TypeCode.BoxedValueRef || type == MemberInfoFlags.TypeCode.Struct))
                {
                    _pathStack.Push(prop.Property.Name);

                    hasExternalFix = true;
                }

                if (prop == null)
                {
                    // Values of unmapped fields are keyed by their payload-relative offset. TryAdd
                    // keeps the first value stored for an offset.
                    var storedOffset = (uint)(_stream.Position - _payloadOffset);

                    switch (fieldDescriptor.Flags.GetTypeCode())
                    {
                        case MemberInfoFlags.TypeCode.CString:
                        case MemberInfoFlags.TypeCode.FileRef:
                        {
                            // The 8-byte value is a string offset relative to this field. It is
                            // resolved by ReadCString and stored as text.
                            var stringOffset = _reader.ReadInt64LittleEndian();
                            var value = ReadCString(stringOffset);
                            _originalStringsByOffset.TryAdd(storedOffset, value);
                            break;
                        }
                        case MemberInfoFlags.TypeCode.Guid:
                        {
                            var bytes = _reader.ReadBytes(16);
                            _originalFieldBytesByOffset.TryAdd(storedOffset, bytes);
                            break;
                        }
                        case MemberInfoFlags.TypeCode.String:
                        case MemberInfoFlags.TypeCode.Enum:
                        case MemberInfoFlags.TypeCode.Boolean:
                        case MemberInfoFlags.TypeCode.Int8:
                        case MemberInfoFlags.TypeCode.UInt8:
                        case MemberInfoFlags.TypeCode.Int16:
                        case MemberInfoFlags.TypeCode.UInt16:
                        case MemberInfoFlags.TypeCode.Int32:
                        case MemberInfoFlags.TypeCode.UInt32:
                        case MemberInfoFlags.TypeCode.Int64:
                        case MemberInfoFlags.TypeCode.UInt64:
                        case MemberInfoFlags.TypeCode.Float32:
                        case MemberInfoFlags.TypeCode.Float64:
                        case MemberInfoFlags.TypeCode.Sha1:
                        {
                            // Fixed widths of the raw bytes kept for unmapped scalars. For
                            // example, an Enum keeps 4 bytes and a fixed-size String keeps 32.
                            var rawSize = fieldDescriptor.Flags.GetTypeCode() switch
                            {
                                MemberInfoFlags.TypeCode.Boolean or MemberInfoFlags.TypeCode.Int8 or MemberInfoFlags.TypeCode.UInt8 => 1,
                                MemberInfoFlags.TypeCode.Int16 or MemberInfoFlags.TypeCode.UInt16 => 2,
                                MemberInfoFlags.TypeCode.Enum or MemberInfoFlags.TypeCode.Int32 or MemberInfoFlags.TypeCode.UInt32 or MemberInfoFlags.TypeCode.Float32 => 4,
                                MemberInfoFlags.TypeCode.Int64 or MemberInfoFlags.TypeCode.UInt64 or MemberInfoFlags.TypeCode.Float64 => 8,
                                MemberInfoFlags.TypeCode.Sha1 => 20,
                                MemberInfoFlags.TypeCode.String => 32, // FixedSizedString32
                                _ => 0
                            };

                            if (rawSize > 0)
                            {
                                var rawBytes = _reader.ReadBytes(rawSize);
                                _originalFieldBytesByOffset.TryAdd(storedOffset, rawBytes);
                            }
                            else
                            {
                                ReadField(fieldDescriptor);
                            }

                            break;
                        }
                        default:
                            // Other unmapped kinds are read normally so the stream and any shared
                            // state advance, but the value is dropped.
                            ReadField(fieldDescriptor);
                            break;
                    }
                    continue;
                }

                // Primitive scalars: Read directly from stream into typed action, skipping boxing via IComplexInstance.SetField
                if (!TryReadScalarTyped(type, obj, prop))
                {
                    // Fallback when no typed setter matches: the value is read boxed, wrapped as a
                    // delegate when needed, and set by reflection. Null values leave the property
                    // unchanged.
                    var value = ReadField(fieldDescriptor);

                    if (prop.IsDelegate)
                    {
                        var del = (IDelegate)Activator.CreateInstance(prop.PropertyType);
                        del.FunctionType = (ITypeInfo)value;
                        prop.SetValue(obj, del);
                    }
                    else if (value != null)
                    {
                        try
                        {
                            prop.SetValue(obj, value);
                        }
                        catch (InvalidCastException ex)
                        {
                            // A type mismatch between the EBX field and the SDK property is
                            // reported with the field name, its hash, the EBX type and both CLR
                            // types.
                            throw new InvalidDataException(
                                $"EBX field '{prop.Property.Name}' (0x{fieldDescriptor.NameHash:X8}) is {type}, but SDK property '{obj.GetType().FullName}' expects {prop.PropertyType.FullName}.",
                                ex);
                        }
                    }
                }

                if (hasExternalFix)
                    _pathStack.Pop();
            }
        }

        // Leaves the stream at the end of the type whatever fields were read. Callers such as
        // ReadInstancesCore depend on this.
        _stream.Position = inStartOffset + inTypeDescriptor.InstanceSize;
    }

    private object ReadField(EbxPartitionFieldDescriptor inFieldDescriptor)
    {
        if (inFieldDescriptor.Flags.GetTypeCode() == MemberInfoFlags.TypeCode.Struct)
        {
            // Inline structs are resolved through the static field-type lookup, padded to their
            // alignment, created by name hash and then filled recursively at the current position.
            var typeDescriptor = EbxPartitionTypeResolver.ResolveTypeFromField(inFieldDescriptor.TypeDescriptorRef);
            Pad(typeDescriptor.Alignment);

            var structObj = TypeRegistry.CreateInstance(typeDescriptor.NameHash);

            ReadType(typeDescriptor, structObj, _stream.Position);
            return structObj;
        }

        return SharedReadField(inFieldDescriptor.Flags.GetTypeCode());
    }

    /// <summary>
    /// Inline scalar read for primitive types, bypassing double IComplexInstance.SetField and EbxUtils.Convert on hot paths.
    /// </summary>
    private bool TryReadScalarTyped(MemberInfoFlags.TypeCode inType, object obj, CachedPropertyInfo prop)
    {
        // The fast path applies only when the cached setter is the exact Action type for the code.
        // For example, an Int32 field with a long property returns false and is read by the boxed
        // path.
        var typedSetter = prop.TypedSetter;

        switch (inType)
        {
            case MemberInfoFlags.TypeCode.Boolean:
                if (typedSetter is Action<object, bool> boolSetter) { boolSetter(obj, _reader.ReadBoolean()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int8:
                if (typedSetter is Action<object, sbyte> sbyteSetter) { sbyteSetter(obj, (sbyte)_reader.ReadByte()); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt8:
                if (typedSetter is Action<object, byte> byteSetter) { byteSetter(obj, _reader.ReadByte()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int16:
                if (typedSetter is Action<object, short> shortSetter) { shortSetter(obj, _reader.ReadInt16LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt16:
                if (typedSetter is Action<object, ushort> ushortSetter) { ushortSetter(obj, _reader.ReadUInt16LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int32:
                if (typedSetter is Action<object, int> intSetter) { intSetter(obj, _reader.ReadInt32LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt32:
                if (typedSetter is Action<object, uint> uintSetter) { uintSetter(obj, _reader.ReadUInt32LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int64:
                if (typedSetter is Action<object, long> longSetter) { longSetter(obj, _reader.ReadInt64LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt64:
                if (typedSetter is Action<object, ulong> ulongSetter) { ulongSetter(obj, _reader.ReadUInt64LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Float32:
                if (typedSetter is Action<object, float> floatSetter) { floatSetter(obj, _reader.ReadSingleLittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Float64:
                if (typedSetter is Action<object, double> doubleSetter) { doubleSetter(obj, _reader.ReadDoubleLittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Guid:
                if (typedSetter is Action<object, Guid> guidSetter) { guidSetter(obj, ReadGuid()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Sha1:
                if (typedSetter is Action<object, Sha1Hash> sha1Setter) { sha1Setter(obj, ReadSha1()); return true; }
                break;
            case MemberInfoFlags.TypeCode.ResourceRef:
                if (typedSetter is Action<object, ResourceRef> resourceRefSetter) { resourceRefSetter(obj, new ResourceRef(_reader.ReadUInt64LittleEndian())); return true; }
                break;
            case MemberInfoFlags.TypeCode.Enum:
                if (typedSetter is Action<object, int> enumSetter) { enumSetter(obj, _reader.ReadInt32LittleEndian()); return true; }
                break;
            case MemberInfoFlags.TypeCode.Class:
                if (typedSetter is Action<object, PointerRef> pointerRefSetter) { pointerRefSetter(obj, ReadPointerRef()); return true; }
                break;
        }
        return false;
    }

    /// <summary>
    /// Reads one value of the given type code at the current position and returns it boxed. Arrays
    /// and DbObject fields are rejected because they have no single-value reading here.
    /// </summary>
    private object SharedReadField(MemberInfoFlags.TypeCode inType)
    {
        switch (inType)
        {
            case MemberInfoFlags.TypeCode.Boolean:       return _reader.ReadBoolean();
            case MemberInfoFlags.TypeCode.Int8:          return (sbyte)_reader.ReadByte();
            case MemberInfoFlags.TypeCode.UInt8:         return _reader.ReadByte();
            case MemberInfoFlags.TypeCode.Int16:         return _reader.ReadInt16LittleEndian();
            case MemberInfoFlags.TypeCode.UInt16:        return _reader.ReadUInt16LittleEndian();
            case MemberInfoFlags.TypeCode.Int32:         return _reader.ReadInt32LittleEndian();
            case MemberInfoFlags.TypeCode.UInt32:        return _reader.ReadUInt32LittleEndian();
            case MemberInfoFlags.TypeCode.Int64:         return _reader.ReadInt64LittleEndian();
            case MemberInfoFlags.TypeCode.UInt64:        return _reader.ReadUInt64LittleEndian();
            case MemberInfoFlags.TypeCode.Float32:       return _reader.ReadSingleLittleEndian();
            case MemberInfoFlags.TypeCode.Float64:       return _reader.ReadDoubleLittleEndian();
            case MemberInfoFlags.TypeCode.Guid:          return ReadGuid();
            case MemberInfoFlags.TypeCode.ResourceRef:   return new ResourceRef(_reader.ReadUInt64LittleEndian());
            case MemberInfoFlags.TypeCode.Sha1:          return ReadSha1();
            case MemberInfoFlags.TypeCode.String:        return ReadFixedSizedString(32);
            case MemberInfoFlags.TypeCode.CString:       return ReadCString(_reader.ReadInt64LittleEndian());
            case MemberInfoFlags.TypeCode.FileRef:       return ReadFileRef();
            case MemberInfoFlags.TypeCode.Delegate:      return ReadDelegate();
            case MemberInfoFlags.TypeCode.TypeRef:       return ReadTypeRef();
            case MemberInfoFlags.TypeCode.BoxedValueRef: return ReadBoxedValueRef();
            case MemberInfoFlags.TypeCode.Enum:          return _reader.ReadInt32LittleEndian();
            case MemberInfoFlags.TypeCode.Class:         return ReadPointerRef();
            case MemberInfoFlags.TypeCode.Array:         throw new InvalidDataException("Array should be handled separately");
            case MemberInfoFlags.TypeCode.DbObject:      throw new InvalidDataException("DbObject not supported");
            default:                                     throw new InvalidDataException($"Unknown type: {inType}");
        }
    }

    /// <summary>
    /// Reads each element with the field's own descriptor and hands it to inAddFunc. The stream
    /// then goes back to just after the array's offset field so the caller's next read is not
    /// affected.
    /// </summary>
    private void ReadArray(EbxPartitionFieldDescriptor inFieldDescriptor, Action<object> inAddFunc)
    {
        (int count, long EndPosition) = BeginArray();

        for (var i = 0; i < count; i++)
        {
            inAddFunc(ReadField(inFieldDescriptor));
        }

        _stream.Position = EndPosition;
    }

    /// <summary>
    ///  Reads the relative offset of the array data, seeks to the element count stored
    ///  just before that data and returns the count along with the position right after
    ///  the offset field, so callers can restore it after iterating.
    /// </summary>
    private (int count, long endPosition) BeginArray()
    {
        // The value read is a signed offset from the field's start. For example, for a field at
        // 0x100 holding 0x40, reading leaves the stream at 0x104, the seek goes to 0x13C, the
        // count is read there, and elements start at 0x140.
        var totalByteLength = _reader.ReadInt32LittleEndian();
        var endPosition = _stream.Position;
        _stream.Position += totalByteLength - 8;
        return (CheckCount(_reader.ReadInt32LittleEndian(), 1, _stream), endPosition);
    }

    /// <summary>
    /// Fills <paramref name="list"/> from a single array header, reading each element with
    /// <paramref name="readElement"/> instead of going through the value-boxing fallback.
    /// Capacity is pre-reserved so <see cref="List{T}"/> never reallocates mid-fill.
    /// </summary>
    private void FillArray<T>(ICollection<T> list, Func<T> readElement)
    {
        (int count, long endPosition) = BeginArray();

        // Only a concrete List<T> can reserve capacity. Other ICollection<T> types are filled
        // without it.
        if (list is List<T> typedList)
            typedList.EnsureCapacity(count);

        for (var j = 0; j < count; j++)
            list.Add(readElement());

        _stream.Position = endPosition;
    }

    /// <summary>
    /// Matches the field's type code to the list's generic element type. For example, Int32 data
    /// fills an ICollection&lt;int&gt;. BeginArray runs only after a match, so a false result
    /// leaves the stream where it was.
    /// </summary>
    private bool TryReadPrimitiveArray(MemberInfoFlags.TypeCode elementType, System.Collections.IList freshList)
    {
        switch (elementType)
        {
            case MemberInfoFlags.TypeCode.Boolean:
                if (freshList is ICollection<bool> boolList) { FillArray(boolList, _reader.ReadBoolean); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int8:
                if (freshList is ICollection<sbyte> sbyteList) { FillArray(sbyteList, () => (sbyte)_reader.ReadByte()); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt8:
                if (freshList is ICollection<byte> byteList) { FillArray(byteList, _reader.ReadByte); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int16:
                if (freshList is ICollection<short> shortList) { FillArray(shortList, _reader.ReadInt16LittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt16:
                if (freshList is ICollection<ushort> ushortList) { FillArray(ushortList, _reader.ReadUInt16LittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int32:
                if (freshList is ICollection<int> intList) { FillArray(intList, _reader.ReadInt32LittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt32:
                if (freshList is ICollection<uint> uintList) { FillArray(uintList, _reader.ReadUInt32LittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.Int64:
                if (freshList is ICollection<long> longList) { FillArray(longList, _reader.ReadInt64LittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.UInt64:
                if (freshList is ICollection<ulong> ulongList) { FillArray(ulongList, _reader.ReadUInt64LittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.Float32:
                if (freshList is ICollection<float> floatList) { FillArray(floatList, _reader.ReadSingleLittleEndian); return true; }
                break;
            case MemberInfoFlags.TypeCode.Float64:
                if (freshList is ICollection<double> doubleList) { FillArray(doubleList, _reader.ReadDoubleLittleEndian); return true; }
                break;
        }

        return false;
    }

    private string ReadCString(long offset)
    {
        // An offset of -1 stands for an empty string, and no read takes place.
        if (offset == -1)
            return string.Empty;

        var originalPosition = _stream.Position;
        // The offset was just read as 8 bytes, so subtracting 8 rebases it on the field's start.
        // For example, a field at 0x200 holding 0x30 gives 0x230.
        var absolutePosition = originalPosition + offset - 8;

        if (_stringCache.TryGetValue(absolutePosition, out var cachedString))
            return cachedString;

        _stream.Position = absolutePosition;
        var result = ReadNullTerminatedString();
        _stream.Position = originalPosition;

        _stringCache[absolutePosition] = result;
        
        return result;
    }

    private FileRef ReadFileRef()
    {
        var path = ReadCString(_reader.ReadInt64LittleEndian());
        return new FileRef(path);
    }

    private PointerRef ReadPointerRef()
    {
        // Read offset (8 bytes)
        var fieldOffset = _reader.ReadInt64LittleEndian();

        if (fieldOffset == 0) return new PointerRef();

        // An odd value is an import. The import index is the value shifted right by one, so a
        // value of 5 refers to Imports[2].
        if ((fieldOffset & 1) == 1)
        {
            var importIndex = (int)(fieldOffset >> 1);
            return new PointerRef(_fixup.Imports[importIndex]);
        }
        else
        {
            // Even offsets point inside this payload and are relative to the field itself. The
            // target is turned into a payload-relative offset to look up the instance index.
            var fieldPos = _stream.Position - 8; // position of the offset field itself
            var target = fieldPos + fieldOffset;
            var relative = (uint)(target - _payloadOffset);
            var resolvedIndex = _fixup.InstanceIndexByOffset[relative];
            var resolvedInstance = _instances[resolvedIndex];

            if (resolvedInstance != null)
            {
                // References to each resolved instance are counted. Targets that could not be
                // created give an empty PointerRef and are not counted.
                _refCounts[resolvedIndex]++;
                return new PointerRef(resolvedInstance);
            }
            else
            {
                return new PointerRef();
            }
        }
    }

    private TypeRef ReadTypeRef()
    {
        var flags = _reader.ReadUInt32LittleEndian();
        // A TypeRef field is 8 bytes: 4 bytes of flags and 4 bytes of padding.
        _stream.Position += 4; // skip padding

        // flags:
        // 0x0 -> typeRef = null
        // 0x80XXXXXX -> typeFlags = flags & ~0x80000000
        // otherwise -> typeIndex = flags >> 2
        if (flags == 0)
            return new TypeRef();

        var isPrimitive = (flags & IsPrimitiveTypeFlag) != 0;

        if (isPrimitive)
        {
            var typeFlags = flags & PrimitiveTypeFlagsMask;
            return new TypeRef(GetPrimitiveTypeFromFlags(new MemberInfoFlags((ushort)typeFlags)), typeFlags);
        }
        else
        {
            // Non-primitive flags hold the type index shifted left by two. For example, flags 0x14
            // give index 5.
            var typeIndex = (int)(flags >>> 2);
            return new TypeRef(ResolveTypeInfo(typeIndex));
        }
    }

    /// <summary>
    /// Delegates use the same 8-byte encoding as TypeRef but return only the type info, or null
    /// when the flags are 0.
    /// </summary>
    private ITypeInfo ReadDelegate()
    {
        var flags = _reader.ReadUInt32LittleEndian();
        _stream.Position += 4; // skip padding

        // flags:
        // 0x0 -> typeRef = null
        // 0x80XXXXXX -> typeFlags = flags & ~0x80000000
        // otherwise -> typeIndex = flags >> 2
        if (flags == 0)
            return null;

        var isPrimitive = (flags & IsPrimitiveTypeFlag) != 0;

        if (isPrimitive)
        {
            var typeFlags = flags & PrimitiveTypeFlagsMask;
            return GetPrimitiveTypeFromFlags(new MemberInfoFlags((ushort)typeFlags));
        }
        else
        {
            var typeIndex = (int)(flags >>> 2);
            return ResolveTypeInfo(typeIndex);
        }
    }

    private BoxedValueRef ReadBoxedValueRef()
    {
        // The boxed-value field is 16 bytes: an 8-byte TypeRef, a 4-byte size and 4 bytes of
        // padding.
        var typeRef = ReadTypeRef();
        var size = _reader.ReadInt32LittleEndian();
        _stream.Position += 4; // skip padding

        if (typeRef.IsNull()) return new BoxedValueRef();

        var endPos = _stream.Position;
        // The size is an offset from the size field, and endPos sits 8 bytes past that field.
        // Adding size - 8 lands on the boxed data, which must match a descriptor from the
        // boxed-value chunk.
        _stream.Position += size - 8L;

        object value = null;

        var desc = _boxedValues[(uint)(_stream.Position - _payloadOffset)];

        if (desc.TypeFlags.GetTypeCategory() == MemberInfoFlags.TypeCategory.Array)
        {
            // The element type comes from the primitive type code, then the TypeRef's CLR type,
            // then object. A List<X> wrapper is unwrapped because each element read is an X.
            var elemType = PrimitiveTypes.GetClrType(desc.TypeFlags.GetTypeCode()) ?? typeRef.ClrType ?? typeof(object);

            // When the declared CLR type is a List<X> wrapper (common for arrays in boxed refs),
            // the actual element reads are for the inner X type.
            if (elemType.IsGenericType && elemType.GetGenericTypeDefinition() == typeof(List<>))
                elemType = elemType.GetGenericArguments()[0];

            // Cache list factories to avoid repeated MakeGenericType + Activator.CreateInstance per array
            value = _boxedListFactories.GetOrAdd(elemType, et => PropertyAccessor.CreateFactory(typeof(List<>).MakeGenericType(et)))();

            bool isElementDelegate = typeof(IDelegate).IsAssignableFrom(elemType);
            var capturedElemType = elemType;

            // Delegate elements are wrapped from the type info read for them. Null non-delegate
            // elements are skipped.
            ReadBoxedArray(desc.TypeFlags.GetTypeCode(), desc.TypeId, val =>
            {
                if (isElementDelegate)
                {
                    var del = (IDelegate)Activator.CreateInstance(capturedElemType);
                    del.FunctionType = (ITypeInfo)val;
                    val = del;
                }
                else if (val == null)
                {
                    return;
                }

                ((System.Collections.IList)value)?.Add(val);
            });
        }
        else if (desc.TypeFlags.GetTypeCode() == MemberInfoFlags.TypeCode.Enum)
        {
            var intVal = ReadBoxedField(desc.TypeFlags.GetTypeCode(), desc.TypeId);
            // The stored int is turned into the enum type named by the TypeRef.
            value = Enum.ToObject(typeRef.ClrType!, intVal);
        }
        else
        {
            var clrType = typeRef.ClrType;
            var isDelegate = clrType != null && typeof(IDelegate).IsAssignableFrom(clrType);
            var unwrappedVal = ReadBoxedField(desc.TypeFlags.GetTypeCode(), desc.TypeId);

            if (isDelegate)
            {
                var del = (IDelegate)Activator.CreateInstance(clrType);
                del.FunctionType = (ITypeInfo)unwrappedVal;
                value = del;
            }
            else if (unwrappedVal != null)
            {
                value = unwrappedVal;
            }
        }

        // Whatever was read, the stream goes back to just past the 16-byte field.
        _stream.Position = endPos;

        // For a boxed class pointer to an import, the TypeRef's GUID is recorded under the dotted
        // property path. For example, pushes "Foo" then "Bar" give "Foo.Bar"; TryAdd keeps the
        // first GUID for a path.
        if (desc.TypeFlags.GetTypeCode() == MemberInfoFlags.TypeCode.Class && value is PointerRef ptrRef)
        {
            if (ptrRef.Type == PointerRefType.External && typeRef.Guid != Guid.Empty)
            {
                var path = string.Join(".", _pathStack.Reverse());
                _boxedValueTypeGuidsByPath.TryAdd(path, typeRef.Guid);
            }
        }

        return new BoxedValueRef(value, desc.TypeFlags, typeRef);
    }

    private object ReadBoxedField(MemberInfoFlags.TypeCode inType, int inTypeDescriptorRef)
    {
        if (inType == MemberInfoFlags.TypeCode.Struct)
        {
            // Unlike ReadField, boxed structs are resolved through this partition's type resolver
            // using the descriptor's type id.
            var typeDescriptor = _typeResolver.ResolveType(inTypeDescriptorRef);
            Pad(typeDescriptor.Alignment);

            var structObj = TypeRegistry.CreateInstance(typeDescriptor.NameHash);

            ReadType(typeDescriptor, structObj, _stream.Position);
            return structObj;
        }

        return SharedReadField(inType);
    }

    private void ReadBoxedArray(MemberInfoFlags.TypeCode inType, int inTypeDescriptorRef, Action<object> inAddFunc)
    {
        // Uses the same relative-offset layout as BeginArray: seek to the count just before the
        // data, read each element, then go back to just after the offset field.
        var totalByteLength = _reader.ReadInt32LittleEndian();
        var endPosition = _stream.Position;
        _stream.Position += totalByteLength - 8;
        var arrayCount = CheckCount(_reader.ReadInt32LittleEndian(), 1, _stream);

        for (var j = 0; j < arrayCount; j++)
        {
            inAddFunc(ReadBoxedField(inType, inTypeDescriptorRef));
        }

        _stream.Position = endPosition;
    }

    private static SdkTypeInfo GetPrimitiveTypeFromFlags(MemberInfoFlags inFlags)
    {
        // Unknown primitive codes throw instead of giving a placeholder type.
        var elementType = PrimitiveTypes.GetClrType(inFlags.GetTypeCode())
            ?? throw new NotImplementedException($"Unknown primitive type: {inFlags.GetTypeCode()}");

        // Array-category flags describe a List of the element type. Other flags describe the
        // element type itself.
        if (inFlags.GetTypeCategory() != MemberInfoFlags.TypeCategory.Array)
        {
            return new SdkTypeInfo(elementType);
        }

        return new SdkTypeInfo(typeof(List<>).MakeGenericType(elementType));
    }
}
