/*
 * Writes a partition in the pre-2020 layout that EbxPartitionReader reads (described at its top),
 * with the 0x0FB4D1CE magic and no boxed values. Each CLR type is laid out from its [NameHash]
 * properties in declaration order, each at its natural alignment; a list gets an array type whose
 * one field describes the element. Exported instances (with a GUID) come first; strings are
 * pooled in the string table and array data goes to the array section.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using Sdk.Hash;
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Ebx.Serialization.Legacy;

public sealed class EbxPartitionWriter : BaseEbxPartitionWriter
{
    private readonly List<EbxPartitionTypeDescriptor> _types = [];
    private readonly List<EbxPartitionFieldDescriptor> _fields = [];
    private readonly Dictionary<Type, int> _typeIndexByClr = new();
    private readonly Dictionary<Type, int> _arrayTypeIndexByElement = new();
    private readonly List<string> _names = [];
    private readonly List<EbxImportReference> _imports = [];
    private readonly Dictionary<IEbxInstance, int> _instanceIndex = new(ReferenceEqualityComparer.Instance);
    private readonly MemoryStream _strings = new();
    private readonly Dictionary<string, uint> _stringOffsets = new();
    private readonly MemoryStream _arrayData = new();
    private readonly List<(uint Offset, uint Count, uint TypeIndex)> _arrays = [];

    public EbxPartitionWriter(Stream outStream, bool leaveOpen) : base(outStream, leaveOpen)
    {
    }

    public override void WritePartition(EbxPartition partition)
    {
        ArgumentNullException.ThrowIfNull(partition);
        IEbxInstance[] instances = partition.Instances.Where(i => i.InstanceId.InstanceGuid != Guid.Empty)
            .Concat(partition.Instances.Where(i => i.InstanceId.InstanceGuid == Guid.Empty)).ToArray();
        int exportedCount = instances.Count(i => i.InstanceId.InstanceGuid != Guid.Empty);
        for (int i = 0; i < instances.Length; i++)
            _instanceIndex[instances[i]] = i;

        var repeaters = new List<(ushort TypeIndex, ushort Count)>();
        var payload = new MemoryStream();
        for (int i = 0; i < instances.Length; i++)
        {
            int typeIndex = GetTypeIndex(instances[i].GetType());
            if (repeaters.Count > 0 && repeaters[^1].TypeIndex == typeIndex && repeaters[^1].Count < ushort.MaxValue)
                repeaters[^1] = (repeaters[^1].TypeIndex, (ushort)(repeaters[^1].Count + 1));
            else
                repeaters.Add(((ushort)typeIndex, 1));
            payload.SetLength(Align(payload.Length, _types[typeIndex].Alignment));
            payload.Position = payload.Length;
            if (i < exportedCount)
                payload.Write(instances[i].InstanceId.InstanceGuid.ToByteArray());
            WriteType(payload, typeIndex, instances[i], payload.Position);
        }

        payload.SetLength(Align(payload.Length, 16));
        _strings.SetLength(Align(_strings.Length, 16));
        byte[] names = Encoding.UTF8.GetBytes(string.Concat(_names.Select(n => n + "\0")));

        using var file = new MemoryStream();
        using var writer = new FileWriter(file, leaveOpen: true);
        writer.Write(new byte[64]);
        foreach (EbxImportReference import in _imports)
        {
            writer.WriteGuid(import.PartitionGuid);
            writer.WriteGuid(import.InstanceGuid);
        }

        writer.Write(names);
        foreach (EbxPartitionFieldDescriptor field in _fields)
        {
            writer.WriteUInt32LittleEndian(field.NameHash);
            writer.WriteUInt16LittleEndian(field.Flags);
            writer.WriteUInt16LittleEndian(field.TypeDescriptorRef);
            writer.WriteUInt32LittleEndian(field.DataOffset);
            writer.WriteUInt32LittleEndian(field.SecondaryOffset);
        }

        foreach (EbxPartitionTypeDescriptor type in _types)
        {
            writer.WriteUInt32LittleEndian(type.NameHash);
            writer.WriteInt32LittleEndian(type.FieldIndex);
            writer.WriteByte((byte)type.FieldCount);
            writer.WriteByte((byte)type.Alignment);
            writer.WriteUInt16LittleEndian(type.Flags);
            writer.WriteUInt16LittleEndian(type.InstanceSize);
            writer.WriteUInt16LittleEndian(0);
        }

        foreach ((ushort typeIndex, ushort count) in repeaters)
        {
            writer.WriteUInt16LittleEndian(typeIndex);
            writer.WriteUInt16LittleEndian(count);
        }

        writer.Pad(16);
        foreach ((uint offset, uint count, uint typeIndex) in _arrays)
        {
            writer.WriteUInt32LittleEndian(offset);
            writer.WriteUInt32LittleEndian(count);
            writer.WriteUInt32LittleEndian(typeIndex);
        }

        writer.Pad(16);
        uint stringsOffset = (uint)file.Position;
        writer.Write(_strings.ToArray());
        writer.Write(payload.ToArray());
        writer.Write(_arrayData.ToArray());

        file.Position = 0;
        writer.WriteUInt32LittleEndian(EbxPartitionReader.MagicV4);
        writer.WriteUInt32LittleEndian(stringsOffset);
        writer.WriteUInt32LittleEndian((uint)(file.Length - stringsOffset));
        writer.WriteUInt32LittleEndian((uint)_imports.Count);
        writer.WriteUInt16LittleEndian((ushort)repeaters.Count);
        writer.WriteUInt16LittleEndian((ushort)exportedCount);
        writer.WriteUInt16LittleEndian((ushort)repeaters.Select(r => r.TypeIndex).Distinct().Count());
        writer.WriteUInt16LittleEndian((ushort)_types.Count);
        writer.WriteUInt16LittleEndian((ushort)_fields.Count);
        writer.WriteUInt16LittleEndian((ushort)names.Length);
        writer.WriteUInt32LittleEndian((uint)_strings.Length);
        writer.WriteUInt32LittleEndian((uint)_arrays.Count);
        writer.WriteUInt32LittleEndian((uint)payload.Length);
        writer.WriteGuid(partition.PartitionGuid);
        file.Position = 0;
        file.CopyTo(_stream);
        _stream.Flush();
    }

    /// <summary>Index of the type in this partition's type table, laying it out (and registering it) when new.</summary>
    private int GetTypeIndex(Type clrType)
    {
        if (_typeIndexByClr.TryGetValue(clrType, out int index))
            return index;
        if (TypeRegistry.GetType(clrType.GetNameHash()) == null)
            TypeRegistry.Register(clrType);
        index = _types.Count;
        _typeIndexByClr[clrType] = index;
        _types.Add(default);
        AddName(clrType.GetName());

        var fields = new List<EbxPartitionFieldDescriptor>();
        int offset = 0, alignment = 1;
        foreach (PropertyInfo property in clrType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<NameHashAttribute>() is not { } nameHash)
                continue;
            (MemberInfoFlags.TypeCode code, int size, int align, ushort typeRef) = Describe(property.PropertyType);
            offset = (int)Align(offset, align);
            alignment = Math.Max(alignment, align);
            AddName(property.Name);
            fields.Add(new EbxPartitionFieldDescriptor
            {
                NameHash = nameHash.Hash, TypeDescriptorRef = typeRef, DataOffset = (uint)offset,
                Flags = new MemberInfoFlags(code, MemberInfoFlags.TypeCategory.None, MemberInfoFlags.ModifierFlags.None, MemberInfoFlags.MemberType.Field),
            });
            offset += size;
        }

        bool isInstance = typeof(IEbxInstance).IsAssignableFrom(clrType);
        _types[index] = new EbxPartitionTypeDescriptor
        {
            NameHash = clrType.GetNameHash(), FieldIndex = _fields.Count, FieldCount = (ushort)fields.Count,
            Flags = new MemberInfoFlags(isInstance ? MemberInfoFlags.TypeCode.Class : MemberInfoFlags.TypeCode.Struct,
                isInstance ? MemberInfoFlags.TypeCategory.Class : MemberInfoFlags.TypeCategory.Struct),
            InstanceSize = (ushort)Math.Max(Align(offset, alignment), alignment), Alignment = (ushort)alignment,
        };
        _fields.AddRange(fields);
        return index;
    }

    private (MemberInfoFlags.TypeCode Code, int Size, int Align, ushort TypeRef) Describe(Type type)
    {
        if (type.IsListType(out Type? elementType))
        {
            if (!_arrayTypeIndexByElement.TryGetValue(elementType!, out int arrayIndex))
            {
                (MemberInfoFlags.TypeCode code, _, _, ushort typeRef) = Describe(elementType!);
                arrayIndex = _types.Count;
                _arrayTypeIndexByElement[elementType!] = arrayIndex;
                AddName("member");
                _types.Add(new EbxPartitionTypeDescriptor
                {
                    NameHash = Djb2Hash.HashString32(elementType!.GetName() + "-Array"), FieldIndex = _fields.Count, FieldCount = 1,
                    Flags = new MemberInfoFlags(MemberInfoFlags.TypeCode.Array, MemberInfoFlags.TypeCategory.Array), InstanceSize = 4, Alignment = 4,
                });
                _fields.Add(new EbxPartitionFieldDescriptor
                {
                    NameHash = Djb2Hash.HashString32("member"), TypeDescriptorRef = typeRef,
                    Flags = new MemberInfoFlags(code, MemberInfoFlags.TypeCategory.None, MemberInfoFlags.ModifierFlags.None, MemberInfoFlags.MemberType.Field),
                });
            }

            return (MemberInfoFlags.TypeCode.Array, 4, 4, (ushort)arrayIndex);
        }

        MemberInfoFlags.TypeCode? primitive = type.IsEnum ? MemberInfoFlags.TypeCode.Enum
            : type == typeof(string) ? MemberInfoFlags.TypeCode.CString
            : type == typeof(PointerRef) ? MemberInfoFlags.TypeCode.Class
            : typeof(IDelegate).IsAssignableFrom(type) ? MemberInfoFlags.TypeCode.Delegate
            : PrimitiveTypes.GetTypeCode(type);
        if (primitive is { } known)
        {
            (int size, int align) = EbxPartitionReader.FieldSize(known);
            return (known, size, align, ushort.MaxValue);
        }

        int index = GetTypeIndex(type);
        return (MemberInfoFlags.TypeCode.Struct, _types[index].InstanceSize, _types[index].Alignment, (ushort)index);
    }

    private void WriteType(MemoryStream stream, int typeIndex, object obj, long start)
    {
        EbxPartitionTypeDescriptor type = _types[typeIndex];
        if (stream.Length < start + type.InstanceSize)
            stream.SetLength(start + type.InstanceSize);
        for (int i = 0; i < type.FieldCount; i++)
        {
            EbxPartitionFieldDescriptor field = _fields[type.FieldIndex + i];
            PropertyInfo? property = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetCustomAttribute<NameHashAttribute>()?.Hash == field.NameHash);
            if (property != null)
                WriteValue(stream, start + field.DataOffset, field.Flags.GetTypeCode(), field.TypeDescriptorRef, property.GetValue(obj));
        }

        stream.Position = stream.Length;
    }

    private void WriteValue(MemoryStream stream, long position, MemberInfoFlags.TypeCode code, ushort typeRef, object? value)
    {
        if (code == MemberInfoFlags.TypeCode.Struct)
        {
            if (value != null)
                WriteType(stream, typeRef, value, position);
            return;
        }

        byte[] bytes = code switch
        {
            MemberInfoFlags.TypeCode.Boolean => [(byte)((bool?)value == true ? 1 : 0)],
            MemberInfoFlags.TypeCode.Int8 => [(byte)(sbyte)(value ?? (sbyte)0)],
            MemberInfoFlags.TypeCode.UInt8 => [(byte)(value ?? (byte)0)],
            MemberInfoFlags.TypeCode.Int16 => BitConverter.GetBytes((short)(value ?? (short)0)),
            MemberInfoFlags.TypeCode.UInt16 => BitConverter.GetBytes((ushort)(value ?? (ushort)0)),
            MemberInfoFlags.TypeCode.Int32 => BitConverter.GetBytes((int)(value ?? 0)),
            MemberInfoFlags.TypeCode.UInt32 => BitConverter.GetBytes((uint)(value ?? 0u)),
            MemberInfoFlags.TypeCode.Int64 => BitConverter.GetBytes((long)(value ?? 0L)),
            MemberInfoFlags.TypeCode.UInt64 => BitConverter.GetBytes((ulong)(value ?? 0ul)),
            MemberInfoFlags.TypeCode.Float32 => BitConverter.GetBytes((float)(value ?? 0f)),
            MemberInfoFlags.TypeCode.Float64 => BitConverter.GetBytes((double)(value ?? 0d)),
            MemberInfoFlags.TypeCode.Enum => BitConverter.GetBytes(value == null ? 0 : Convert.ToInt32(value)),
            MemberInfoFlags.TypeCode.Guid => ((Guid)(value ?? Guid.Empty)).ToByteArray(),
            MemberInfoFlags.TypeCode.Sha1 => ((Sha1Hash)(value ?? Sha1Hash.Zero)).ToArray(),
            MemberInfoFlags.TypeCode.ResourceRef => BitConverter.GetBytes((ulong)(ResourceRef)(value ?? ResourceRef.Zero)),
            MemberInfoFlags.TypeCode.String => FixedString((string?)value),
            MemberInfoFlags.TypeCode.CString => BitConverter.GetBytes(StringOffset((string?)value)),
            MemberInfoFlags.TypeCode.FileRef => BitConverter.GetBytes(StringOffset(value is FileRef file ? (string)file : null)),
            MemberInfoFlags.TypeCode.TypeRef => BitConverter.GetBytes(StringOffset(value is TypeRef t && !t.IsNull() ? t.Name : null)),
            MemberInfoFlags.TypeCode.Delegate => BitConverter.GetBytes(StringOffset((value as IDelegate)?.FunctionType?.Name)),
            MemberInfoFlags.TypeCode.Class => BitConverter.GetBytes(PointerValue(value is PointerRef pointer ? pointer : new PointerRef())),
            MemberInfoFlags.TypeCode.Array => BitConverter.GetBytes(WriteArray(typeRef, (IList?)value)),
            _ => [],
        };
        long saved = stream.Position;
        stream.Position = position;
        stream.Write(bytes);
        stream.Position = saved;
    }

    /// <summary>Writes the elements into their own buffer (nested arrays go in first) and appends it to the array section.</summary>
    private uint WriteArray(ushort arrayTypeIndex, IList? values)
    {
        EbxPartitionFieldDescriptor element = _fields[_types[arrayTypeIndex].FieldIndex];
        MemberInfoFlags.TypeCode code = element.Flags.GetTypeCode();
        (int size, int align) = code == MemberInfoFlags.TypeCode.Struct
            ? (_types[element.TypeDescriptorRef].InstanceSize, _types[element.TypeDescriptorRef].Alignment)
            : EbxPartitionReader.FieldSize(code);
        int index = _arrays.Count;
        _arrays.Add(default);
        using var data = new MemoryStream();
        int count = values?.Count ?? 0;
        data.SetLength((long)count * size);
        for (int i = 0; i < count; i++)
            WriteValue(data, (long)i * size, code, element.TypeDescriptorRef, values![i]);
        _arrayData.SetLength(Align(_arrayData.Length, Math.Max(align, 4)));
        _arrays[index] = ((uint)_arrayData.Length, (uint)count, arrayTypeIndex);
        _arrayData.Position = _arrayData.Length;
        data.Position = 0;
        data.CopyTo(_arrayData);
        return (uint)index;
    }

    private uint PointerValue(PointerRef pointer)
    {
        switch (pointer.Type)
        {
            case PointerRefType.Internal:
                return _instanceIndex.TryGetValue(pointer.Internal!, out int index) ? (uint)index + 1 : 0;
            case PointerRefType.External:
                int import = _imports.IndexOf(pointer.External);
                if (import < 0)
                {
                    import = _imports.Count;
                    _imports.Add(pointer.External);
                }

                return 0x80000000 | (uint)import;
            default:
                return 0;
        }
    }

    private uint StringOffset(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return EbxPartitionReader.NoString;
        if (!_stringOffsets.TryGetValue(value, out uint offset))
        {
            offset = (uint)_strings.Length;
            _stringOffsets[value] = offset;
            _strings.Position = _strings.Length;
            _strings.Write(Encoding.UTF8.GetBytes(value + "\0"));
        }

        return offset;
    }

    private static byte[] FixedString(string? value)
    {
        byte[] text = new byte[32];
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        bytes.AsSpan(0, Math.Min(31, bytes.Length)).CopyTo(text);
        return text;
    }

    private void AddName(string name)
    {
        if (!_names.Contains(name))
            _names.Add(name);
    }

    private static long Align(long value, int alignment) => alignment <= 1 ? value : (value + alignment - 1) / alignment * alignment;
}
