/*
 * BC7 block decoding for TextureDecoder, handed on to the BCnEncoder.Net package, which decodes
 * every BC7 mode; its RGBA result is reordered into the BGRA8 layout the other decoders produce.
 */
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace OpenFM.Core.Assets;

/// <summary>Decodes BC7 (BPTC) block data to BGRA8.</summary>
public static class Bc7Decoder
{
    /// <summary>True for the BC7 render formats (UNORM and SRGB alike).</summary>
    public static bool IsBc7(string renderFormatName) => renderFormatName.StartsWith("BC7", StringComparison.Ordinal);

    /// <summary>Decodes the top <paramref name="w"/> x <paramref name="h"/> level of the blocks.</summary>
    public static byte[] Decode(ReadOnlySpan<byte> blocks, int w, int h)
    {
        ColorRgba32[] px = new BcDecoder().DecodeRaw(blocks.ToArray(), w, h, CompressionFormat.Bc7);
        var bgra = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            bgra[i * 4] = px[i].b; bgra[i * 4 + 1] = px[i].g; bgra[i * 4 + 2] = px[i].r; bgra[i * 4 + 3] = px[i].a;
        }
        return bgra;
    }
}
