/*
 * Writes a partition in the RIFF layout EbxPartitionImageReader reads. Each type is written by
 * its descriptor in the shared type table; a CLR type the table does not know yet is laid out
 * from its [NameHash] properties and added to the table (and its CLR type to the TypeRegistry)
 * first. Instance bodies come first, exported ones (with a GUID) at the front; arrays and strings
 * follow out of line, addressed relative to their field, and the root instance name opens the
 * string table. A boxed value's data follows out of line too, listed in the EBXX chunk.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using Sdk.Ebx.Serialization.Legacy;
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Ebx.Serialization.Riff;

public sealed class EbxPartitionImageWriter : BaseEbxPartitionWriter
{
    private const int InstanceHeaderSize = 8;

    private readonly FileSystem? _fileSystem;
    private readonly MemoryStream _payload = new();
    private readonly List<Guid> _typeGuids = [];
    private readonly List<uint> _signatures = [];
    private readonly Dictionary<Type, int> _typeIndexByClr = new();
    private readonly List<EbxImportReference> _imports = [];
    private readonly List<uint> _pointerOffsets = [];
    private readonly List<uint> _resourceRefOffsets = [];
    private readonly Queue<Action> _deferred = new();
    private readonly List<(long FieldPosition, IEbxInstance Target)> _internalPointers = [];
    private readonly Dictionary<IEbxInstance, uint> _instanceOffsets = new(ReferenceEqualityComparer.Instance);
    private readonly List<EbxAllocDescriptor> _boxedValues = [];

    public EbxPartitionImageWriter(Stream outStream, FileSystem? fs, bool leaveOpen) : base(outStream, leaveOpen)
    {
        _fileSystem = fs;
    }

    public override void WritePartition(EbxPartition partition)
    {
        ArgumentNullException.ThrowIfNull(partition);
        if (_fileSystem != null)
            EbxSharedTypeDescriptorTable.Initialize(_fileSystem);

        IEbxInstance[] instances = partition.Instances.Where(i => i.InstanceId.InstanceGuid != Guid.Empty)
            .Concat(partition.Instances.Where(i => i.InstanceId.InstanceGuid == Guid.Empty)).ToArray();
        int exportedCount = instances.Count(i => i.InstanceId.InstanceGuid != Guid.Empty);

        var instanceOffsets = new List<uint>(instances.Length);
        for (int i = 0; i < instances.Length; i++)
        {
            IEbxInstance instance = instances[i];
            int typeIndex = GetTypeIndex(instance.GetType());
            EbxPartitionTypeDescriptor type = EbxSharedTypeDescriptorTable.GetTypeDescriptor(_typeGuids[typeIndex], _signatures[typeIndex]);
            Align(type.Alignment);
            if (i < exportedCount)
                Write(instance.InstanceId.InstanceGuid.ToByteArray());
            uint bodyOffset = (uint)_payload.Position;
            instanceOffsets.Add(bodyOffset);
            _instanceOffsets[instance] = bodyOffset;
            WriteType(type, instance, bodyOffset);
            _payload.Position = bodyOffset;
            Write(BitConverter.GetBytes((ushort)typeIndex));
            _payload.Position = _payload.Length;
        }

        while (_deferred.Count > 0)
            _deferred.Dequeue()();

        foreach ((long fieldPosition, IEbxInstance target) in _internalPointers)
        {
            long value = _instanceOffsets.TryGetValue(target, out uint targetOffset) ? targetOffset - fieldPosition : 0;
            Patch(fieldPosition, BitConverter.GetBytes(value));
        }

        Align(16);
        uint stringTableOffset = (uint)_payload.Position;
        object primary = partition.PrimaryInstance;
        string rootName = primary?.GetType().GetProperty("Name")?.GetValue(primary) as string ?? string.Empty;
        Write(Encoding.UTF8.GetBytes(rootName + "\0"));

        var fixup = new EbxFixup
        {
            PartitionGuid = partition.PartitionGuid,
            TypeInfoGuids = _typeGuids,
            Signatures = _signatures,
            DataOffsets = [instanceOffsets.Count > 0 ? instanceOffsets[0] : 0],
            InstanceOffsets = instanceOffsets,
            PointerOffsets = _pointerOffsets,
            Imports = _imports.ToArray(),
            ResourceRefOffsets = _resourceRefOffsets,
            StringTableOffset = stringTableOffset,
            ExportedInstanceCount = exportedCount,
        };

        using var riff = new MemoryStream();
        using var writer = new FileWriter(riff, leaveOpen: true);
        writer.WriteUInt32LittleEndian(RiffStream.RiffFourCc);
        writer.WriteUInt32LittleEndian(0);
        writer.WriteUInt32LittleEndian(partition.RiffFourCc);

        writer.WriteUInt32LittleEndian(0x44584245); // "EBXD"
        long dataSizePosition = riff.Position;
        writer.WriteUInt32LittleEndian(0);
        writer.Pad(16);
        writer.Write(_payload.GetBuffer().AsSpan(0, (int)_payload.Length));
        EndChunk(writer, dataSizePosition);

        writer.WriteUInt32LittleEndian(0x58494645); // "EFIX"
        long fixupSizePosition = riff.Position;
        writer.WriteUInt32LittleEndian(0);
        fixup.Write(writer);
        EndChunk(writer, fixupSizePosition);

        writer.WriteUInt32LittleEndian(0x58584245); // "EBXX"
        long boxedSizePosition = riff.Position;
        writer.WriteUInt32LittleEndian(0);
        writer.WriteInt32LittleEndian(0);
        writer.WriteInt32LittleEndian(_boxedValues.Count);
        foreach (EbxAllocDescriptor boxed in _boxedValues)
        {
            writer.WriteUInt32LittleEndian(boxed.Offset);
            writer.WriteInt32LittleEndian(boxed.ElementCount);
            writer.WriteUInt32LittleEndian(boxed.PathHash);
            writer.WriteUInt16LittleEndian(boxed.TypeFlags);
            writer.WriteUInt16LittleEndian(boxed.TypeId);
        }

        EndChunk(writer, boxedSizePosition);

        riff.Position = 4;
        writer.WriteUInt32LittleEndian((uint)(riff.Length - 8));
        riff.Position = 0;
        riff.CopyTo(_stream);
        _stream.Flush();
    }

    private static void EndChunk(FileWriter writer, long sizePosition)
    {
        long end = writer.Position;
        writer.Position = sizePosition;
        writer.WriteUInt32LittleEndian((uint)(end - sizePosition - 4));
        writer.Position = end;
        if (end % 2 != 0)
            writer.WriteByte(0);
    }

    /// <summary>Index of the type in this partition's type table, adding it (and its descriptor) when new.</summary>
    private int GetTypeIndex(Type clrType)
    {
        if (_typeIndexByClr.TryGetValue(clrType, out int index))
            return index;
        (Guid guid, uint signature) = EnsureDescriptor(clrType, isInstance: true);
        index = _typeGuids.Count;
        _typeGuids.Add(guid);
        _signatures.Add(signature);
        _typeIndexByClr[clrType] = index;
        return index;
    }

    internal static (Guid Guid, uint Signature) EnsureDescriptor(Type clrType, bool isInstance)
    {
        Guid guid = clrType.GetGuid();
        uint signature = clrType.GetSignature();
        if (guid == Guid.Empty)
            throw new InvalidOperationException($"Type {clrType.FullName} has no TypeGuid and cannot be written to EBX.");
        if (TypeRegistry.GetType(guid) == null)
            TypeRegistry.Register(clrType);
        if (!EbxSharedTypeDescriptorTable.TryGetTypeDescriptorIndex(guid, signature, out _))
            EbxSharedTypeDescriptorTable.AddType(guid, signature, BuildLayout(clrType, isInstance, out List<EbxPartitionFieldDescriptor> fields), fields);
        return (guid, signature);
    }

    /// <summary>Lays out the [NameHash] properties in declaration order, each at its natural alignment.</summary>
    private static EbxPartitionTypeDescriptor BuildLayout(Type clrType, bool isInstance, out List<EbxPartitionFieldDescriptor> fields)
    {
        fields = [];
        int offset = isInstance ? InstanceHeaderSize : 0;
        int alignment = isInstance ? 8 : 1;
        foreach (PropertyInfo property in clrType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<NameHashAttribute>() is not { } nameHash)
                continue;
            Type type = property.PropertyType;
            bool isArray = type.IsListType(out Type? elementType);
            (MemberInfoFlags.TypeCode code, int size, int align, ushort typeRef) = Describe(isArray ? elementType! : type);
            if (isArray)
                (size, align) = (4, 4);
            offset = (offset + align - 1) / align * align;
            alignment = Math.Max(alignment, align);
            fields.Add(new EbxPartitionFieldDescriptor
            {
                Name = property.Name,
                NameHash = nameHash.Hash,
                Flags = new MemberInfoFlags(code, isArray ? MemberInfoFlags.TypeCategory.Array : MemberInfoFlags.TypeCategory.Primitive,
                    MemberInfoFlags.ModifierFlags.None, MemberInfoFlags.MemberType.Field),
                TypeDescriptorRef = typeRef,
                DataOffset = (uint)offset,
            });
            offset += size;
        }

        int instanceSize = (offset + alignment - 1) / alignment * alignment;
        return new EbxPartitionTypeDescriptor
        {
            NameHash = clrType.GetNameHash(),
            FieldCount = (ushort)fields.Count,
            Flags = new MemberInfoFlags(isInstance ? MemberInfoFlags.TypeCode.Class : MemberInfoFlags.TypeCode.Struct,
                isInstance ? MemberInfoFlags.TypeCategory.Class : MemberInfoFlags.TypeCategory.Struct),
            InstanceSize = (ushort)Math.Max(instanceSize, 1),
            Alignment = (ushort)alignment,
        };
    }

    private static (MemberInfoFlags.TypeCode Code, int Size, int Align, ushort TypeRef) Describe(Type type)
    {
        if (type.IsEnum)
            return (MemberInfoFlags.TypeCode.Enum, 4, 4, ushort.MaxValue);
        if (PrimitiveTypes.GetTypeCode(type) is { } code)
        {
            return code switch
            {
                MemberInfoFlags.TypeCode.Boolean or MemberInfoFlags.TypeCode.Int8 or MemberInfoFlags.TypeCode.UInt8 => (code, 1, 1, ushort.MaxValue),
                MemberInfoFlags.TypeCode.Int16 or MemberInfoFlags.TypeCode.UInt16 => (code, 2, 2, ushort.MaxValue),
                MemberInfoFlags.TypeCode.Int32 or MemberInfoFlags.TypeCode.UInt32 or MemberInfoFlags.TypeCode.Float32 => (code, 4, 4, ushort.MaxValue),
                MemberInfoFlags.TypeCode.Guid => (code, 16, 4, ushort.MaxValue),
                MemberInfoFlags.TypeCode.Sha1 => (code, 20, 4, ushort.MaxValue),
                MemberInfoFlags.TypeCode.String => (MemberInfoFlags.TypeCode.CString, 8, 8, ushort.MaxValue),
                MemberInfoFlags.TypeCode.BoxedValueRef => (code, 16, 8, ushort.MaxValue),
                _ => (code, 8, 8, ushort.MaxValue),
            };
        }

        if (type == typeof(PointerRef))
            return (MemberInfoFlags.TypeCode.Class, 8, 8, ushort.MaxValue);
        if (typeof(IDelegate).IsAssignableFrom(type))
            return (MemberInfoFlags.TypeCode.Delegate, 8, 8, ushort.MaxValue);

        EnsureDescriptor(type, isInstance: false);
        EbxSharedTypeDescriptorTable.TryGetTypeDescriptorIndex(type.GetGuid(), type.GetSignature(), out int index);
        EbxPartitionTypeDescriptor descriptor = EbxSharedTypeDescriptorTable.GetTypeDescriptor((ushort)index);
        return (MemberInfoFlags.TypeCode.Struct, descriptor.InstanceSize, descriptor.Alignment, checked((ushort)index));
    }

    private void WriteType(EbxPartitionTypeDescriptor type, object obj, long start)
    {
        if (_payload.Length < start + type.InstanceSize)
            _payload.SetLength(start + type.InstanceSize);
        Dictionary<uint, PropertyInfo> properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<NameHashAttribute>() != null)
            .GroupBy(p => p.GetCustomAttribute<NameHashAttribute>()!.Hash)
            .ToDictionary(g => g.Key, g => g.First());

        for (int i = 0; i < type.FieldCount; i++)
        {
            EbxPartitionFieldDescriptor field = EbxPartitionTypeResolver.ResolveField(type.FieldIndex + i);
            long position = start + field.DataOffset;
            if ((ushort)field.Flags.GetTypeCode() == 0)
            {
                WriteType(EbxPartitionTypeResolver.ResolveTypeFromField(field.TypeDescriptorRef), obj, start);
                continue;
            }

            if (!properties.TryGetValue(field.NameHash, out PropertyInfo? property))
                continue;
            object? value = property.GetValue(obj);
            if (field.Flags.GetTypeCategory() == MemberInfoFlags.TypeCategory.Array)
                DeferArray(position, field, (IList?)value);
            else
                WriteValue(position, field.Flags.GetTypeCode(), field.TypeDescriptorRef, value);
        }

        _payload.Position = Math.Max(_payload.Position, start + type.InstanceSize);
        _payload.Position = _payload.Length;
    }

    private void WriteValue(long position, MemberInfoFlags.TypeCode code, ushort typeRef, object? value)
    {
        _payload.Position = position;
        switch (code)
        {
            case MemberInfoFlags.TypeCode.Boolean: Write([(byte)((bool?)value == true ? 1 : 0)]); break;
            case MemberInfoFlags.TypeCode.Int8: Write([(byte)(sbyte)(value ?? (sbyte)0)]); break;
            case MemberInfoFlags.TypeCode.UInt8: Write([(byte)(value ?? (byte)0)]); break;
            case MemberInfoFlags.TypeCode.Int16: Write(BitConverter.GetBytes((short)(value ?? (short)0))); break;
            case MemberInfoFlags.TypeCode.UInt16: Write(BitConverter.GetBytes((ushort)(value ?? (ushort)0))); break;
            case MemberInfoFlags.TypeCode.Int32: Write(BitConverter.GetBytes((int)(value ?? 0))); break;
            case MemberInfoFlags.TypeCode.UInt32: Write(BitConverter.GetBytes((uint)(value ?? 0u))); break;
            case MemberInfoFlags.TypeCode.Int64: Write(BitConverter.GetBytes((long)(value ?? 0L))); break;
            case MemberInfoFlags.TypeCode.UInt64: Write(BitConverter.GetBytes((ulong)(value ?? 0ul))); break;
            case MemberInfoFlags.TypeCode.Float32: Write(BitConverter.GetBytes((float)(value ?? 0f))); break;
            case MemberInfoFlags.TypeCode.Float64: Write(BitConverter.GetBytes((double)(value ?? 0d))); break;
            case MemberInfoFlags.TypeCode.Enum: Write(BitConverter.GetBytes(value == null ? 0 : Convert.ToInt32(value))); break;
            case MemberInfoFlags.TypeCode.Guid: Write(((Guid)(value ?? Guid.Empty)).ToByteArray()); break;
            case MemberInfoFlags.TypeCode.Sha1: Write(((Sha1Hash)(value ?? Sha1Hash.Zero)).ToArray()); break;
            case MemberInfoFlags.TypeCode.ResourceRef:
                _resourceRefOffsets.Add((uint)position);
                Write(BitConverter.GetBytes((ulong)(ResourceRef)(value ?? ResourceRef.Zero)));
                break;
            case MemberInfoFlags.TypeCode.String:
            {
                byte[] text = new byte[32];
                Encoding.UTF8.GetBytes((string?)value ?? string.Empty).AsSpan(0, Math.Min(31, Encoding.UTF8.GetByteCount((string?)value ?? string.Empty))).CopyTo(text);
                Write(text);
                break;
            }
            case MemberInfoFlags.TypeCode.CString:
            case MemberInfoFlags.TypeCode.FileRef:
                DeferString(position, value is FileRef fileRef ? (string)fileRef : (string?)value);
                break;
            case MemberInfoFlags.TypeCode.Class:
                WritePointer(position, value is PointerRef pointer ? pointer : new PointerRef());
                break;
            case MemberInfoFlags.TypeCode.TypeRef:
                Write(BitConverter.GetBytes(TypeRefFlags(value is TypeRef t ? t : new TypeRef())));
                break;
            case MemberInfoFlags.TypeCode.Delegate:
                Write(BitConverter.GetBytes(TypeFlags((value as IDelegate)?.FunctionType)));
                break;
            case MemberInfoFlags.TypeCode.BoxedValueRef:
                if (value is BoxedValueRef { IsNull: false } boxed)
                    WriteBoxedValue(position, boxed);
                break;
            case MemberInfoFlags.TypeCode.Struct:
            {
                EbxPartitionTypeDescriptor structType = EbxPartitionTypeResolver.ResolveTypeFromField(typeRef);
                if (value != null)
                    WriteType(structType, value, position);
                break;
            }
        }

        _payload.Position = _payload.Length;
    }

    /// <summary>A type as the readers decode it: 0 for none, 0x80000000 | member flags for a primitive, else its type index &lt;&lt; 2.</summary>
    private uint TypeRefFlags(TypeRef type) =>
        type._isPrimitiveEncoding ? 0x80000000 | type._originalPrimitiveEncoding : TypeFlags(type._type);

    private uint TypeFlags(ITypeInfo? type)
    {
        if (type?.ClrType is not { } clr)
            return 0;
        bool isArray = clr.IsListType(out Type? elementType);
        if (PrimitiveTypes.GetTypeCode(isArray ? elementType! : clr) is { } code)
            return 0x80000000 | new MemberInfoFlags(code, isArray ? MemberInfoFlags.TypeCategory.Array : MemberInfoFlags.TypeCategory.Primitive);
        return clr.GetGuid() != Guid.Empty ? (uint)GetTypeIndex(isArray ? elementType! : clr) << 2 : 0;
    }

    /// <summary>
    /// The type ref, then the value out of line, addressed relative to the 32-bit field after the
    /// type ref; an EBXX entry gives its place, flags and, for a struct, its type index.
    /// </summary>
    private void WriteBoxedValue(long position, BoxedValueRef boxed)
    {
        MemberInfoFlags flags = boxed.TypeFlags;
        MemberInfoFlags.TypeCode code = flags.GetTypeCode();
        bool isArray = flags.GetTypeCategory() == MemberInfoFlags.TypeCategory.Array;
        ushort sharedIndex = ushort.MaxValue, typeIndex = 0;
        if (code == MemberInfoFlags.TypeCode.Struct && boxed.Type.ClrType is { } clr)
        {
            Type structType = clr.IsListType(out Type? elementType) ? elementType! : clr;
            sharedIndex = Describe(structType).TypeRef;
            typeIndex = (ushort)GetTypeIndex(structType);
        }

        Patch(position, BitConverter.GetBytes(TypeRefFlags(boxed.Type)));
        _deferred.Enqueue(() =>
        {
            (int size, int align) = (4, 4);
            if (!isArray && code == MemberInfoFlags.TypeCode.Struct && EbxPartitionTypeResolver.ResolveTypeFromField(sharedIndex) is var structType)
                (size, align) = (structType.InstanceSize, structType.Alignment);
            else if (!isArray)
                (_, size, align, _) = ElementSize(code);
            Align(align);
            long target = _payload.Length;
            _payload.SetLength(target + size);
            Patch(position + 8, BitConverter.GetBytes((int)(target - position - 8)));
            _boxedValues.Add(new EbxAllocDescriptor
            {
                Offset = (uint)target, ElementCount = isArray ? ((IList?)boxed.Value)?.Count ?? 0 : 1, TypeFlags = flags, TypeId = typeIndex,
            });
            if (isArray)
                DeferArray(target, new EbxPartitionFieldDescriptor { Flags = flags, TypeDescriptorRef = sharedIndex }, (IList?)boxed.Value);
            else
                WriteValue(target, code, sharedIndex, boxed.Value);
        });
    }

    private void WritePointer(long position, PointerRef pointer)
    {
        switch (pointer.Type)
        {
            case PointerRefType.Internal:
                _pointerOffsets.Add((uint)position);
                _internalPointers.Add((position, pointer.Internal!));
                break;
            case PointerRefType.External:
                int index = _imports.IndexOf(pointer.External);
                if (index < 0)
                {
                    index = _imports.Count;
                    _imports.Add(pointer.External);
                }

                Patch(position, BitConverter.GetBytes(((long)index << 1) | 1));
                break;
        }
    }

    private void DeferString(long fieldPosition, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            Patch(fieldPosition, BitConverter.GetBytes(-1L));
            return;
        }

        _deferred.Enqueue(() =>
        {
            long target = _payload.Length;
            _payload.Position = target;
            Write(Encoding.UTF8.GetBytes(value + "\0"));
            Patch(fieldPosition, BitConverter.GetBytes(target - fieldPosition));
        });
    }

    private void DeferArray(long fieldPosition, EbxPartitionFieldDescriptor field, IList? values)
    {
        _deferred.Enqueue(() =>
        {
            MemberInfoFlags.TypeCode code = field.Flags.GetTypeCode();
            EbxPartitionTypeDescriptor? structType = code == MemberInfoFlags.TypeCode.Struct
                ? EbxPartitionTypeResolver.ResolveTypeFromField(field.TypeDescriptorRef) : null;
            int elementAlign = structType?.Alignment ?? 8;
            // The count sits right before the data, and the data keeps the element alignment.
            _payload.Position = _payload.Length;
            Align(Math.Max(elementAlign, 4));
            long dataStart = _payload.Position + 4;
            while (dataStart % Math.Max(elementAlign, 4) != 0)
                dataStart++;
            _payload.SetLength(dataStart);
            Patch(dataStart - 4, BitConverter.GetBytes(values?.Count ?? 0));
            Patch(fieldPosition, BitConverter.GetBytes((int)(dataStart - fieldPosition)));
            _payload.Position = dataStart;

            (MemberInfoFlags.TypeCode _, int size, int align, ushort _) = structType is { } st
                ? (MemberInfoFlags.TypeCode.Struct, st.InstanceSize, st.Alignment, field.TypeDescriptorRef)
                : ElementSize(code);
            long position = dataStart;
            foreach (object? value in values ?? Array.Empty<object>())
            {
                position = (position + align - 1) / align * align;
                if (_payload.Length < position + size)
                    _payload.SetLength(position + size);
                WriteValue(position, code, field.TypeDescriptorRef, value);
                position += size;
            }

            if (_payload.Length < position)
                _payload.SetLength(position);
            _payload.Position = _payload.Length;
        });
    }

    private static (MemberInfoFlags.TypeCode, int, int, ushort) ElementSize(MemberInfoFlags.TypeCode code) => code switch
    {
        MemberInfoFlags.TypeCode.Boolean or MemberInfoFlags.TypeCode.Int8 or MemberInfoFlags.TypeCode.UInt8 => (code, 1, 1, 0),
        MemberInfoFlags.TypeCode.Int16 or MemberInfoFlags.TypeCode.UInt16 => (code, 2, 2, 0),
        MemberInfoFlags.TypeCode.Int32 or MemberInfoFlags.TypeCode.UInt32 or MemberInfoFlags.TypeCode.Float32 or MemberInfoFlags.TypeCode.Enum => (code, 4, 4, 0),
        MemberInfoFlags.TypeCode.Guid => (code, 16, 4, 0),
        MemberInfoFlags.TypeCode.Sha1 => (code, 20, 4, 0),
        MemberInfoFlags.TypeCode.String => (code, 32, 1, 0),
        _ => (code, 8, 8, 0),
    };

    private void Align(int alignment)
    {
        alignment = Math.Max(alignment, 1);
        while (_payload.Length % alignment != 0)
            _payload.SetLength(_payload.Length + 1);
        _payload.Position = _payload.Length;
    }

    private void Write(ReadOnlySpan<byte> bytes) => _payload.Write(bytes);

    private void Patch(long position, ReadOnlySpan<byte> bytes)
    {
        long saved = _payload.Position;
        _payload.Position = position;
        _payload.Write(bytes);
        _payload.Position = saved;
    }
}
