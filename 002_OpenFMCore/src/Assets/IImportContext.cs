/*
 * The byte-sized AddedResourceKind, whose explicit values start at one (AssetKind stands in
 * BundleInfo.cs).
 */
namespace OpenFM.Core.Assets;

/// <summary>What kind of added resource is meant.</summary>
public enum AddedResourceKind : byte
{
    /// <summary>A newly created EBX.</summary>
    Ebx = 1,
    /// <summary>A newly created RES resource.</summary>
    Res = 2,
    /// <summary>A chunk.</summary>
    Chunk = 3,
}
