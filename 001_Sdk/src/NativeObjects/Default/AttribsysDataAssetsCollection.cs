/*
 * Game types of the presentation data that the overlay registry merge reads by name: the
 * collection of attribute data assets and its rows, each an access key and a pointer to the data
 * asset. A host registers them with TypeRegistry like the rest of the game's types.
 */
using Sdk.Ebx;

namespace Sdk.NativeObjects.Default;

public class AttribsysDataAssetsCollection
{
    public List<AttribsysDataAssetEntry> AttribsysDataAssets { get; set; } = new();
}

public class AttribsysDataAssetEntry
{
    public string AccessKey { get; set; } = "";
    public PointerRef DataAsset { get; set; }
}
