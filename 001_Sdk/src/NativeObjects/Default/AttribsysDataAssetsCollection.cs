/*
 * Stand-ins for the game's generated types of the presentation data that the overlay registry
 * merge reads by name: the collection of attribute data assets and its rows, each an access key
 * and a pointer to the data asset. Field name hashes are the FNV-1 hashes of the field names; a
 * host registers the types with TypeRegistry like the rest of the game's types.
 */
using Sdk.Ebx;
using Sdk.Reflection;

namespace Sdk.NativeObjects.Default;

[TypeGuid("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b701")]
public class AttribsysDataAssetsCollection : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x676c7a63)] public List<AttribsysDataAssetEntry> AttribsysDataAssets { get; set; } = new();
}

[TypeGuid("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b702")]
public class AttribsysDataAssetEntry
{
    [NameHash(0x5421c96c)] public string AccessKey { get; set; } = "";
    [NameHash(0xc252784b)] public PointerRef DataAsset { get; set; }
}
