/*
 * Immutable record of a texture resource's parsed metadata. Every field except the two computed
 * flags is required, so a reader must fill all of them in one object initializer. FormatKnown
 * rests on DxgiFormat being zero for unmapped formats, and IsTexture compares ResType with the
 * same constant WardrobeImport uses to filter catalog resources.
 */
using System;

namespace OpenFM.Core.Assets;

/// <summary>
/// Parsed metadata of a texture asset: the DDS header recovered from
/// <c>ResData</c> plus the surface/mip shape from <c>ResMeta</c>.
///
/// FIFA's texture resource splits the DDS in two: the resource carries the
/// DDS header and the chunk asset carries the raw pixels.
/// <see cref="TextureResource"/> reassembles a ready-to-read DDS.
/// </summary>
public sealed record TextureInfo
{
    /// <summary>Resource class of the asset.</summary>
    public required uint ResType { get; init; }

    /// <summary>
    /// Required like every other field; the record sets no default for it.
    /// </summary>
    public required TextureDimension Dimension { get; init; }

    /// <summary>Render format enumeration value.</summary>
    public required uint RenderFormat { get; init; }

    /// <summary>FIFA's name for the render format (<c>TextureFmt_DXT5</c> …).</summary>
    public required string RenderFormatName { get; init; }

    /// <summary>
    /// Width, Height and Depth describe the surface shape taken from ResMeta, alongside SliceCount
    /// and MipCount.
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Depth { get; init; }

    /// <summary>Array slices.</summary>
    public required int SliceCount { get; init; }

    /// <summary>
    /// MipSizes holds one size per mip level, and FirstMip indexes into the same mip range.
    /// </summary>
    public required int MipCount { get; init; }

    /// <summary>Index of the first mip that actually lives in chunk data.</summary>
    public required int FirstMip { get; init; }

    /// <summary>RID of the chunk asset that holds the pixel data.</summary>
    public required Guid ChunkId { get; init; }

    /// <summary>On-disk byte size of every mip level, index 0 = largest.</summary>
    public required uint[] MipSizes { get; init; }

    /// <summary>Total byte size of the whole chunk payload (all slices).</summary>
    public required uint ChunkSize { get; init; }

    /// <summary>DXGI format of the assembled DDS header
    /// (0 when <see cref="RenderFormat"/> has no DirectX equivalent).</summary>
    public required int DxgiFormat { get; init; }

    /// <summary>
    /// Together with BitsPerElement this describes how the format is stored; both are required even
    /// when FormatKnown is false.
    /// </summary>
    public required bool IsBlockCompressed { get; init; }
    public required int BitsPerElement { get; init; }

    /// <summary>
    /// The only nullable reference field, so consumers must handle a texture that has no group.
    /// </summary>
    public required string? TextureGroup { get; init; }

    /// <summary>The raw DDS header bytes as stored in the resource.</summary>
    public required byte[] RawHeader { get; init; }

    /// <summary>The <c>ResMeta</c> blob.</summary>
    public required byte[] ResMeta { get; init; }

    /// <summary>True when a DirectX DXGI equivalent of the render format is known.</summary>
    public bool FormatKnown => DxgiFormat != 0;

    /// <summary>True for the texture resource class (as opposed to e.g. video).</summary>
    public bool IsTexture => ResType == 1809719482u;
}
