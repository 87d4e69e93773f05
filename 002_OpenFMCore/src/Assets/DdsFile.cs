/*
 * Reads DDS texture headers and decodes their largest image into BGRA bytes for preview. TryParse
 * validates the header, maps a DXGI or FourCC code to a format name and block size, and checks
 * that mip0 fits in the file. DecodeToBgra32 then picks a decoder by that format name's prefix.
 * BC1, BC3, BC4 and BC5 go to TextureDecoder, while BC2 and 32-bit linear pixels are decoded
 * locally. Only mip0 is ever located or decoded, and the format string produced by TryParse is the
 * only information passed between the two steps.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

/// <summary>
/// Structural values of a parsed DDS header: dimensions, mip count, format name and
/// the location of mip0 inside the file.
/// </summary>
public readonly record struct DdsInfo(
    int Width,
    int Height,
    int MipCount,
    string FormatName,
    int Mip0Offset,
    int Mip0Length);

/// <summary>
/// Header-first parsing and CPU decode of DDS texture containers. Layout: the 128-byte
/// header (plus the 20-byte DX10 extension when present) followed by mip0 as BC blocks
/// or linear 32-bit rows.
/// </summary>
public static class DdsFile
{
    /// <summary>
    /// Both magics are read as little-endian 32-bit values, so the first character sits in the
    /// lowest byte.
    /// </summary>
    private const uint Magic = 0x20534444;          // "DDS "
    private const uint FourccDx10 = 0x30315844;     // "DX10"

    /// <summary>True when the bytes start with the DDS magic and header size.</summary>
    public static bool LooksLikeDds(ReadOnlySpan<byte> file)
        => file.Length >= 128 && U32(file, 0) == Magic && U32(file, 4) == 124;

    /// <summary>
    /// Identifies a preview-able image container by magic bytes: DDS, PNG, or JPEG.
    /// Returns the matching extension ("dds" / "png" / "jpeg") or "" when the bytes
    /// do not start with any supported signature.
    /// </summary>
    public static string SniffImage(ReadOnlySpan<byte> file)
    {
        // Signatures are tested in the order PNG, JPEG, then DDS. Only the DDS test needs a full
        // 128-byte header.
        if (file.Length >= 4 && file[0] == 0x89 && file[1] == (byte)'P' &&
            file[2] == (byte)'N' && file[3] == (byte)'G') return "png";
        if (file.Length >= 3 && file[0] == 0xFF && file[1] == 0xD8 && file[2] == 0xFF) return "jpeg";
        return LooksLikeDds(file) ? "dds" : "";
    }

    /// <summary>Parses only the structural header values callers need for disclosure/preview sizing.</summary>
    public static bool TryParse(ReadOnlySpan<byte> file, out DdsInfo info)
    {
        info = default;
        if (!LooksLikeDds(file))
            return false;

        // Height is stored before width in the DDS header. Both dimensions must be between 1 and
        // 32768.
        int headerHeight = (int)U32(file, 12);
        int headerWidth = (int)U32(file, 16);
        if (headerWidth <= 0 || headerHeight <= 0 || headerWidth > 32768 || headerHeight > 32768)
            return false;
        // A mip count of 0 in the header is treated as 1.
        int mipCount = Math.Max(1, (int)U32(file, 28));
        uint flags = U32(file, 80);
        // The FourCC is used only when the DDPF_FOURCC flag (0x4) is set; otherwise the
        // uncompressed path is taken.
        uint fourcc = (flags & 0x4) != 0 ? U32(file, 84) : 0;

        // Block size 0 marks the uncompressed path below; >0 is a BC block format.
        string format;
        int blockSize;
        int payloadOffset = 128;
        if (fourcc == FourccDx10)
        {
            if (file.Length < 148)
                return false;               // DX10 header but truncated extension
            // The DX10 extension adds 20 bytes, so mip0 starts at 148 instead of 128.
            payloadOffset = 148;
            (format, blockSize) = U32(file, 128) switch
            {
                70 or 71 => ("BC1_UNORM", 8),
                72 => ("BC1_SRGB", 8),
                73 or 74 => ("BC2_UNORM", 16),
                75 => ("BC2_SRGB", 16),
                76 or 77 => ("BC3_UNORM", 16),
                78 => ("BC3_SRGB", 16),
                79 or 80 => ("BC4_UNORM", 8),
                81 => ("BC4_SNORM", 8),
                82 or 83 => ("BC5_UNORM", 16),
                84 => ("BC5_SNORM", 16),
                97 or 98 => ("BC7_UNORM", 16),
                99 => ("BC7_SRGB", 16),
                27 or 28 => ("R8G8B8A8_UNORM", 0),
                29 => ("R8G8B8A8_SRGB", 0),
                30 => ("R8G8B8A8_UINT", 0),
                31 => ("R8G8B8A8_SNORM", 0),
                32 => ("R8G8B8A8_SINT", 0),
                87 or 90 => ("B8G8R8A8_UNORM", 0),
                91 => ("B8G8R8A8_SRGB", 0),
                88 or 92 => ("B8G8R8X8_UNORM", 0),
                93 => ("B8G8R8X8_SRGB", 0),
                _ => ("", -1),
            };
            if (blockSize < 0)
                return false;
        }
        else if (fourcc != 0)
        {
            (format, blockSize) = fourcc switch
            {
                0x31545844 => ("BC1_UNORM", 8),     // "DXT1"
                0x32545844 or 0x33545844 => ("BC2_UNORM", 16),  // "DXT2" | "DXT3"
                0x34545844 or 0x35545844 => ("BC3_UNORM", 16),  // "DXT4" | "DXT5"
                0x31495441 or 0x55344342 => ("BC4_UNORM", 8),   // "ATI1" | "BC4U"
                0x32495441 or 0x55354342 => ("BC5_UNORM", 16),  // "ATI2" | "BC5U"
                _ => ("", -1),
            };
            if (blockSize < 0)
                return false;
        }
        else
        {
            // Uncompressed path: DDPF_RGB (0x40) + 32 bpp (bit count at offset 88)
            // + 8-bit RGB channel masks; alpha mask optional.
            if ((flags & 0x40) == 0 || U32(file, 88) != 32)
                return false;
            uint rMask = U32(file, 92);
            uint gMask = U32(file, 96);
            uint bMask = U32(file, 100);
            uint aMask = U32(file, 104);
            // Green must occupy the middle byte. Red and blue masks then decide between RGBA and
            // BGRA order, and an alpha mask of exactly 0xFF000000 selects the A variant over X.
            if (gMask != 0x0000FF00)
                return false;
            bool alpha = aMask == 0xFF000000;
            if (rMask == 0x000000FF && bMask == 0x00FF0000)
                format = alpha ? "R8G8B8A8_UNORM" : "R8G8B8X8_UNORM";
            else if (rMask == 0x00FF0000 && bMask == 0x000000FF)
                format = alpha ? "B8G8R8A8_UNORM" : "B8G8R8X8_UNORM";
            else
                return false;
            blockSize = 0;
        }

        // For BC formats, the size is the number of 4×4 blocks times the block size. For example,
        // a 5×5 BC1 image has 2×2 blocks of 8 bytes, which is 32. For linear formats, the last row
        // needs only its tight width, so a 4×2 image with pitch 16 needs 16 + 16 = 32 bytes.
        long pitch = blockSize > 0
            ? (long)Math.Max(1, (headerWidth + 3) / 4) * Math.Max(1, (headerHeight + 3) / 4) * blockSize
            : (long)(headerHeight - 1) * RowPitch(file, headerWidth) + (long)headerWidth * 4;
        // The sum is computed as a long to avoid overflow. Rejecting the file here ensures the
        // later payload slice never goes past the end of the file.
        if ((long)payloadOffset + pitch > file.Length)
            return false;

        info = new DdsInfo(headerWidth, headerHeight, mipCount, format, payloadOffset, (int)pitch);
        return true;
    }

    /// <summary>
    /// Decodes mip0 of a parsed DDS. Null on BC7 or malformed headers;
    /// callers fall back to the hex preview.
    /// </summary>
    public static byte[]? DecodeToBgra32(ReadOnlySpan<byte> file, out int width, out int height)
    {
        width = height = 0;
        if (!TryParse(file, out DdsInfo info))
            return null;
        width = info.Width;
        height = info.Height;
        // TryParse has already checked that this slice fits, so the decoders receive exactly mip0
        // and nothing more.
        var payload = file.Slice(info.Mip0Offset, info.Mip0Length);

        string format = info.FormatName;
        if (format.StartsWith("BC1", StringComparison.Ordinal))
            return TextureDecoder.DecodeBc1Pixels(payload, width, height).Bgra;
        if (format.StartsWith("BC2", StringComparison.Ordinal))
            return DecodeBc2(payload, width, height);
        if (format.StartsWith("BC3", StringComparison.Ordinal))
            return TextureDecoder.DecodeBc3Pixels(payload, width, height).Bgra;
        if (format.StartsWith("BC4", StringComparison.Ordinal))
            return TextureDecoder.DecodeBc4Pixels(payload, width, height).Bgra;
        if (format.StartsWith("BC5", StringComparison.Ordinal))
            return TextureDecoder.DecodeBc5Pixels(payload, width, height).Bgra;
        if (format.StartsWith("BC7", StringComparison.Ordinal))
            return null;   // BC7 is not decoded
        // Both flags are read from fixed positions in names such as R8G8B8A8_UNORM: index 0 is R
        // or B, and index 6 is A or X.
        bool bgrOrder = format[0] == 'B';          // B8G8R8.. vs R8G8B8..
        bool hasAlpha = format[6] == 'A';          // ..A8.. vs ..X8..
        // The row pitch is recomputed from the header so that rows padded by a declared pitch are
        // stepped correctly.
        return DecodeUncompressed(payload, width, height, RowPitch(file, width), bgrOrder, hasAlpha);
    }

    private static int RowPitch(ReadOnlySpan<byte> file, int width)
    {
        // DDS_PITCH flag set and sane: trust the header; else tight packing.
        int tight = width * 4;
        uint flags = U32(file, 8);
        uint pitch = U32(file, 20);
        // The header pitch is trusted only when the DDSD_PITCH flag (0x8) is set and the value
        // lies between the tight width and 1024 bytes above it. For a width of 100, tight is 400,
        // so any pitch from 400 to 1424 is accepted.
        return (flags & 0x8) != 0 && pitch >= tight && pitch <= tight + 1024 ? (int)pitch : tight;
    }

    private static byte[] DecodeUncompressed(ReadOnlySpan<byte> src, int w, int h, int pitch,
        bool bgraOrder, bool hasAlpha)
    {
        // Output is always tightly packed at 4 bytes per pixel, whatever the source pitch.
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            var row = src.Slice(y * pitch, w * 4);
            for (int x = 0; x < w; x++)
            {
                int s = x * 4, d = (y * w + x) * 4;
                if (bgraOrder)
                {
                    bgra[d] = row[s];          // B
                    bgra[d + 1] = row[s + 1];  // G
                    bgra[d + 2] = row[s + 2];  // R
                }
                else
                {
                    bgra[d] = row[s + 2];      // B
                    bgra[d + 1] = row[s + 1];  // G
                    bgra[d + 2] = row[s];      // R
                }
                // X formats get a fully opaque alpha value of 255.
                bgra[d + 3] = hasAlpha ? row[s + 3] : (byte)255;
            }
        }
        return bgra;
    }

    private static byte[] DecodeBc2(ReadOnlySpan<byte> src, int w, int h)
    {
        // BC2/DXT3 = explicit 4-bit alpha per texel + BC1-style colors.
        var bgra = new byte[w * h * 4];
        // Dimensions are rounded up to whole blocks. Texels falling outside the image are skipped
        // below.
        int bw = (w + 3) / 4, bh = (h + 3) / 4;
        int p = 0;
        Span<uint> pal = stackalloc uint[4];
        for (int by = 0; by < bh; by++)
        for (int bx = 0; bx < bw; bx++)
        {
            // Each 16-byte block holds 8 bytes of 4-bit alpha, followed by two RGB565 endpoints
            // and 32 bits of 2-bit color indices.
            ulong alpha = BinaryPrimitives.ReadUInt64LittleEndian(src.Slice(p, 8));
            ushort c0 = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(p + 8, 2));
            ushort c1 = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(p + 10, 2));
            uint idx = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(p + 12, 4));
            var (r0, g0, b0) = From565(c0);
            var (r1, g1, b1) = From565(c1);
            pal[0] = Rgb(r0, g0, b0);
            pal[1] = Rgb(r1, g1, b1);
            // BC2 always uses four-color mode. The two middle entries are at 1/3 and 2/3 between
            // the endpoints, with no transparent entry.
            pal[2] = Rgb((byte)((2 * r0 + r1) / 3), (byte)((2 * g0 + g1) / 3), (byte)((2 * b0 + b1) / 3));
            pal[3] = Rgb((byte)((r0 + 2 * r1) / 3), (byte)((g0 + 2 * g1) / 3), (byte)((b0 + 2 * b1) / 3));
            for (int i = 0; i < 16; i++)
            {
                // Texel i sits at column i&3 and row i>>2 within the block, so i = 6 maps to
                // column 2, row 1.
                int x = bx * 4 + (i & 3), y = by * 4 + (i >> 2);
                if (x >= w || y >= h) continue;
                uint px = pal[(int)((idx >> (2 * i)) & 3)];
                int d = (y * w + x) * 4;
                bgra[d] = (byte)px;
                bgra[d + 1] = (byte)(px >> 8);
                bgra[d + 2] = (byte)(px >> 16);
                // The 4-bit alpha is expanded by multiplying by 17, so 15 becomes 255 and 8
                // becomes 136.
                bgra[d + 3] = (byte)(((alpha >> (4 * i)) & 0xF) * 17);
            }
            p += 16;
        }
        return bgra;
    }

    private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(o));

    private static (byte r, byte g, byte b) From565(ushort c)
    {
        int r = (c >> 11) & 0x1F, g = (c >> 5) & 0x3F, b = c & 0x1F;
        // Top bits are copied into the low bits so full intensity maps to 255. For example, red 31
        // gives 248 | 7 = 255, and green 63 gives 252 | 3 = 255.
        return ((byte)((r << 3) | (r >> 2)), (byte)((g << 2) | (g >> 4)), (byte)((b << 3) | (b >> 2)));
    }

    /// <summary>
    /// Packs with blue in the low byte, so writing the bytes low to high produces B, G, R order.
    /// </summary>
    private static uint Rgb(byte r, byte g, byte b) => (uint)r << 16 | (uint)g << 8 | b;
}
