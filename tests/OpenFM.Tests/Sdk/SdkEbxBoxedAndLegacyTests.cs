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

public class SdkEbxBoxedAndLegacyTests
{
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
}
