using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Reflection;

namespace OpenFM.Tests.Sdk;

public class TestFunction : IDelegate
{
    public ITypeInfo FunctionType { get; set; }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-000000000011")]
public class BoxedHolder : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x400)] public BoxedValueRef Number { get; set; }
    [NameHash(0x401)] public BoxedValueRef Manifest { get; set; }
    [NameHash(0x402)] public TestFunction OnChange { get; set; }
    [NameHash(0x403)] public BoxedValueRef Empty { get; set; }
}

public class LegacyNode : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x500)] public string Name { get; set; }
    [NameHash(0x501)] public PointerRef Target { get; set; }
    [NameHash(0x502)] public List<int> Numbers { get; set; }
}

public class SdkEbxBoxedAndLegacyTests
{
    private static readonly Version Fifa21 = new FIFA21GameInfo().FrostbiteVersion;

    private static EbxPartition RoundTrip(EbxPartition partition, Version version)
    {
        using var stream = new MemoryStream();
        using (var writer = BaseEbxPartitionWriter.CreateWriter(stream, null, version))
            writer.WritePartition(partition);
        stream.Position = 0;
        using var reader = BaseEbxPartitionReader.CreateReader(stream, null, version);
        return reader.ReadPartition<EbxPartition>();
    }

    [Fact]
    public void Riff_partition_keeps_boxed_values_and_delegates()
    {
        ITypeInfo noteType = TypeRegistry.Register(typeof(NoteData));
        ITypeInfo manifestType = TypeRegistry.Register(typeof(TestManifestRef));
        var holder = new BoxedHolder
        {
            InstanceId = new EbxInstanceId(Guid.NewGuid(), 0),
            Number = new BoxedValueRef(7.5f, new MemberInfoFlags(MemberInfoFlags.TypeCode.Float32, MemberInfoFlags.TypeCategory.Primitive), new TypeRef(new SdkTypeInfo(typeof(float)))),
            Manifest = new BoxedValueRef(new TestManifestRef { ChunkId = Guid.NewGuid(), Weight = 3 },
                new MemberInfoFlags(MemberInfoFlags.TypeCode.Struct, MemberInfoFlags.TypeCategory.Struct), new TypeRef(manifestType)),
            OnChange = new TestFunction { FunctionType = noteType },
        };

        var read = Assert.IsType<BoxedHolder>(RoundTrip(new EbxPartition(Guid.NewGuid(), [holder]), new FC27GameInfo().FrostbiteVersion).PrimaryInstance);

        Assert.Equal(7.5f, read.Number.Value);
        Assert.Equal(typeof(float), read.Number.Type.ClrType);
        var manifest = Assert.IsType<TestManifestRef>(read.Manifest.Value);
        Assert.Equal(((TestManifestRef)holder.Manifest.Value).ChunkId, manifest.ChunkId);
        Assert.Equal(3f, manifest.Weight);
        Assert.Equal(noteType.Guid, read.OnChange.FunctionType.Guid);
        Assert.True(read.Empty.IsNull);
    }

    /// <summary>Two LegacyNode instances (the root exported) in the pre-2020 layout, written byte by byte.</summary>
    private static byte[] HandBuiltLegacyPartition(Guid partitionGuid, Guid rootGuid, EbxImportReference import)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(0x0FB2D1CEu); w.Write(240u); w.Write(80u); w.Write(1u);
        w.Write((ushort)1); w.Write((ushort)1); w.Write((ushort)1); w.Write((ushort)2); w.Write((ushort)4); w.Write((ushort)0);
        w.Write(16u); w.Write(2u); w.Write(40u); w.Write(partitionGuid.ToByteArray());
        w.Write(new byte[8]);
        w.Write(import.PartitionGuid.ToByteArray()); w.Write(import.InstanceGuid.ToByteArray());
        // Fields: name hash, flags (type code << 5), type index, offset, secondary offset.
        foreach ((uint hash, int code, int type, uint offset) in new[] { (0x500u, 7, 0, 0u), (0x501u, 3, 0, 4u), (0x502u, 4, 1, 8u), (0x999u, 15, 0, 0u) })
        {
            w.Write(hash); w.Write((ushort)(code << 5)); w.Write((ushort)type); w.Write(offset); w.Write(0u);
        }

        // Types: name hash, first field, field count, alignment, flags, size, secondary size.
        w.Write(typeof(LegacyNode).GetNameHash()); w.Write(0); w.Write((byte)3); w.Write((byte)4); w.Write((ushort)0); w.Write((ushort)12); w.Write((ushort)0);
        w.Write(0x1234u); w.Write(3); w.Write((byte)1); w.Write((byte)4); w.Write((ushort)0); w.Write((ushort)4); w.Write((ushort)0);
        w.Write((ushort)0); w.Write((ushort)2);
        w.Write(new byte[12]);
        w.Write(0u); w.Write(2u); w.Write(1u); w.Write(8u); w.Write(1u); w.Write(1u);
        w.Write(new byte[8]);
        w.Write("root\0child\0\0\0\0\0\0"u8);
        w.Write(rootGuid.ToByteArray());
        w.Write(0u); w.Write(2u); w.Write(0u);
        w.Write(5u); w.Write(0x80000000u); w.Write(1u);
        w.Write(new byte[8]);
        w.Write(5); w.Write(6); w.Write(8);
        return stream.ToArray();
    }

    [Fact]
    public void Legacy_partition_built_by_hand_reads_instances_references_and_strings()
    {
        TypeRegistry.Register(typeof(LegacyNode));
        Guid partitionGuid = Guid.NewGuid(), rootGuid = Guid.NewGuid();
        var import = new EbxImportReference { PartitionGuid = Guid.NewGuid(), InstanceGuid = Guid.NewGuid() };
        byte[] data = HandBuiltLegacyPartition(partitionGuid, rootGuid, import);

        EbxPartitionIndexData index = BaseEbxPartitionReader.ReadIndexData(new MemoryStream(data), null, Fifa21);
        Assert.Equal(partitionGuid, index.PartitionGuid);
        Assert.Equal(nameof(LegacyNode), index.RootType);
        Assert.Equal("root", index.RootInstanceName);
        Assert.Equal([import.PartitionGuid], index.Dependencies);

        using var reader = BaseEbxPartitionReader.CreateReader(new MemoryStream(data), null, Fifa21);
        EbxPartition partition = reader.ReadPartition<EbxPartition>();
        Assert.Equal(rootGuid, partition.PrimaryInstanceGuid);
        var root = Assert.IsType<LegacyNode>(partition.Instances[0]);
        var child = Assert.IsType<LegacyNode>(partition.Instances[1]);
        Assert.Equal(("root", "child"), (root.Name, child.Name));
        Assert.Same(child, root.Target.Internal);
        Assert.Equal(import, child.Target.External);
        Assert.Equal([5, 6], root.Numbers);
        Assert.Equal([8], child.Numbers);
        Assert.Equal([0, 1], partition.RefCounts);

        // A stream in neither layout is refused.
        Assert.Throws<InvalidDataException>(() => BaseEbxPartitionReader.CreateReader(new MemoryStream(new byte[64]), null, Fifa21));
    }
}
