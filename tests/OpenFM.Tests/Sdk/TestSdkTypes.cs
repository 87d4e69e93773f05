using Sdk.Ebx;
using Sdk.Reflection;

namespace OpenFM.Tests.Sdk;

// Stand-ins for the game's generated SDK types, as a host registers them with TypeRegistry.
[TypeGuid("5b1a2c3d-0000-4000-8000-000000000001")]
public class ChunkFileCollector : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x100)] public string Name { get; set; }
    [NameHash(0x101)] public ChunkFileManifestRef Manifest { get; set; }
    [NameHash(0x102)] public string SuperBundle { get; set; }
    [NameHash(0x103)] public List<int> Numbers { get; set; }
    [NameHash(0x104)] public PointerRef Next { get; set; }
    [NameHash(0x105)] public List<ChunkFileManifestRef> Extra { get; set; }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-000000000002")]
public class ChunkFileManifestRef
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
