using Microsoft.IO;
using Sdk;
using Sdk.Assets;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Managers;
using OpenFM.Stubs.ModdingGame;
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

    [Fact]
    public async Task AssetManager_of_a_fifa21_game_reads_changes_and_writes_ebx_assets_in_the_pre_2020_layout()
    {
        string root = Path.Combine(Path.GetTempPath(), "openfm-fifa21-" + Guid.NewGuid().ToString("N"));
        var fifa21 = new FIFA21GameInfo();
        ModdingGameBuilder.Build(root, null, fifa21);
        try
        {
            var manager = new AssetManager(fifa21, new ResourceManager(), new FileSystem(root), new RecyclableMemoryStreamManager());
            await manager.InitializeAsync(true, []);
            File.Delete(Path.Combine(AppContext.BaseDirectory, fifa21.CacheName));

            // The game's own collector, stored in the pre-2020 layout, read, changed, written and read back.
            EbxAssetEntry entry = manager.GetEbxEntry(ModdingGameBuilder.CollectorName);
            Assert.Equal((nameof(ChunkFileCollector), ModdingGameBuilder.CollectorPartitionGuid), (entry.Type, entry.PartitionGuid));
            EbxPartition partition = manager.GetEbxPartitionToModify(entry);
            var collector = Assert.IsType<ChunkFileCollector>(partition.PrimaryInstance);
            Assert.Equal((ModdingGameBuilder.ManifestChunkId, ModdingGameBuilder.SuperBundleName), (collector.Manifest.ChunkId, collector.SuperBundle));
            collector.Manifest.DataSize = 77;
            collector.SuperBundle = "changed";
            manager.ModifyEbx(entry, partition);
            manager.SerializeModifiedEbx(entry);
            using (MemoryStream written = manager.GetEbxStream(entry))
            {
                Assert.Equal(0x0FB4D1CEu, BitConverter.ToUInt32(written.ToArray(), 0));
                manager.ModifyEbx(entry, written);
            }

            var back = Assert.IsType<ChunkFileCollector>(manager.GetEbxPartition(entry).PrimaryInstance);
            Assert.Equal((ModdingGameBuilder.ManifestChunkId, 77u, "changed"), (back.Manifest.ChunkId, back.Manifest.DataSize, back.SuperBundle));

            // An added asset with pointers (internal and external) and arrays of values and structs.
            var note = new NoteData { InstanceId = new EbxInstanceId(Guid.Empty, 1), Value = 42 };
            var external = new EbxImportReference { PartitionGuid = Guid.NewGuid(), InstanceGuid = Guid.NewGuid() };
            var added = new TestCollector
            {
                InstanceId = new EbxInstanceId(Guid.NewGuid(), 0), Name = "ui/added", Next = new PointerRef(note), Numbers = [3, 1, 4],
                Extra = [new TestManifestRef { Weight = 2 }], Manifest = new TestManifestRef(),
            };
            var far = new LegacyNode { InstanceId = new EbxInstanceId(Guid.NewGuid(), 2), Target = new PointerRef(external), Numbers = [] };
            EbxAssetEntry addedEntry = manager.AddEbx(added.Name, new EbxPartition(Guid.NewGuid(), [added, note, far]));
            using (MemoryStream written = manager.GetEbxStream(addedEntry))
                manager.ModifyEbx(addedEntry, written);
            EbxPartition read = manager.GetEbxPartition(addedEntry);
            var readAdded = Assert.IsType<TestCollector>(read.PrimaryInstance);
            Assert.Equal([3, 1, 4], readAdded.Numbers);
            Assert.Equal(2f, Assert.Single(readAdded.Extra).Weight);
            Assert.Equal(42u, Assert.IsType<NoteData>(readAdded.Next.Internal).Value);
            Assert.Equal(external, read.Instances.OfType<LegacyNode>().Single().Target.External);
            Assert.Equal([external.PartitionGuid], read.Dependencies);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
