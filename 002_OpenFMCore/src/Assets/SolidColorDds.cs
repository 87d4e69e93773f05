/*
 * Builds a whole DDS file of one colour. Build chooses an encoder by DXGI format, each encoder
 * repeats one block or pixel with Tile, and WrapDx10 prepends the header with the DX10 extension.
 * Unsupported formats fall back to RGBA8 UNORM with exactFormat cleared. Sizes are clamped to at
 * least 1, so zero or negative sizes still give a 1×1 image.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

internal static class SolidColorDds
{
    const uint DdsMagic = 0x20534444;       // "DDS "
    const uint FourccDx10 = 0x30315844;     // "DX10" — extended header follows the DDS_HEADER

    const int DXGI_FORMAT_BC1_UNORM = 71, DXGI_FORMAT_BC1_SRGB = 72;
    const int DXGI_FORMAT_BC3_UNORM = 77, DXGI_FORMAT_BC3_SRGB = 78;
    const int DXGI_FORMAT_R8G8B8A8_UNORM = 28, DXGI_FORMAT_R8G8B8A8_SRGB = 29;
    const int DXGI_FORMAT_B8G8R8A8_UNORM = 87, DXGI_FORMAT_B8G8R8A8_SRGB = 91;

    /// <summary>
    /// A solid-colour, mip-less DDS: <paramref name="dxgi"/> is the DXGI format,
    /// (<paramref name="width"/>, <paramref name="height"/>) the size and a/r/g/b are 0-255
    /// (alpha ignored for formats without one).
    /// <paramref name="exactFormat"/> reports whether the format is supported — unsupported
    /// formats get an RGBA8 placeholder instead.
    /// </summary>
    public static byte[] Build(int dxgi, int width, int height, byte r, byte g, byte b, byte a, out bool exactFormat)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        exactFormat = true;
        byte[] pixels;
        switch (dxgi)
        {
            case DXGI_FORMAT_BC1_UNORM: case DXGI_FORMAT_BC1_SRGB:
                pixels = Bc1Solid(width, height, r, g, b);
                break;
            case DXGI_FORMAT_BC3_UNORM: case DXGI_FORMAT_BC3_SRGB:
                pixels = Bc3Solid(width, height, r, g, b, a);
                break;
            case DXGI_FORMAT_R8G8B8A8_UNORM: case DXGI_FORMAT_R8G8B8A8_SRGB:
                pixels = Rgba8Solid(width, height, r, g, b, a, bgra: false);
                break;
            case DXGI_FORMAT_B8G8R8A8_UNORM: case DXGI_FORMAT_B8G8R8A8_SRGB:
                pixels = Rgba8Solid(width, height, r, g, b, a, bgra: true);
                break;
            default:
                exactFormat = false;
                // Switching dxgi makes the header describe the RGBA8 data actually written, not
                // the requested format.
                dxgi = DXGI_FORMAT_R8G8B8A8_UNORM;
                pixels = Rgba8Solid(width, height, r, g, b, a, bgra: false);
                break;
        }
        return WrapDx10(dxgi, width, height, pixels);
    }

    static byte[] Bc1Solid(int w, int h, byte r, byte g, byte b)
    {
        // Sizes round up to whole 4×4 blocks: 10×6 gives 3×2 = 6 blocks, so 48 bytes of BC1 data.
        int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
        ushort c = To565(r, g, b);
        var unit = new byte[8];                 // color0 == color1 forces 4-color opaque mode
        // Bytes 4 to 7, the texel indices, stay zero, so every texel picks colour 0.
        BinaryPrimitives.WriteUInt16LittleEndian(unit.AsSpan(0), c);
        BinaryPrimitives.WriteUInt16LittleEndian(unit.AsSpan(2), c);
        return Tile(unit, bw * bh);
    }

    static byte[] Bc3Solid(int w, int h, byte r, byte g, byte b, byte a)
    {
        int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
        ushort c = To565(r, g, b);
        var unit = new byte[16];                // alpha0 == alpha1 == a → 8-step ramp all == a
        // The alpha index bytes 2 to 7 stay zero and select alpha0 for every texel. Bytes 8 to 15
        // repeat the BC1 colour layout with zero indices.
        unit[0] = a; unit[1] = a;
        BinaryPrimitives.WriteUInt16LittleEndian(unit.AsSpan(8), c);
        BinaryPrimitives.WriteUInt16LittleEndian(unit.AsSpan(10), c);
        return Tile(unit, bw * bh);
    }

    static byte[] Rgba8Solid(int w, int h, byte r, byte g, byte b, byte a, bool bgra)
    {
        var px = new byte[4];
        if (bgra) { px[0] = b; px[1] = g; px[2] = r; px[3] = a; }
        else { px[0] = r; px[1] = g; px[2] = b; px[3] = a; }
        // Pixels are packed without row padding: w × h × 4 bytes, so 3×2 gives 24.
        return Tile(px, w * h);
    }

    static byte[] Tile(byte[] unit, int count)
    {
        var data = new byte[unit.Length * count];
        for (int i = 0; i < count; i++)
        {
            Buffer.BlockCopy(unit, 0, data, i * unit.Length, unit.Length);
        }
        return data;
    }

    static ushort To565(byte r, byte g, byte b)
    {
        // Scales each channel to 5 or 6 bits with rounding. For example, r=255 gives
        // (7905+127)/255 = 31 and g=128 gives (8064+127)/255 = 32. Red is packed into bits 11 to
        // 15, green into 5 to 10 and blue into 0 to 4.
        int r5 = (r * 31 + 127) / 255, g6 = (g * 63 + 127) / 255, b5 = (b * 31 + 127) / 255;
        return (ushort)((r5 << 11) | (g6 << 5) | b5);
    }

    /// <summary>DDS_HEADER + DDS_HEADER_DXT10 (148 bytes) followed by the mip-less pixel data.</summary>
    static byte[] WrapDx10(int dxgi, int width, int height, byte[] pixels)
    {
        // The magic, the 124-byte header and the 20-byte extension start at 0, 4 and 128. Fields
        // not written stay zero.
        var f = new byte[4 + 124 + 20];
        Span<byte> s = f.AsSpan();
        W32(s, 0, DdsMagic);
        W32(s, 4, 124);
        W32(s, 8, 0x1007);                      // CAPS|HEIGHT|WIDTH|PIXELFORMAT
        W32(s, 12, (uint)height);
        W32(s, 16, (uint)width);
        // The linear size is the whole pixel payload, since there is only one level.
        W32(s, 20, (uint)pixels.Length);
        W32(s, 24, 0);                          // depth
        W32(s, 28, 1);                          // mip count — always mip-less
        W32(s, 76, 32);                         // ddspf.dwSize
        W32(s, 80, 4);                          // DX10 extended pixel format
        W32(s, 84, FourccDx10);
        W32(s, 108, 0x1000);                    // dwCaps: DDSCAPS_TEXTURE
        W32(s, 128, (uint)dxgi);
        W32(s, 132, 3);                         // RESOURCE_DIMENSION_TEXTURE2D
        W32(s, 136, 0);                         // misc
        W32(s, 140, 1);                         // array size
        W32(s, 144, 0);                         // misc2 (alpha mode)
        // The pixel data follows the header directly, with nothing between them.
        var output = new MemoryStream(f.Length + pixels.Length);
        output.Write(f);
        output.Write(pixels);
        return output.ToArray();
    }

    static void W32(Span<byte> b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b[o..], v);
}
