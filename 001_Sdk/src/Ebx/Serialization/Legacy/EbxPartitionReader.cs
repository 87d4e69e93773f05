/*
 * The reader for the EBX layout used before Frostbite 2020 (the FIFA 21 profile). All little-endian:
 * header: magic (0x0FB2D1CE, or 0x0FB4D1CE which adds the boxed-value count and offset after the
 * partition GUID), absolute string table offset, length from there to the end, import count, u16
 * instance repeater count, u16 exported instance count, u16 unique class count, u16 type count,
 * u16 field count, u16 names length, string table length, array count, payload length, partition
 * GUID; padded to 16. Then the imports (partition GUID, instance GUID), the names (null-terminated,
 * hashed with DJB2), field descriptors (EbxPartitionFieldDescriptor.Read, 16 bytes), type
 * descriptors (name hash, first field, u8 field count, u8 alignment, u16 flags, u16 size, u16
 * secondary size), instance repeaters (u16 type, u16 count); pad 16; array repeaters (offset in
 * the array section, count, type), boxed-value repeaters (12 bytes, not read); pad 16. The string
 * table, the payload, then the array section on a 16-byte boundary. Instances follow each other in
 * repeater order, each on its type's alignment, the exported ones (first) behind their GUID.
 * Pointers are 0 (null), 0x80000000 | import index, or instance index + 1; strings, file refs, type
 * refs and delegates are string table offsets (0xFFFFFFFF for none); an array field holds its
 * array repeater index and its type is an array type whose one field describes the element.
 * Boxed values are not read (they stay null).
 */
using Sdk.Hash;
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Ebx.Serialization.Legacy;

public sealed class EbxPartitionReader : BaseEbxPartitionReader
{
    internal const uint MagicV2 = 0x0FB2D1CE;
    internal const uint MagicV4 = 0x0FB4D1CE;
    internal const uint NoString = 0xFFFFFFFF;

    private readonly Guid _partitionGuid;
    private readonly EbxImportReference[] _imports;
    private readonly HashSet<Guid> _dependencies = [];
    private readonly Dictionary<uint, string> _names = new();
    private readonly EbxPartitionFieldDescriptor[] _fields;
    private readonly EbxPartitionTypeDescriptor[] _types;
    private readonly (uint Offset, uint Count, uint TypeIndex)[] _arrays;
    private readonly List<(int TypeIndex, Guid Guid, long Position)> _instancePlaces = [];
    private readonly long _stringsOffset;
    private readonly long _arraysOffset;

    public EbxPartitionReader(Stream inStream, FileSystem? fs) : base(inStream)
    {
        uint magic = _reader.ReadUInt32LittleEndian();
        if (magic is not (MagicV2 or MagicV4))
            throw new InvalidDataException("Not an EBX partition in the pre-2020 layout");
        _stringsOffset = _reader.ReadUInt32LittleEndian();
        _ = _reader.ReadUInt32LittleEndian(); // length to the end
        uint importCount = _reader.ReadUInt32LittleEndian();
        ushort repeaterCount = _reader.ReadUInt16LittleEndian();
        ushort exportedCount = _reader.ReadUInt16LittleEndian();
        _ = _reader.ReadUInt16LittleEndian(); // unique class count
        ushort typeCount = _reader.ReadUInt16LittleEndian();
        ushort fieldCount = _reader.ReadUInt16LittleEndian();
        ushort namesLength = _reader.ReadUInt16LittleEndian();
        uint stringsLength = _reader.ReadUInt32LittleEndian();
        uint arrayCount = _reader.ReadUInt32LittleEndian();
        uint payloadLength = _reader.ReadUInt32LittleEndian();
        _partitionGuid = ReadGuid();
        uint boxedValueCount = magic == MagicV4 ? _reader.ReadUInt32LittleEndian() : 0;
        if (magic == MagicV4)
            _ = _reader.ReadUInt32LittleEndian(); // boxed value offset
        Pad(16);

        _imports = new EbxImportReference[importCount];
        for (int i = 0; i < importCount; i++)
        {
            _imports[i] = new EbxImportReference { PartitionGuid = ReadGuid(), InstanceGuid = ReadGuid() };
            _dependencies.Add(_imports[i].PartitionGuid);
        }

        long namesEnd = _stream.Position + namesLength;
        while (_stream.Position < namesEnd)
        {
            string name = ReadNullTerminatedString();
            _names.TryAdd(Djb2Hash.HashString32(name), name);
        }

        _stream.Position = namesEnd;
        _fields = new EbxPartitionFieldDescriptor[fieldCount];
        for (int i = 0; i < fieldCount; i++)
        {
            _fields[i] = EbxPartitionFieldDescriptor.Read(_reader);
            _fields[i].Name = _names.GetValueOrDefault(_fields[i].NameHash);
        }

        _types = new EbxPartitionTypeDescriptor[typeCount];
        for (int i = 0; i < typeCount; i++)
        {
            _types[i].NameHash = _reader.ReadUInt32LittleEndian();
            _types[i].FieldIndex = _reader.ReadInt32LittleEndian();
            _types[i].FieldCount = _reader.ReadByte();
            _types[i].Alignment = _reader.ReadByte();
            _types[i].Flags = _reader.ReadUInt16LittleEndian();
            _types[i].InstanceSize = _reader.ReadUInt16LittleEndian();
            _ = _reader.ReadUInt16LittleEndian(); // secondary size
        }

        var repeaters = new (ushort TypeIndex, ushort Count)[repeaterCount];
        for (int i = 0; i < repeaterCount; i++)
            repeaters[i] = (_reader.ReadUInt16LittleEndian(), _reader.ReadUInt16LittleEndian());
        Pad(16);

        _arrays = new (uint, uint, uint)[arrayCount];
        for (int i = 0; i < arrayCount; i++)
            _arrays[i] = (_reader.ReadUInt32LittleEndian(), _reader.ReadUInt32LittleEndian(), _reader.ReadUInt32LittleEndian());
        _stream.Position += boxedValueCount * 12L;

        long payloadOffset = _stringsOffset + stringsLength;
        _arraysOffset = (payloadOffset + payloadLength + 15) & ~15L;
        _stream.Position = payloadOffset;
        foreach ((ushort typeIndex, ushort count) in repeaters)
        {
            for (int i = 0; i < count; i++)
            {
                EbxPartitionTypeDescriptor type = _types[typeIndex];
                _stream.Position = payloadOffset + Align(_stream.Position - payloadOffset, type.Alignment);
                Guid guid = _instancePlaces.Count < exportedCount ? ReadGuid() : Guid.Empty;
                _instancePlaces.Add((typeIndex, guid, _stream.Position));
                _stream.Position += type.InstanceSize;
            }
        }
    }

    internal static EbxPartitionIndexData ReadIndexData(Stream inStream, FileSystem? fs)
    {
        using var reader = new EbxPartitionReader(inStream, fs);
        Guid rootTypeGuid = reader._instancePlaces.Count > 0 ? TypeRegistry.GetType(reader._types[reader._instancePlaces[0].TypeIndex].NameHash)?.Guid ?? Guid.Empty : Guid.Empty;
        return new EbxPartitionIndexData(reader.GetPartitionGuid(), rootTypeGuid, reader.GetRootType(), reader.GetDependencies(), reader.GetRootInstanceName());
    }

    public override Guid GetPartitionGuid() => _partitionGuid;

    public override string GetRootType()
    {
        if (_instancePlaces.Count == 0)
            return null;
        uint nameHash = _types[_instancePlaces[0].TypeIndex].NameHash;
        return TypeRegistry.GetType(nameHash)?.Name ?? _names.GetValueOrDefault(nameHash) ?? $"UnknownEbx_{nameHash:X8}";
    }

    public override HashSet<Guid> GetDependencies() => _dependencies;

    /// <summary>The root instance's Name field (found by the registered type's Name property, else by the hash of "Name").</summary>
    public override string GetRootInstanceName()
    {
        if (_instancePlaces.Count == 0)
            return string.Empty;
        (int typeIndex, _, long position) = _instancePlaces[0];
        uint nameHash = TypeRegistry.GetType(_types[typeIndex].NameHash)?.ClrType?.GetProperty("Name")?.GetNameHash() ?? Djb2Hash.HashString32("Name");
        if (FindField(typeIndex, nameHash) is not { } field || field.Flags.GetTypeCode() != MemberInfoFlags.TypeCode.CString)
            return string.Empty;
        long saved = _stream.Position;
        _stream.Position = position + field.DataOffset;
        string name = ReadString();
        _stream.Position = saved;
        return name;
    }

    private EbxPartitionFieldDescriptor? FindField(int typeIndex, uint nameHash)
    {
        EbxPartitionTypeDescriptor type = _types[typeIndex];
        for (int i = 0; i < type.FieldCount; i++)
        {
            EbxPartitionFieldDescriptor field = _fields[type.FieldIndex + i];
            if (field.NameHash == nameHash)
                return field;
            if (field.Flags.GetTypeCode() == MemberInfoFlags.TypeCode.Void && FindField(field.TypeDescriptorRef, nameHash) is { } inBase)
                return inBase;
        }

        return null;
    }

    protected override void ReadInstancesCore()
    {
        // Every instance is created first, so pointers can reach instances that come later.
        _instances = new List<IEbxInstance>(_instancePlaces.Count);
        _refCounts = new List<int>(_instancePlaces.Count);
        for (int i = 0; i < _instancePlaces.Count; i++)
        {
            (int typeIndex, Guid guid, _) = _instancePlaces[i];
            var instance = TypeRegistry.CreateInstance(_types[typeIndex].NameHash) as IEbxInstance;
            if (instance != null)
                instance.InstanceId = new EbxInstanceId(guid, i, guid != Guid.Empty);
            _instances.Add(instance);
            _refCounts.Add(0);
        }

        for (int i = 0; i < _instancePlaces.Count; i++)
        {
            if (_instances[i] != null)
                ReadType(_instancePlaces[i].TypeIndex, _instances[i], _instancePlaces[i].Position);
        }
    }

    private void ReadType(int typeIndex, object obj, long start)
    {
        EbxPartitionTypeDescriptor type = _types[typeIndex];
        Dictionary<uint, CachedPropertyInfo> properties = GetOrBuildPropertyCache(obj.GetType());
        for (int i = 0; i < type.FieldCount; i++)
        {
            EbxPartitionFieldDescriptor field = _fields[type.FieldIndex + i];
            MemberInfoFlags.TypeCode code = field.Flags.GetTypeCode();
            // A field of type code 0 is the base type, laid out inline from the same start.
            if (code == MemberInfoFlags.TypeCode.Void)
            {
                ReadType(field.TypeDescriptorRef, obj, start);
                continue;
            }

            if (!properties.TryGetValue(field.NameHash, out CachedPropertyInfo prop))
                continue;
            _stream.Position = start + field.DataOffset;
            if (code == MemberInfoFlags.TypeCode.Array)
            {
                prop.SetValue(obj, ReadArray(field, prop));
                continue;
            }

            object value = ReadValue(code, field.TypeDescriptorRef, prop.PropertyType);
            if (prop.IsDelegate)
            {
                var del = (IDelegate)Activator.CreateInstance(prop.PropertyType);
                del.FunctionType = (ITypeInfo)value;
                prop.SetValue(obj, del);
            }
            else if (value != null)
            {
                prop.SetValue(obj, value);
            }
        }
    }

    private System.Collections.IList ReadArray(EbxPartitionFieldDescriptor field, CachedPropertyInfo prop)
    {
        var list = (System.Collections.IList)(prop.CreateInstance?.Invoke() ?? Activator.CreateInstance(prop.PropertyType));
        (uint offset, uint count, _) = _arrays[_reader.ReadUInt32LittleEndian()];
        EbxPartitionFieldDescriptor element = _fields[_types[field.TypeDescriptorRef].FieldIndex];
        MemberInfoFlags.TypeCode code = element.Flags.GetTypeCode();
        int size = code == MemberInfoFlags.TypeCode.Struct ? _types[element.TypeDescriptorRef].InstanceSize : FieldSize(code).Size;
        for (long i = 0; i < count; i++)
        {
            _stream.Position = _arraysOffset + offset + i * size;
            object value = ReadValue(code, element.TypeDescriptorRef, prop.ElementType);
            if (prop.IsElementDelegate)
            {
                var del = (IDelegate)Activator.CreateInstance(prop.ElementType);
                del.FunctionType = (ITypeInfo)value;
                value = del;
            }

            list.Add(value);
        }

        return list;
    }

    private object ReadValue(MemberInfoFlags.TypeCode code, ushort typeIndex, Type? clrType)
    {
        switch (code)
        {
            case MemberInfoFlags.TypeCode.Boolean: return _reader.ReadBoolean();
            case MemberInfoFlags.TypeCode.Int8: return (sbyte)_reader.ReadByte();
            case MemberInfoFlags.TypeCode.UInt8: return _reader.ReadByte();
            case MemberInfoFlags.TypeCode.Int16: return _reader.ReadInt16LittleEndian();
            case MemberInfoFlags.TypeCode.UInt16: return _reader.ReadUInt16LittleEndian();
            case MemberInfoFlags.TypeCode.Int32: return _reader.ReadInt32LittleEndian();
            case MemberInfoFlags.TypeCode.UInt32: return _reader.ReadUInt32LittleEndian();
            case MemberInfoFlags.TypeCode.Int64: return _reader.ReadInt64LittleEndian();
            case MemberInfoFlags.TypeCode.UInt64: return _reader.ReadUInt64LittleEndian();
            case MemberInfoFlags.TypeCode.Float32: return _reader.ReadSingleLittleEndian();
            case MemberInfoFlags.TypeCode.Float64: return _reader.ReadDoubleLittleEndian();
            case MemberInfoFlags.TypeCode.Guid: return ReadGuid();
            case MemberInfoFlags.TypeCode.Sha1: return ReadSha1();
            case MemberInfoFlags.TypeCode.ResourceRef: return new ResourceRef(_reader.ReadUInt64LittleEndian());
            case MemberInfoFlags.TypeCode.String: return ReadFixedSizedString(32);
            case MemberInfoFlags.TypeCode.CString: return ReadString();
            case MemberInfoFlags.TypeCode.FileRef: return new FileRef(ReadString());
            case MemberInfoFlags.TypeCode.TypeRef: return new TypeRef(ReadString());
            case MemberInfoFlags.TypeCode.Delegate: return TypeRegistry.GetType(ReadString());
            case MemberInfoFlags.TypeCode.BoxedValueRef: return new BoxedValueRef();
            case MemberInfoFlags.TypeCode.Enum:
            {
                int value = _reader.ReadInt32LittleEndian();
                return clrType is { IsEnum: true } ? Enum.ToObject(clrType, value) : value;
            }
            case MemberInfoFlags.TypeCode.Class: return ReadPointer();
            case MemberInfoFlags.TypeCode.Struct:
            {
                long start = _stream.Position;
                object value = TypeRegistry.CreateInstance(_types[typeIndex].NameHash);
                if (value != null)
                    ReadType(typeIndex, value, start);
                return value;
            }
            default: throw new InvalidDataException($"Unknown type: {code}");
        }
    }

    private PointerRef ReadPointer()
    {
        uint value = _reader.ReadUInt32LittleEndian();
        if (value == 0)
            return new PointerRef();
        if ((value & 0x80000000) != 0)
            return new PointerRef(_imports[value & 0x7FFFFFFF]);
        int index = (int)value - 1;
        if (_instances[index] == null)
            return new PointerRef();
        _refCounts[index]++;
        return new PointerRef(_instances[index]);
    }

    private string ReadString()
    {
        uint offset = _reader.ReadUInt32LittleEndian();
        if (offset == NoString)
            return string.Empty;
        long saved = _stream.Position;
        _stream.Position = _stringsOffset + offset;
        string value = ReadNullTerminatedString();
        _stream.Position = saved;
        return value;
    }

    private static long Align(long value, int alignment) => alignment <= 1 ? value : (value + alignment - 1) / alignment * alignment;

    /// <summary>The size and alignment of a value of this type code in the pre-2020 layout (structs use their type's).</summary>
    internal static (int Size, int Align) FieldSize(MemberInfoFlags.TypeCode code) => code switch
    {
        MemberInfoFlags.TypeCode.Boolean or MemberInfoFlags.TypeCode.Int8 or MemberInfoFlags.TypeCode.UInt8 => (1, 1),
        MemberInfoFlags.TypeCode.Int16 or MemberInfoFlags.TypeCode.UInt16 => (2, 2),
        MemberInfoFlags.TypeCode.Int64 or MemberInfoFlags.TypeCode.UInt64 or MemberInfoFlags.TypeCode.Float64 or MemberInfoFlags.TypeCode.ResourceRef => (8, 8),
        MemberInfoFlags.TypeCode.Guid => (16, 4),
        MemberInfoFlags.TypeCode.Sha1 => (20, 4),
        MemberInfoFlags.TypeCode.String => (32, 1),
        MemberInfoFlags.TypeCode.BoxedValueRef => (16, 4),
        _ => (4, 4),
    };
}
