/*
 * Turns a BGRA8 pixel buffer into block-compressed texture data. Each public encoder walks the
 * image in 4x4 tiles, row by row, and copies each tile into four 16-entry channel spans with
 * ReadTile. It passes those spans to a per-format block encoder and appends the fixed-size block
 * to one output array. Colour endpoints start from a principal-axis fit, then alternate
 * nearest-palette index picking with least-squares refits against 565-quantised palettes. Encode
 * chooses the encoder from the RenderFormat name prefix, and ToDds prepends a DDS header with the
 * matching DXGI code and block size.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace OpenFM.Core.Assets;

/// <summary>
/// Re-encodes a decoded BGRA8 surface into a RenderFormat block format,
/// optionally wrapped as a DX10 DDS file.
/// Covered formats and their DXGI codes:
///   BC1 -> DXGI 71/72 UNORM(_SRGB)
///   BC3 -> DXGI 77/78 UNORM(_SRGB)
///   BC4 -> DXGI 80 UNORM
///   BC5 -> DXGI 83 UNORM
///   BC7 -> DXGI 98/99 UNORM(_SRGB)
/// <see cref="Encode"/> returns null for any other format;
/// <see cref="ToDds"/> throws NotSupportedException for those.
/// </summary>
public static partial class BcnEncoder
{
    // ---------------------------------------------------------------- BC1
    public static byte[] EncodeBc1(ReadOnlySpan<byte> bgra, int w, int h)
    {
        // Tile counts round up so a partial edge tile still gets a block. For w = 10 this gives
        // (10 + 3) / 4 = 3 tiles across. BC1 stores 8 bytes per tile.
        int tilesX = (w + 3) / 4, tilesY = (h + 3) / 4;
        var dst = new byte[tilesX * tilesY * 8];
        // The channel spans live on the stack and are reused for every tile. ReadTile overwrites
        // all 16 entries each time, so nothing carries over from the previous tile.
        Span<int> R = stackalloc int[16], G = stackalloc int[16];
        Span<int> B = stackalloc int[16], A = stackalloc int[16];

        // Blocks are written in the same row-major tile order the loops visit, so outOfs alone
        // tracks the destination.
        int outOfs = 0;
        for (int by = 0; by < tilesY; by++)
        for (int bx = 0; bx < tilesX; bx++)
        {
            ReadTile(bgra, w, h, bx, by, R, G, B, A);
            // The BC1 block here holds only RGB, so the alpha that ReadTile fills does not reach
            // the output.
            EncodeColorBlock(R, G, B, dst.AsSpan(outOfs, 8));
            outOfs += 8;
        }
        return dst;
    }

    // ---------------------------------------------------------------- BC3
    // 16 bytes/block: 8-byte alpha block (BC4) followed by an 8-byte BC1
    // colour block. Alpha comes from the BGRA alpha channel, colour from
    // RGB.
    public static byte[] EncodeBc3(ReadOnlySpan<byte> bgra, int w, int h)
    {
        int tilesX = (w + 3) / 4, tilesY = (h + 3) / 4;
        var dst = new byte[tilesX * tilesY * 16];
        Span<int> R = stackalloc int[16], G = stackalloc int[16];
        Span<int> B = stackalloc int[16], A = stackalloc int[16];

        int outOfs = 0;
        for (int by = 0; by < tilesY; by++)
        for (int bx = 0; bx < tilesX; bx++)
        {
            ReadTile(bgra, w, h, bx, by, R, G, B, A);
            // The alpha half occupies the first 8 bytes and the colour half the last 8. Swapping
            // the offsets would make decoders read alpha and colour exchanged.
            EncodeScalarBlock(A, dst.AsSpan(outOfs, 8));
            EncodeColorBlock(R, G, B, dst.AsSpan(outOfs + 8, 8));
            outOfs += 16;
        }
        return dst;
    }

    // ---------------------------------------------------------------- BC4
    public static byte[] EncodeBc4(ReadOnlySpan<byte> bgra, int w, int h)
    {
        // BC4 uses 8 bytes per tile, like BC1, which BlockBytesFor also assumes when ToDds sizes
        // the header.
        int tilesX = (w + 3) / 4, tilesY = (h + 3) / 4;
        var dst = new byte[tilesX * tilesY * 8];
        Span<int> R = stackalloc int[16], G = stackalloc int[16];
        Span<int> B = stackalloc int[16], A = stackalloc int[16];

        int outOfs = 0;
        for (int by = 0; by < tilesY; by++)
        for (int bx = 0; bx < tilesX; bx++)
        {
            ReadTile(bgra, w, h, bx, by, R, G, B, A);
            // Single-channel: use R channel as the source value
            EncodeScalarBlock(R, dst.AsSpan(outOfs, 8));
            outOfs += 8;
        }
        return dst;
    }

    // ---------------------------------------------------------------- BC5
    public static byte[] EncodeBc5(ReadOnlySpan<byte> bgra, int w, int h)
    {
        int tilesX = (w + 3) / 4, tilesY = (h + 3) / 4;
        var dst = new byte[tilesX * tilesY * 16];
        Span<int> R = stackalloc int[16], G = stackalloc int[16];
        Span<int> B = stackalloc int[16], A = stackalloc int[16];

        int outOfs = 0;
        for (int by = 0; by < tilesY; by++)
        for (int bx = 0; bx < tilesX; bx++)
        {
            ReadTile(bgra, w, h, bx, by, R, G, B, A);
            // R fills the first 8-byte half and G the second; B and A never reach the output.
            EncodeScalarBlock(R, dst.AsSpan(outOfs, 8));
            EncodeScalarBlock(G, dst.AsSpan(outOfs + 8, 8));
            outOfs += 16;
        }
        return dst;
    }

    // ---------------------------------------------------------------- BC7
    // Each tile is emitted as a BC7 Mode 6 block: 7-bit endpoint components
    // with a shared p-bit and 4-bit per-pixel indices.
    public static byte[] EncodeBc7Opaque(ReadOnlySpan<byte> bgra, int w, int h)
    {
        // Every BC7 block is 16 bytes, whatever the tile contains.
        int tilesX = (w + 3) / 4, tilesY = (h + 3) / 4;
        var dst = new byte[tilesX * tilesY * 16];
        Span<int> R = stackalloc int[16], G = stackalloc int[16];
        Span<int> B = stackalloc int[16], A = stackalloc int[16];

        int outOfs = 0;
        for (int by = 0; by < tilesY; by++)
        for (int bx = 0; bx < tilesX; bx++)
        {
            ReadTile(bgra, w, h, bx, by, R, G, B, A);
            EncodeBc7Mode6Block(R, G, B, dst.AsSpan(outOfs, 16));
            outOfs += 16;
        }
        return dst;
    }

    // ---------------------------------------------------------------- dispatch

    /// <summary>Encodes the surface into the block format named by the
    /// RenderFormat; null when the format is not supported.</summary>
    public static byte[]? Encode(string renderFormatName, ReadOnlySpan<byte> bgra, int w, int h)
    {
        // A null name returns null instead of throwing, so ToDds reports it as unsupported.
        if (renderFormatName == null) return null;
        // Matching is by ordinal prefix and is case-sensitive, so any suffix such as _UNORM or
        // _SRGB selects the same encoder, while a lowercase name returns null. The sRGB
        // distinction only affects the DXGI code that DxgiFor picks.
        if (renderFormatName.StartsWith("BC1", StringComparison.Ordinal)) return EncodeBc1(bgra, w, h);
        if (renderFormatName.StartsWith("BC3", StringComparison.Ordinal)) return EncodeBc3(bgra, w, h);
        if (renderFormatName.StartsWith("BC4", StringComparison.Ordinal)) return EncodeBc4(bgra, w, h);
        if (renderFormatName.StartsWith("BC5", StringComparison.Ordinal)) return EncodeBc5(bgra, w, h);
        if (renderFormatName.StartsWith("BC7", StringComparison.Ordinal)) return EncodeBc7Opaque(bgra, w, h);
        return null;
    }

    /// <summary>Encodes the surface and wraps the blocks in a DX10 DDS file.</summary>
    public static byte[] ToDds(string renderFormatName, ReadOnlySpan<byte> bgra, int w, int h)
    {
        // Encode and both lookups test the same prefixes, so once Encode succeeds DxgiFor cannot
        // throw.
        byte[]? blocks = Encode(renderFormatName, bgra, w, h);
        if (blocks == null)
            throw new NotSupportedException($"BcnEncoder cannot encode RenderFormat '{renderFormatName}'.");
        int dxgi = DxgiFor(renderFormatName);
        int blockBytes = BlockBytesFor(renderFormatName);
        return WrapDx10Dds(blocks, w, h, dxgi, blockBytes);
    }

    // Sequential bit writer into a 128-bit block, LSB-first within each byte
    // and within each value.
    private ref struct Bc7BitWriter
    {
        /// <summary>
        /// The destination block; a ref struct is needed to hold a Span field.
        /// </summary>
        private readonly Span<byte> _data;
        /// <summary>
        /// Absolute bit position from the block start: the byte index is _bit &gt;&gt; 3 and the
        /// bit within that byte is _bit &amp; 7.
        /// </summary>
        private int _bit;
        /// <summary>
        /// Clearing first is required because Write only ORs in set bits and never clears bits that
        /// should be zero.
        /// </summary>
        public Bc7BitWriter(Span<byte> data) { _data = data; _data.Clear(); _bit = 0; }
        /// <summary>
        /// Writes the low count bits of value, least significant first, and ignores higher bits.
        /// For example, Write(5, 3) at bit 6 sets bit 6 of byte 0 and bit 0 of byte 1, leaving bit
        /// 7 clear.
        /// </summary>
        public void Write(int value, int count)
        {
            for (int k = 0; k < count; k++)
            {
                if (((value >> k) & 1) != 0) { _data[_bit >> 3] |= (byte)(1 << (_bit & 7)); }
                _bit++;
            }
        }
    }

    // Quantise a reconstruction target to a 7-bit endpoint code (mode 6, 7+p
    // bits per component) for a given shared p-bit.
    private static int Quant7(int target, int pbit)
    {
        // Mode 6 rebuilds a component as (code << 1) | pbit, so the code is the target minus the
        // p-bit, halved. Math.Round uses banker's rounding here: target 200 with pbit 1 gives
        // 99.5, which rounds to 100 and rebuilds as 201.
        int q = (int)Math.Round((target - pbit) / 2.0);
        // Clamping keeps codes within 7 bits near the top. For example, target 255 with pbit 0
        // rounds 127.5 to 128, clamps to 127 and rebuilds as 254.
        return Math.Clamp(q, 0, 127);
    }

    // Pick the parity bit minimising error against the (unquantised) target;
    // returns the winning p and the raw 7-bit codes for that p.
    private static void BestPbit(int r, int g, int b, out int pbit,
                                 out int rawR, out int rawG, out int rawB)
    {
        // bestP starts at 1, but the p = 0 pass always replaces it because any error is below
        // int.MaxValue.
        int bestP = 1, bestErr = int.MaxValue, br = 0, bg = 0, bb = 0;
        for (int p = 0; p <= 1; p++)
        {
            int qr = Quant7(r, p), qg = Quant7(g, p), qb = Quant7(b, p);
            // Error is measured on the rebuilt 8-bit value rather than the code, so both p-bits
            // are compared on what a decoder produces.
            int dr = ((qr << 1) | p) - r, dg = ((qg << 1) | p) - g, db = ((qb << 1) | p) - b;
            int err = dr * dr + dg * dg + db * db;
            // Strict < means a tie keeps p = 0. For (200, 100, 50), p = 0 is exact, while p = 1
            // rebuilds 201, 101, 49 for an error of 3.
            if (err < bestErr) { bestErr = err; bestP = p; br = qr; bg = qg; bb = qb; }
        }
        pbit = bestP; rawR = br; rawG = bg; rawB = bb;
    }

    // 6-bit interpolation weights.
    private static readonly int[] Bc7Weights4 = { 0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64 };

    // Index of the interpolated endpoint colour closest to the pixel.
    private static int NearestBc7(int r, int g, int b, int r0, int g0, int b0, int r1, int g1, int b1)
    {
        int best = 0, bestErr = int.MaxValue;
        for (int k = 0; k < 16; k++)
        {
            int wt = Bc7Weights4[k];
            // The +32 rounds to nearest before the shift by 6. For example, r0 = 0 and r1 = 255 at
            // index 8 (weight 34) gives (8670 + 32) >> 6 = 135.
            int ir = (r0 * (64 - wt) + r1 * wt + 32) >> 6;
            int ig = (g0 * (64 - wt) + g1 * wt + 32) >> 6;
            int ib = (b0 * (64 - wt) + b1 * wt + 32) >> 6;
            int dr = r - ir, dg = g - ig, db = b - ib;
            int err = dr * dr + dg * dg + db * db;
            // Ties keep the lowest index.
            if (err < bestErr) { bestErr = err; best = k; }
        }
        return best;
    }

    /// <summary>
    /// Refits both endpoints for fixed indices by least squares, minimising the summed squared
    /// distance between each pixel and (1 - w) * e0 + w * e1. A, Bb and C are the weight sums of
    /// the 2x2 normal equations, shared by all three channels. It returns false and leaves the
    /// endpoints untouched when the system is near singular.
    /// </summary>
    private static bool SolveBc7Endpoints(ReadOnlySpan<int> R, ReadOnlySpan<int> G, ReadOnlySpan<int> B,
        ReadOnlySpan<int> idx, ref double e0r, ref double e0g, ref double e0b,
        ref double e1r, ref double e1g, ref double e1b)
    {
        double A = 0, Bb = 0, C = 0, p0r = 0, p0g = 0, p0b = 0, p1r = 0, p1g = 0, p1b = 0;
        for (int i = 0; i < 16; i++)
        {
            double w = Bc7Weights4[idx[i]] / 64.0, omw = 1.0 - w;
            A += omw * omw; Bb += omw * w; C += w * w;
            p0r += omw * R[i]; p0g += omw * G[i]; p0b += omw * B[i];
            p1r += w * R[i]; p1g += w * G[i]; p1b += w * B[i];
        }
        // The determinant is zero when every pixel has the same weight. For example, all indices 0
        // make C and Bb zero.
        double det = A * C - Bb * Bb;
        if (Math.Abs(det) < 1e-9) return false;
        double inv = 1.0 / det;
        // Cramer's rule gives each endpoint, clamped to the 0..255 range a component can hold.
        e0r = Clamp255((C * p0r - Bb * p1r) * inv); e0g = Clamp255((C * p0g - Bb * p1g) * inv); e0b = Clamp255((C * p0b - Bb * p1b) * inv);
        e1r = Clamp255((A * p1r - Bb * p0r) * inv); e1g = Clamp255((A * p1g - Bb * p0g) * inv); e1b = Clamp255((A * p1b - Bb * p0b) * inv);
        return true;
    }

    /// <summary>
    /// Makes the first endpoint guess by fitting a line through the tile's colours along their
    /// direction of greatest spread. The two extreme projections become the endpoints.
    /// </summary>
    private static void PrincipalAxisEndpoints(ReadOnlySpan<int> R, ReadOnlySpan<int> G, ReadOnlySpan<int> B,
        out double e0r, out double e0g, out double e0b, out double e1r, out double e1g, out double e1b)
    {
        double mr = 0, mg = 0, mb = 0;
        for (int i = 0; i < 16; i++) { mr += R[i]; mg += G[i]; mb += B[i]; }
        mr /= 16; mg /= 16; mb /= 16;
        // Entries of the unnormalised 3x3 covariance matrix of the tile's colours.
        double sxx = 0, syy = 0, szz = 0, sxy = 0, sxz = 0, syz = 0;
        for (int i = 0; i < 16; i++)
        {
            double x = R[i] - mr, y = G[i] - mg, z = B[i] - mb;
            sxx += x * x; syy += y * y; szz += z * z; sxy += x * y; sxz += x * z; syz += y * z;
        }
        double ax = 1, ay = 1, az = 1;
        // Power iteration is seeded with the channel axis of largest variance, so it does not
        // start orthogonal to the dominant direction.
        if (sxx >= syy && sxx >= szz) { ax = 1; ay = 0; az = 0; }
        else if (syy >= szz) { ax = 0; ay = 1; az = 0; }
        else { ax = 0; ay = 0; az = 1; }
        // Each of up to 12 steps multiplies the axis by the covariance matrix and renormalises,
        // moving it toward the principal eigenvector. A flat tile yields a zero product and stops,
        // keeping the seed axis.
        for (int it = 0; it < 12; it++)
        {
            double x = sxx * ax + sxy * ay + sxz * az;
            double y = sxy * ax + syy * ay + syz * az;
            double z = sxz * ax + syz * ay + szz * az;
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len < 1e-12) break;
            ax = x / len; ay = y / len; az = z / len;
        }
        // Pixel projections onto the axis. In a flat tile they are all 0, so both endpoints equal
        // the mean colour.
        double mn = double.MaxValue, mx = double.MinValue;
        for (int i = 0; i < 16; i++)
        {
            double proj = (R[i] - mr) * ax + (G[i] - mg) * ay + (B[i] - mb) * az;
            if (proj < mn) mn = proj;
            if (proj > mx) mx = proj;
        }
        // Clamping keeps the line's end points inside the 0..255 colour cube.
        e0r = Clamp255(mr + ax * mn); e0g = Clamp255(mg + ay * mn); e0b = Clamp255(mb + az * mn);
        e1r = Clamp255(mr + ax * mx); e1g = Clamp255(mg + ay * mx); e1b = Clamp255(mb + az * mx);
    }

    // Common DX10 DDS wrapper.
    private static byte[] WrapDx10Dds(byte[] blocks, int w, int h, int dxgi, int blockBytes)
    {
        // Max(1, ...) keeps at least one block in the size field even when a dimension is zero.
        int blocksX = Math.Max(1, (w + 3) / 4);
        int blocksY = Math.Max(1, (h + 3) / 4);
        int topMip = blocksX * blocksY * blockBytes;
        // 148 bytes: the 4-byte magic, the 124-byte DDS header and the 20-byte DX10 extension,
        // with block data following directly.
        int hdr = 4 + 124 + 20;
        var file = new byte[hdr + blocks.Length];
        static void W32(Span<byte> s, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(o, 4), v);
        var sp = file.AsSpan();
        W32(sp,  0, 0x20534444);
        W32(sp,  4, 124);
        // DDS header flags marking caps, height, width, pixel format and linear size as valid.
        W32(sp,  8, 0x0008_1007);
        W32(sp, 12, (uint)h);
        W32(sp, 16, (uint)w);
        // Byte size of the single top mip level. For example, a 256x256 BC1 image gives 64 * 64 *
        // 8 = 32768.
        W32(sp, 20, (uint)topMip);
        W32(sp, 24, 0);
        // The mip count is 1 because only the top level is written.
        W32(sp, 28, 1);
        // The pixel format starts at offset 76: its size (32), the FourCC flag and the FourCC that
        // directs readers to the DX10 extension.
        W32(sp, 76, 32);
        W32(sp, 80, 0x04);
        W32(sp, 84, 0x30315844);
        W32(sp,108, 0x1000);
        // DX10 extension fields: the DXGI format, a 2D texture dimension (3), no misc flags and an
        // array size of 1.
        W32(sp,128, (uint)dxgi);
        W32(sp,132, 3);
        W32(sp,136, 0);
        W32(sp,140, 1);
        W32(sp,144, 0);
        blocks.CopyTo(sp.Slice(hdr));
        return file;
    }

    /// <summary>
    /// SRGB is matched anywhere in the name. BC4 and BC5 map to a single code regardless.
    /// </summary>
    private static int DxgiFor(string name)
    {
        if (name.StartsWith("BC1", StringComparison.Ordinal))
            return name.Contains("SRGB", StringComparison.Ordinal) ? 72 : 71;
        if (name.StartsWith("BC3", StringComparison.Ordinal))
            return name.Contains("SRGB", StringComparison.Ordinal) ? 78 : 77;
        if (name.StartsWith("BC4", StringComparison.Ordinal)) return 80;
        if (name.StartsWith("BC5", StringComparison.Ordinal)) return 83;
        if (name.StartsWith("BC7", StringComparison.Ordinal))
            return name.Contains("SRGB", StringComparison.Ordinal) ? 99 : 98;
        throw new NotSupportedException($"No DXGI mapping for '{name}'.");
    }

    /// <summary>
    /// Any name not starting with BC1 or BC4 counts as 16-byte blocks; ToDds only calls this after
    /// Encode has accepted the name.
    /// </summary>
    private static int BlockBytesFor(string name) =>
        (name.StartsWith("BC1", StringComparison.Ordinal) || name.StartsWith("BC4", StringComparison.Ordinal)) ? 8 : 16;

    // ---------------------------------------------------------------- shared

    private static void ReadTile(
        ReadOnlySpan<byte> bgra, int w, int h, int bx, int by,
        Span<int> R, Span<int> G, Span<int> B, Span<int> A)
    {
        for (int py = 0; py < 4; py++)
        {
            // Coordinates past the edge clamp to the last row or column, repeating edge pixels
            // into partial tiles. For example, with w = 6, tile bx = 1 reads columns 4, 5, 5, 5.
            int sy = Math.Min(by * 4 + py, h - 1);
            for (int px = 0; px < 4; px++)
            {
                int sx = Math.Min(bx * 4 + px, w - 1);
                // Rows must be tightly packed at w * 4 bytes in B, G, R, A order; a buffer that is
                // too short throws on span indexing.
                int srcIdx = (sy * w + sx) * 4;
                // Row-major position inside the tile, the same order in which WriteColorBlock
                // packs the 2-bit indices.
                int dstIdx = py * 4 + px;
                B[dstIdx] = bgra[srcIdx + 0];
                G[dstIdx] = bgra[srcIdx + 1];
                R[dstIdx] = bgra[srcIdx + 2];
                A[dstIdx] = bgra[srcIdx + 3];
            }
        }
    }

    /// <summary>
    /// Red occupies bits 11..15, green bits 5..10 and blue bits 0..4.
    /// </summary>
    private static int To565(double rr, double gg, double bb)
    {
        int r = Best5((int)Math.Round(rr));
        int g = Best6((int)Math.Round(gg));
        int bi = Best5((int)Math.Round(bb));
        return (r << 11) | (g << 5) | bi;
    }

    private static int Best5(int v)
    {
        v = Math.Clamp(v, 0, 255);
        // The first guess scales 0..255 down to 0..31 with rounding, then the neighbours ±1 are
        // checked against the bit-replicated value a decoder rebuilds. For v = 100, guess 12
        // expands to 99 (error 1), beating 11 (90) and 13 (107).
        int init = Math.Clamp((v * 31 + 127) / 255, 0, 31);
        int best = init, bestErr = int.MaxValue;
        for (int c = Math.Max(0, init - 1); c <= Math.Min(31, init + 1); c++)
        {
            int expanded = (c << 3) | (c >> 2);
            int err = Math.Abs(expanded - v);
            if (err < bestErr) { bestErr = err; best = c; }
        }
        return best;
    }

    private static int Best6(int v)
    {
        v = Math.Clamp(v, 0, 255);
        // The same search for 6-bit green: v = 100 guesses 25, which expands to 101 and wins.
        int init = Math.Clamp((v * 63 + 127) / 255, 0, 63);
        int best = init, bestErr = int.MaxValue;
        for (int c = Math.Max(0, init - 1); c <= Math.Min(63, init + 1); c++)
        {
            int expanded = (c << 2) | (c >> 4);
            int err = Math.Abs(expanded - v);
            if (err < bestErr) { bestErr = err; best = c; }
        }
        return best;
    }

    private static void Expand565(int c, out int r, out int g, out int b)
    {
        // Bit replication maps code 0 to 0 and the top code to 255. For example, 5-bit 31 expands
        // to 248 | 7 = 255.
        int rb = (c >> 11) & 0x1F, gb = (c >> 5) & 0x3F, bb = c & 0x1F;
        r = (rb << 3) | (rb >> 2);
        g = (gb << 2) | (gb >> 4);
        b = (bb << 3) | (bb >> 2);
    }

    private static double Clamp255(double v) => v < 0 ? 0 : v > 255 ? 255 : v;

    // 2-bit interpolation weights for the 4-colour colour block (BC1/BC3.rgb).
    private static readonly double[] ColorWeight = { 0.0, 1.0, 1.0 / 3.0, 2.0 / 3.0 };

    /// <summary>
    /// Index 0 and 1 are the endpoints, and index k + 1 weighs the second endpoint by k/7, matching
    /// BuildScalarPalette's eight-value layout.
    /// </summary>
    private static readonly double[] ScalarWeight =
        { 0.0, 1.0, 1.0 / 7.0, 2.0 / 7.0, 3.0 / 7.0, 4.0 / 7.0, 5.0 / 7.0, 6.0 / 7.0 };

    private static void BuildColorPalette(int r0, int g0, int b0, int r1, int g1, int b1,
        Span<int> pr, Span<int> pg, Span<int> pb)
    {
        pr[0] = r0; pg[0] = g0; pb[0] = b0;
        pr[1] = r1; pg[1] = g1; pb[1] = b1;
        // Integer division truncates: r0 = 255 and r1 = 0 give 170 and 85.
        pr[2] = (2 * r0 + r1) / 3; pg[2] = (2 * g0 + g1) / 3; pb[2] = (2 * b0 + b1) / 3;
        pr[3] = (r0 + 2 * r1) / 3; pg[3] = (g0 + 2 * g1) / 3; pb[3] = (b0 + 2 * b1) / 3;
    }

    private static int NearestColor(int r, int g, int b,
        ReadOnlySpan<int> pr, ReadOnlySpan<int> pg, ReadOnlySpan<int> pb)
    {
        int best = 0, bestErr = int.MaxValue;
        // Ties keep the lowest palette index.
        for (int c = 0; c < 4; c++)
        {
            int dr = r - pr[c], dg = g - pg[c], db = b - pb[c];
            int err = dr * dr + dg * dg + db * db;
            if (err < bestErr) { bestErr = err; best = c; }
        }
        return best;
    }

    /// <summary>
    /// The same least-squares refit as the BC7 version, but using ColorWeight. A false result
    /// leaves all six endpoints unchanged.
    /// </summary>
    private static bool SolveColorEndpoints(
        ReadOnlySpan<int> R, ReadOnlySpan<int> G, ReadOnlySpan<int> B,
        ReadOnlySpan<int> idx,
        ref double e0r, ref double e0g, ref double e0b,
        ref double e1r, ref double e1g, ref double e1b)
    {
        double A = 0, Bb = 0, C = 0;
        double px0r = 0, px0g = 0, px0b = 0, px1r = 0, px1g = 0, px1b = 0;
        for (int i = 0; i < 16; i++)
        {
            double w = ColorWeight[idx[i]];
            double omw = 1.0 - w;
            A += omw * omw; Bb += omw * w; C += w * w;
            px0r += omw * R[i]; px0g += omw * G[i]; px0b += omw * B[i];
            px1r += w * R[i]; px1g += w * G[i]; px1b += w * B[i];
        }
        double det = A * C - Bb * Bb;
        if (Math.Abs(det) < 1e-9) return false;
        double inv = 1.0 / det;
        e0r = Clamp255((C * px0r - Bb * px1r) * inv);
        e0g = Clamp255((C * px0g - Bb * px1g) * inv);
        e0b = Clamp255((C * px0b - Bb * px1b) * inv);
        e1r = Clamp255((A * px1r - Bb * px0r) * inv);
        e1g = Clamp255((A * px1g - Bb * px0g) * inv);
        e1b = Clamp255((A * px1b - Bb * px0b) * inv);
        return true;
    }

    private static void WriteColorBlock(
        ReadOnlySpan<int> R, ReadOnlySpan<int> G, ReadOnlySpan<int> B,
        double e0r, double e0g, double e0b, double e1r, double e1g, double e1b,
        Span<byte> outBlk)
    {
        int c0v = To565(e0r, e0g, e0b);
        int c1v = To565(e1r, e1g, e1b);
        // With identical endpoints, both are written and the indices zeroed, so every pixel takes
        // index 0 and decodes to the first endpoint.
        if (c0v == c1v)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(outBlk.Slice(0, 2), (ushort)c0v);
            BinaryPrimitives.WriteUInt16LittleEndian(outBlk.Slice(2, 2), (ushort)c1v);
            outBlk.Slice(4, 4).Clear();
            return;
        }
        // Writing the larger 565 value first makes color0 > color1, which under BC1 rules selects
        // the four-colour palette. The indices are then recomputed against the swapped palette to
        // stay consistent.
        int big = Math.Max(c0v, c1v), small = Math.Min(c0v, c1v);
        Expand565(big, out int br, out int bg, out int bb);
        Expand565(small, out int sr, out int sg, out int sb);
        Span<int> pr = stackalloc int[4], pg = stackalloc int[4], pb = stackalloc int[4];
        BuildColorPalette(br, bg, bb, sr, sg, sb, pr, pg, pb);
        uint indices = 0;
        // Pixel i occupies bits 2i and 2i + 1, with pixel 0 in the lowest bits.
        for (int i = 0; i < 16; i++)
            indices |= (uint)NearestColor(R[i], G[i], B[i], pr, pg, pb) << (2 * i);
        BinaryPrimitives.WriteUInt16LittleEndian(outBlk.Slice(0, 2), (ushort)big);
        BinaryPrimitives.WriteUInt16LittleEndian(outBlk.Slice(2, 2), (ushort)small);
        BinaryPrimitives.WriteUInt32LittleEndian(outBlk.Slice(4, 4), indices);
    }

    private static void EncodeColorBlock(
        ReadOnlySpan<int> R, ReadOnlySpan<int> G, ReadOnlySpan<int> B, Span<byte> outBlk)
    {
        PrincipalAxisEndpoints(R, G, B, out double e0r, out double e0g, out double e0b,
                               out double e1r, out double e1g, out double e1b);
        Span<int> pr = stackalloc int[4], pg = stackalloc int[4], pb = stackalloc int[4];
        Span<int> idx = stackalloc int[16];
        // Up to 10 rounds. Each round quantises the endpoints to 565 and expands them, so indices
        // are picked against the palette a decoder rebuilds. It then refits unquantised endpoints
        // to those indices.
        for (int iter = 0; iter < 10; iter++)
        {
            int c0 = To565(e0r, e0g, e0b);
            int c1 = To565(e1r, e1g, e1b);
            Expand565(c0, out int br, out int bg, out int bb);
            Expand565(c1, out int sr, out int sg, out int sb);
            BuildColorPalette(br, bg, bb, sr, sg, sb, pr, pg, pb);
            for (int i = 0; i < 16; i++)
                idx[i] = NearestColor(R[i], G[i], B[i], pr, pg, pb);
            // Stops early on a singular system, such as every pixel sharing one index, and keeps
            // the last endpoints.
            if (!SolveColorEndpoints(R, G, B, idx, ref e0r, ref e0g, ref e0b, ref e1r, ref e1g, ref e1b))
                break;
        }
        WriteColorBlock(R, G, B, e0r, e0g, e0b, e1r, e1g, e1b, outBlk);
    }

    private static void BuildScalarPalette(int a0, int a1, Span<int> pal)
    {
        pal[0] = a0; pal[1] = a1;
        // The six interpolants fill slots 2..7, stepping from a0 toward a1 with truncating
        // division. For example, a0 = 0 and a1 = 70 give 10, 20, ..., 60.
        for (int k = 1; k <= 6; k++) pal[k + 1] = ((7 - k) * a0 + k * a1) / 7;
    }

    private static int NearestScalar(int v, ReadOnlySpan<int> pal)
    {
        int best = 0, bestErr = int.MaxValue;
        for (int k = 0; k < 8; k++)
        {
            // Squared distance; ties keep the lowest index.
            int d = v - pal[k]; d *= d;
            if (d < bestErr) { bestErr = d; best = k; }
        }
        return best;
    }

    /// <summary>
    /// A one-channel version of the endpoint refit using the ScalarWeight layout. A false result
    /// leaves e0 and e1 unchanged.
    /// </summary>
    private static bool SolveScalarEndpoints(ReadOnlySpan<int> V, ReadOnlySpan<int> idx,
        ref double e0, ref double e1)
    {
        double A = 0, Bb = 0, C = 0, p0 = 0, p1 = 0;
        for (int i = 0; i < 16; i++)
        {
            double w = ScalarWeight[idx[i]], omw = 1.0 - w;
            A += omw * omw; Bb += omw * w; C += w * w;
            p0 += omw * V[i]; p1 += w * V[i];
        }
        double det = A * C - Bb * Bb;
        if (Math.Abs(det) < 1e-9) return false;
        double inv = 1.0 / det;
        e0 = Clamp255((C * p0 - Bb * p1) * inv);
        e1 = Clamp255((A * p1 - Bb * p0) * inv);
        return true;
    }
}
