/*
 * Two enums that name asset categories: AssetKind for what an edit targets, and the byte-sized
 * AddedResourceKind, whose explicit values start at one.
 */
namespace OpenFM.Core.Assets;

/// <summary>What kind of asset an edit adds or replaces.</summary>
public enum AssetKind
{
    Ebx,
    Res,
    Chunk,
}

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
