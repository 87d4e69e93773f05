using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;

namespace OpenFM.Tests.Sdk;

public class SdkEbxTests
{
    [Fact]
    public void Ebx_partition_written_reads_back_with_fields_arrays_and_pointers()
    {
        var version = new FC27GameInfo().FrostbiteVersion;
        var note = new NoteData { InstanceId = new EbxInstanceId(Guid.Empty, 1), Name = "note", Value = 42 };
        var external = new EbxImportReference { PartitionGuid = Guid.NewGuid(), InstanceGuid = Guid.NewGuid() };
        var root = new TestCollector
        {
            InstanceId = new EbxInstanceId(Guid.NewGuid(), 0),
            Name = "CORE/ChunkFiles/launch/CFC_GM_Launch",
            Manifest = new TestManifestRef { ChunkId = Guid.NewGuid(), Weight = 1.5f },
            SuperBundle = "Game",
            Numbers = [3, 1, 4],
            Next = new PointerRef(note),
            Extra = [new TestManifestRef { ChunkId = Guid.NewGuid() }, new TestManifestRef { Weight = 2 }],
        };
        var second = new NoteData { InstanceId = new EbxInstanceId(Guid.NewGuid(), 2), Name = "second", Value = 7 };
        var partition = new EbxPartition(Guid.NewGuid(), [root, note, second], [external.PartitionGuid]);
        root.Extra[1].Weight = 2;

        using var stream = new MemoryStream();
        using (var writer = BaseEbxPartitionWriter.CreateWriter(stream, null, version))
            writer.WritePartition(partition);

        stream.Position = 0;
        EbxPartitionIndexData index = BaseEbxPartitionReader.ReadIndexData(stream, null, version);
        Assert.Equal(partition.PartitionGuid, index.PartitionGuid);
        Assert.Equal(nameof(TestCollector), index.RootType);
        Assert.Equal(root.Name, index.RootInstanceName);

        stream.Position = 0;
        using var reader = BaseEbxPartitionReader.CreateReader(stream, null, version);
        EbxPartition read = reader.ReadPartition<EbxPartition>();
        var readRoot = Assert.IsType<TestCollector>(read.PrimaryInstance);
        Assert.Equal(root.InstanceId.InstanceGuid, read.PrimaryInstanceGuid);
        Assert.Equal(root.Manifest.ChunkId, readRoot.Manifest.ChunkId);
        Assert.Equal(1.5f, readRoot.Manifest.Weight);
        Assert.Equal("Game", readRoot.SuperBundle);
        Assert.Equal([3, 1, 4], readRoot.Numbers);
        Assert.Equal(2f, readRoot.Extra[1].Weight);
        Assert.Equal(root.Extra[0].ChunkId, readRoot.Extra[0].ChunkId);
        var readNote = Assert.IsType<NoteData>(readRoot.Next.Internal);
        Assert.Equal(42u, readNote.Value);
        Assert.Equal("note", readNote.Name);
        Assert.Equal(3, read.Instances.Count);

        // A stream that is not RIFF is refused.
        Assert.Throws<InvalidDataException>(() => BaseEbxPartitionReader.CreateReader(new MemoryStream(new byte[64]), null, version));
    }
}
