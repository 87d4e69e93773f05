/*
 * Flag fields of the mod container's EBX, RES and chunk records and the mod's main category.
 * The set bits decide which optional fields follow in the stream, so bit positions are part of
 * the file format (the same bits as Modding's ModReader).
 */
namespace OpenFM.Core.Format;

[Flags]
public enum EbxFlags : byte
{
    IsAdded = 1 << 0,
    IsDirectlyModified = 1 << 1,
    AddToBundleRefTable = 1 << 2,
    HasLinkedAssets = 1 << 3,
    HasAddedBundles = 1 << 4,
    BundleAssignmentOnly = 1 << 5,
    HasParentBundleRef = 1 << 6,
    BundleRefOnly = 1 << 7,
}

[Flags]
public enum ResFlags : byte
{
    IsAdded = 1 << 0,
    IsDirectlyModified = 1 << 1,
    HasMeta = 1 << 2,
    HasLinkedAssets = 1 << 3,
    HasAddedBundles = 1 << 4,
    BundleAssignmentOnly = 1 << 5,
}

[Flags]
public enum ChunkFlags : ushort
{
    IsAdded = 1 << 0,
    IsLegacy = 1 << 1,
    AddToSuperBundle = 1 << 2,
    HasLogicalOffset = 1 << 3,
    HasLogicalSize = 1 << 4,
    HasH32 = 1 << 5,
    IsLegacyAdded = 1 << 6,
    HasAddedBundles = 1 << 7,
    BundleAssignmentOnly = 1 << 8,
}

/// <summary>Main category byte of the mod details header.</summary>
public enum ModMainCategory : byte
{
    Other = 0,
    Kits,
    Faces,
    Boots,
    Tattoos,
    OtherGraphics,
    Legacy,
    Custom = 255,
}

/// <summary>One mod frame of an OFM package: its file name and byte length.</summary>
public sealed class OfmModRef
{
    public string File { get; set; } = "";
    public long Length { get; set; }
}
