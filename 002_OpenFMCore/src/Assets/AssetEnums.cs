/*
 * Small enums the asset library names: texture shape, editor texture options, RES categories, the
 * kind byte of a saved edit and the wardrobe slot of a kit texture.
 */
namespace OpenFM.Core.Assets;

/// <summary>Shape of a texture, as the RES header codes it (values above 6 clamp to 6); code 4,
/// the game's one-dimensional array, is read like the other arrays.</summary>
public enum TextureDimension
{
    Texture2D = 0,
    Cube = 1,
    Texture3D = 2,
    Texture2DArray = 3,
    Texture3DArray = 4,
    Texture1D = 5,
    CubeArray = 6,
}

/// <summary>File format a texture is exported to.</summary>
public enum TextureExportFormat
{
    Dds,
    Png,
}

/// <summary>What an import does with a texture whose size differs from the original.</summary>
public enum TextureResizeMode
{
    Ask,
    Resize,
    Keep,
}

/// <summary>Coarse group of a RES type, for the asset tree.</summary>
public enum ResCategory
{
    Unknown,
    Texture,
    Mesh,
    Shader,
    Animation,
    Cloth,
    Hair,
    Morph,
    Physics,
    Sound,
    Ui,
    Script,
    Enlighten,
    Data,
}

/// <summary>Kind byte of a pending edit in a saved project (.oem).</summary>
public enum EditKind : byte
{
    EbxModified = 1,
    ResReplaced = 2,
    ChunkModified = 3,
    Legacy = 4,
    AssetAdded = 5,
    LocaleIni = 6,
    PlayerLua = LuaEdit.PlayerLuaKind,
    PlayerKitLua = LuaEdit.PlayerKitLuaKind,
}

/// <summary>Wardrobe slot of a kit texture.</summary>
public enum WardrobePiece
{
    Top,
    Bottom,
    Sock,
}

/// <summary>Who a wardrobe texture is for.</summary>
public enum Gender
{
    Both,
    Male,
    Female,
}
