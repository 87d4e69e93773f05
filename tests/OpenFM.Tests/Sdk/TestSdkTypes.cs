using Sdk.Ebx;
using Sdk.Reflection;

namespace OpenFM.Tests.Sdk;

// Types for the EBX tests, registered with TypeRegistry as a host registers the game's types.
[TypeGuid("5b1a2c3d-0000-4000-8000-000000000001")]
public class TestCollector : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x100)] public string Name { get; set; }
    [NameHash(0x101)] public TestManifestRef Manifest { get; set; }
    [NameHash(0x102)] public string SuperBundle { get; set; }
    [NameHash(0x103)] public List<int> Numbers { get; set; }
    [NameHash(0x104)] public PointerRef Next { get; set; }
    [NameHash(0x105)] public List<TestManifestRef> Extra { get; set; }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-000000000002")]
public class TestManifestRef
{
    [NameHash(0x200)] public Guid ChunkId { get; set; }
    [NameHash(0x201)] public float Weight { get; set; }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-000000000003")]
public class NoteData : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x300)] public string Name { get; set; }
    [NameHash(0x301)] public uint Value { get; set; }
}
