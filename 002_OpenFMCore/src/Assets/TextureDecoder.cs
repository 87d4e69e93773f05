/*
 * Turns texture data into a row-major BGRA8 array of Width*Height*4 bytes. It first infers which
 * mip the supplied buffer starts at, then picks a decoder from the render format's name prefix.
 * The block decoders walk 4x4 tiles left to right and top to bottom, expand each tile's endpoints
 * into a palette or value table, and write the 16 texels through Put, skipping texels past the
 * right or bottom edge. PNG input is parsed chunk by chunk, its IDAT data is inflated, and rows
 * are unfiltered with two swapped row buffers before being converted to the same BGRA layout.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace OpenFM.Core.Assets;

/// <summary>
/// Decodes a DDS top mip to normalized BGRA8 for previews. GPU-compressed
/// formats (BC1/3/4/5) use the standard block algorithms; uncompressed
/// R8G8B8A8 / B8G8R8A8 as-is; BC7 goes through <see cref="Bc7Decoder"/>.
/// Anything else (e.g. BC6H) returns null — the caller renders a placeholder.
/// </summary>
public static class TextureDecoder
{
    /// <summary>
    /// Shared result of every decoder: Bgra holds Width*Height pixels of four bytes each (B, G, R,
    /// A), rows stored top to bottom with no padding.
    /// </summary>
    public sealed record Decoded(int Width, int Height, byte[] Bgra);

    /// <summary>
    /// The prefix tests run in order, and BC7 is tried only after all of them. Formats that match
    /// no branch return null.
    /// </summary>
    public static Decoded? DecodeTopMip(TextureInfo info, ReadOnlySpan<byte> pixels)
    {
        // The buffer may not start at mip 0: a chain often spans several
        // files and only part of it is present, so infer the mip that the
        // buffer actually starts with.
        int startMip = ResolveStartMip(info, pixels.Length);
        // Each mip halves the size, clamped to 1: a 1000x600 texture that starts at mip 2 decodes
        // as 250x150.
        int w = Math.Max(1, info.Width >> startMip);
        int h = Math.Max(1, info.Height >> startMip);
        string f = info.RenderFormatName;
        if (f.StartsWith("BC1", StringComparison.Ordinal)) return DecodeBc1(pixels, w, h);
        if (f.StartsWith("BC3", StringComparison.Ordinal)) return DecodeBc3(pixels, w, h);
        if (f.StartsWith("BC4", StringComparison.Ordinal)) return DecodeBc4(pixels, w, h);
        if (f.StartsWith("BC5", StringComparison.Ordinal)) return DecodeBc5(pixels, w, h);
        if (f.StartsWith("R8G8B8A8", StringComparison.Ordinal)) return DecodeRgba8(pixels, w, h);
        if (f.StartsWith("B8G8R8A8", StringComparison.Ordinal)) return DecodeBgra8(pixels, w, h);
        if (Bc7Decoder.IsBc7(f))
            return new Decoded(w, h, Bc7Decoder.Decode(pixels, w, h));
        return null;           // floats / unknown
    }

    /// <summary>
    /// The data stream holds one contiguous chain running from some start mip
    /// to the tail. Pick the smallest start index whose remaining sizes sum to
    /// the buffer length exactly.
    /// </summary>
    private static int ResolveStartMip(TextureInfo info, int len)
    {
        // Only mips with both a declared count and a recorded size take part. Example: sizes 4096,
        // 1024, 256 with a 1280-byte buffer fail at start 0 (5376) and match at start 1
        // (1024+256). When no suffix matches, including an empty size list, mip 0 is assumed.
        int n = Math.Min(info.MipCount, info.MipSizes.Length);
        for (int start = 0; start < n; start++)
        {
            long sum = 0;
            for (int k = start; k < n; k++) sum += info.MipSizes[k];
            if (sum == len) return start;
        }
        return 0;
    }

    /// <summary>
    /// Each 8-byte block is two RGB565 endpoints followed by 32 bits of 2-bit indices, hence the
    /// index slice at off+4. Alpha is always written as 255, so the three-color palette's last
    /// entry shows as opaque black.
    /// </summary>
    private static Decoded? DecodeBc1(ReadOnlySpan<byte> src, int w, int h)
    {
        var dst = NewImage(w, h, out int bw, out int bh);
        int off = 0;
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                DecodeColorBlock(src.Slice(off, 8), out var colors, allowAlpha: true);
                WriteBlock(dst, w, h, bx, by, colors, src.Slice(off + 4, 4));
                off += 8;
            }
        return new Decoded(w, h, dst);
    }

    /// <summary>
    /// Each tile is 16 bytes: an 8-byte alpha block decoded like BC4, then a color block that
    /// always uses the four-color palette.
    /// </summary>
    private static Decoded? DecodeBc3(ReadOnlySpan<byte> src, int w, int h)
    {
        var dst = NewImage(w, h, out int bw, out int bh);
        Span<byte> alpha = stackalloc byte[16];
        int off = 0;
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                // Alpha block (8 bytes) then color block (8 bytes, no 1-bit alpha).
                DecodeAlphaBlock(src.Slice(off, 8), alpha);
                DecodeColorBlock(src.Slice(off + 8, 8), out var colors, allowAlpha: false);
                // The index bits start at off+12, past the 8 alpha bytes and the 4 endpoint bytes
                // of the color block.
                var idxBytes = ColorIndexBytes(src, off + 12);
                // write pixels directly so each one gets its own alpha
                uint idxPacked = BitConverter.ToUInt32(idxBytes);
                for (int p = 0; p < 16; p++)
                {
                    int x = bx * 4 + (p % 4), y = by * 4 + (p / 4);
                    if (x >= w || y >= h) continue;
                    // Texel p takes bits 2p and 2p+1, so texel 0 (top-left) comes from the low two
                    // bits of the first index byte.
                    int ci = (int)((idxPacked >> (2 * p)) & 3);
                    Put(dst, w, x, y, colors[ci], alpha[p]);
                }
                off += 16;
            }
        return new Decoded(w, h, dst);
    }

    /// <summary>
    /// Each tile is one 8-byte single-channel block, and its value is copied into R, G and B to
    /// give an opaque grayscale image.
    /// </summary>
    private static Decoded? DecodeBc4(ReadOnlySpan<byte> src, int w, int h)
    {
        var dst = NewImage(w, h, out int bw, out int bh);
        Span<byte> v = stackalloc byte[16];
        int off = 0;
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                DecodeAlphaBlock(src.Slice(off, 8), v);
                for (int p = 0; p < 16; p++)
                {
                    int x = bx * 4 + (p % 4), y = by * 4 + (p / 4);
                    if (x >= w || y >= h) continue;
                    byte r = v[p];
                    Put(dst, w, x, y, (uint)(r << 16 | r << 8 | r), 255);
                }
                off += 8;
            }
        return new Decoded(w, h, dst);
    }

    /// <summary>
    /// Each tile is 16 bytes holding two single-channel blocks: the first becomes red, the second
    /// green.
    /// </summary>
    private static Decoded? DecodeBc5(ReadOnlySpan<byte> src, int w, int h)
    {
        var dst = NewImage(w, h, out int bw, out int bh);
        Span<byte> rr = stackalloc byte[16], gg = stackalloc byte[16];
        int off = 0;
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                DecodeAlphaBlock(src.Slice(off, 8), rr);
                DecodeAlphaBlock(src.Slice(off + 8, 8), gg);
                for (int p = 0; p < 16; p++)
                {
                    int x = bx * 4 + (p % 4), y = by * 4 + (p / 4);
                    if (x >= w || y >= h) continue;
                    // Reconstruct blue = sqrt(1 - r² - g²) for normal maps.
                    double nx = rr[p] / 127.5 - 1, ny = gg[p] / 127.5 - 1;
                    // Channels map 0..255 to -1..1. Max(0, ...) keeps the root real when the pair
                    // lies outside the unit circle. Example: r=255, g=128 gives nz=0.
                    double nz = Math.Sqrt(Math.Max(0.0, 1.0 - nx * nx - ny * ny));
                    // Because nz is never negative, blue ranges from 127 (nz=0) to 255 (nz=1).
                    byte b = (byte)Math.Clamp((nz + 1) * 127.5, 0, 255);
                    Put(dst, w, x, y, (uint)(rr[p] << 16 | gg[p] << 8 | b), 255);
                }
                off += 16;
            }
        return new Decoded(w, h, dst);
    }

    /// <summary>
    /// Swaps R and B per pixel. The loop stops at the shorter of source and destination, so a short
    /// source leaves the remaining pixels as zeros and extra source bytes are ignored.
    /// </summary>
    private static Decoded DecodeRgba8(ReadOnlySpan<byte> src, int w, int h)
    {
        var dst = new byte[w * h * 4];
        for (int i = 0; i + 3 < src.Length && i < dst.Length; i += 4)
        {
            dst[i] = src[i + 2];     // B
            dst[i + 1] = src[i + 1]; // G
            dst[i + 2] = src[i];     // R
            dst[i + 3] = src[i + 3]; // A
        }
        return new Decoded(w, h, dst);
    }

    /// <summary>
    /// The source is already in output order, so it is copied directly, truncated or zero-padded
    /// the same way as DecodeRgba8.
    /// </summary>
    private static Decoded DecodeBgra8(ReadOnlySpan<byte> src, int w, int h)
    {
        var dst = new byte[w * h * 4];
        src.Slice(0, Math.Min(src.Length, dst.Length)).CopyTo(dst);
        return new Decoded(w, h, dst);
    }

    private static byte[] NewImage(int w, int h, out int bw, out int bh)
    {
        // Block counts round up so partial edge tiles are still decoded: a 6x3 image is 2x1
        // blocks. The pixel array is exact, and the per-texel edge checks keep writes inside it.
        bw = (w + 3) / 4; bh = (h + 3) / 4;
        return new byte[w * h * 4];
    }

    /// <summary>Decodes the two RGB565 endpoints into the 4-entry palette (BC1 style).</summary>
    private static void DecodeColorBlock(ReadOnlySpan<byte> b, out Span<uint> colors, bool allowAlpha)
    {
        ushort c0 = (ushort)(b[0] | b[1] << 8);
        ushort c1 = (ushort)(b[2] | b[3] << 8);
        colors = new uint[4];
        var (r0, g0, b0) = From565(c0);
        var (r1, g1, b1) = From565(c1);
        colors[0] = Rgb(r0, g0, b0);
        colors[1] = Rgb(r1, g1, b1);
        // When c0 > c1, the palette has four colors with two at one-third and two-thirds.
        // Otherwise it has three colors, the midpoint plus black. Passing allowAlpha false forces
        // four colors. Example: red endpoints 255 and 0 give 170 and 85, or a midpoint of 127.
        if (c0 > c1 || !allowAlpha)
        {
            colors[2] = Rgb((byte)((2 * r0 + r1) / 3), (byte)((2 * g0 + g1) / 3), (byte)((2 * b0 + b1) / 3));
            colors[3] = Rgb((byte)((r0 + 2 * r1) / 3), (byte)((g0 + 2 * g1) / 3), (byte)((b0 + 2 * b1) / 3));
        }
        else
        {
            colors[2] = Rgb((byte)((r0 + r1) / 2), (byte)((g0 + g1) / 2), (byte)((b0 + b1) / 2));
            colors[3] = 0; // black
        }
    }

    private static void WriteBlock(byte[] dst, int w, int h, int bx, int by,
        ReadOnlySpan<uint> colors, ReadOnlySpan<byte> idxBytes)
    {
        // The indices form a little-endian 32-bit value. Texel p sits at row p/4, column p%4 and
        // uses bits 2p and 2p+1.
        uint idx = idxBytes[0] | (uint)idxBytes[1] << 8 | (uint)idxBytes[2] << 16 | (uint)idxBytes[3] << 24;
        for (int p = 0; p < 16; p++)
        {
            int x = bx * 4 + (p % 4), y = by * 4 + (p / 4);
            if (x >= w || y >= h) continue;
            int ci = (int)((idx >> (2 * p)) & 3);
            Put(dst, w, x, y, colors[ci], 255);
        }
    }

    /// <summary>BC4/BC5 8-entry alpha (single-channel) block -> 16 byte values.</summary>
    private static void DecodeAlphaBlock(ReadOnlySpan<byte> b, Span<byte> outVals)
    {
        // Builds the 8-entry table from the two endpoint bytes. If v0 > v1, six values are
        // interpolated in sevenths; otherwise four are interpolated in fifths, plus a fixed 0 and
        // 255. Example: endpoints 200 and 60 give v2 = (6*200+60)/7 = 180.
        Span<int> v = stackalloc int[8];
        v[0] = b[0]; v[1] = b[1];
        if (v[0] > v[1])
        {
            for (int i = 1; i <= 6; i++) v[1 + i] = ((7 - i) * v[0] + i * v[1]) / 7;
        }
        else
        {
            for (int i = 1; i <= 4; i++) v[1 + i] = ((5 - i) * v[0] + i * v[1]) / 5;
            v[6] = 0; v[7] = 255;
        }
        ulong bits = 0;
        // Bytes 2..7 form 48 little-endian bits, giving each of the 16 texels, in row-major order,
        // a 3-bit table index.
        for (int i = 0; i < 6; i++) bits |= (ulong)b[2 + i] << (8 * i);
        for (int p = 0; p < 16; p++)
            outVals[p] = (byte)v[(int)((bits >> (3 * p)) & 7)];
    }

    private static ReadOnlySpan<byte> ColorIndexBytes(ReadOnlySpan<byte> src, int off)
        => src.Slice(off, 4);

    private static void Put(byte[] dst, int w, int x, int y, uint rgb, byte a)
    {
        // rgb is packed as 0x00RRGGBB, so its low byte is blue. Put does no bounds check; callers
        // skip texels outside the image.
        int o = (y * w + x) * 4;
        dst[o] = (byte)(rgb);     // B
        dst[o + 1] = (byte)(rgb >> 8);  // G
        dst[o + 2] = (byte)(rgb >> 16); // R
        dst[o + 3] = a;
    }

    private static (byte r, byte g, byte b) From565(ushort c)
    {
        // Widens the 5- and 6-bit fields by repeating their top bits in the low bits, so 0 stays 0
        // and 31 or 63 becomes 255.
        int r = (c >> 11) & 31, g = (c >> 5) & 63, b = c & 31;
        return ((byte)((r << 3) | (r >> 2)), (byte)((g << 2) | (g >> 4)), (byte)((b << 3) | (b >> 2)));
    }

    private static uint Rgb(byte r, byte g, byte b) => (uint)(r << 16 | g << 8 | b);

    /// <summary>
    /// Decode a raw BC1 stream that is not stored in a DDS container.
    /// </summary>
    public static Decoded? DecodeBc1Pixels(ReadOnlySpan<byte> src, int w, int h)
        => DecodeBc1(src, w, h);

    /// <summary>
    /// Like DecodeBc1Pixels, the caller supplies the dimensions directly, and no start-mip
    /// inference is done.
    /// </summary>
    public static Decoded? DecodeBc3Pixels(ReadOnlySpan<byte> src, int w, int h)
        => DecodeBc3(src, w, h);

    public static Decoded? DecodeBc4Pixels(ReadOnlySpan<byte> src, int w, int h)
        => DecodeBc4(src, w, h);

    public static Decoded? DecodeBc5Pixels(ReadOnlySpan<byte> src, int w, int h)
        => DecodeBc5(src, w, h);
}

/// <summary>
/// Minimal PNG reader plus the PNG encoding helpers (row filters, zlib, CRC32),
/// kept here so preview PNG export needs no external image library. Pixel data is BGRA.
/// </summary>
public static class TextureExport
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Applies PNG filter f (0 none, 1 Sub, 2 Up, 3 Average, 4 Paeth) to one row against prev and
    /// writes the residuals to outLine. It returns the sum of their magnitudes read as signed
    /// bytes, so the filter with the smallest sum can be picked. prev must match cur's length and
    /// be all zeros above the first row; an unknown f acts as type 0.
    /// </summary>
    private static long ApplyFilter(int f, byte[] cur, byte[] prev, int bpp, byte[] outLine)
    {
        int n = cur.Length;
        long sum = 0;
        for (int i = 0; i < n; i++)
        {
            int left = i >= bpp ? cur[i - bpp] : 0;
            int up = prev[i];
            int upLeft = i >= bpp ? prev[i - bpp] : 0;
            int pred = f switch
            {
                0 => 0,
                1 => left,
                2 => up,
                3 => (left + up) >> 1,
                4 => Paeth(left, up, upLeft),
                _ => 0
            };
            byte v = (byte)(cur[i] - pred);
            outLine[i] = v;
            // Example: a residual of 250 is -6 as a signed byte, so it adds 6.
            sum += v < 128 ? v : 256 - v;
        }
        return sum;
    }

    /// <summary>
    /// Writes BGRA pixels as an 8-bit RGBA PNG: each row takes the filter with the smallest
    /// residual sum, the filtered rows go zlib-compressed into one IDAT, and every chunk ends with
    /// its CRC over type and body.
    /// </summary>
    public static byte[] ToPng(ReadOnlySpan<byte> bgra, int width, int height)
    {
        int stride = width * 4;
        var raw = new byte[(stride + 1) * height];
        var cur = new byte[stride];
        var prev = new byte[stride];
        var line = new byte[stride];
        var best = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < stride; x += 4)
            {
                int s = y * stride + x;
                cur[x] = bgra[s + 2]; cur[x + 1] = bgra[s + 1]; cur[x + 2] = bgra[s]; cur[x + 3] = bgra[s + 3];
            }
            long bestSum = long.MaxValue;
            for (int f = 0; f <= 4; f++)
            {
                long sum = ApplyFilter(f, cur, prev, 4, line);
                if (sum < bestSum) { bestSum = sum; raw[y * (stride + 1)] = (byte)f; line.CopyTo(best, 0); }
            }
            best.CopyTo(raw, y * (stride + 1) + 1);
            (cur, prev) = (prev, cur);
        }

        using var ms = new MemoryStream();
        ms.Write(Signature);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)height);
        ihdr[8] = 8; ihdr[9] = 6;   // 8-bit RGBA; compression, filter and interlace stay 0
        WriteChunk(ms, "IHDR", ihdr);
        WriteChunk(ms, "IDAT", ZlibCompress(raw));
        WriteChunk(ms, "IEND", []);
        return ms.ToArray();
    }

    private static void WriteChunk(Stream s, string type, byte[] body)
    {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)body.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head);
        s.Write(body);
        uint crc = Crc32.Finish(Crc32.Update(Crc32.Update(Crc32.Start(), head[4..]), body));
        Span<byte> tail = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        s.Write(tail);
    }

    /// <summary>
    /// Returns null on a bad signature, a truncated chunk, a missing IHDR, a bit depth other than
    /// 8, interlacing, an unsupported color type, an oversized image, or data that fails to inflate
    /// or comes up short.
    /// </summary>
    public static TextureDecoder.Decoded? FromPng(ReadOnlySpan<byte> png)
    {
        if (png.Length < 8 || !png[..8].SequenceEqual(Signature)) return null;
        int width = 0, height = 0, colorType = -1;
        int bitDepth = 0, interlace = 0;
        bool haveHeader = false;
        using var idat = new MemoryStream();
        for (int off = 8; off + 8 <= png.Length;)
        {
            // Each chunk is a big-endian length, a 4-byte type, the body and 4 CRC bytes, hence
            // the 12 + len stride. A length with the top bit set turns negative and is rejected.
            int len = (int)BinaryPrimitives.ReadUInt32BigEndian(png[off..]);
            if (len < 0 || (long)off + 12 + len > png.Length) return null;
            var type = png.Slice(off + 4, 4);
            var body = png.Slice(off + 8, len);
            if (Is(type, "IHDR"))
            {
                if (len < 13) return null;
                width = (int)BinaryPrimitives.ReadUInt32BigEndian(body);
                height = (int)BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
                bitDepth = body[8];
                colorType = body[9];
                interlace = body[12];
                haveHeader = true;
                if (width <= 0 || height <= 0) return null;
            }
            else if (Is(type, "IDAT")) idat.Write(body);
            else if (Is(type, "IEND")) break;
            off += 12 + len;
        }
        if (!haveHeader || bitDepth != 8 || interlace != 0) return null;
        // Bytes per pixel at 8-bit depth: gray 1, RGB 3, gray+alpha 2, RGBA 4. Any other color
        // type gives 0 and is rejected.
        int bpp = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (bpp == 0) return null;
        // Keeps both the BGRA array and the filtered data (stride plus one filter byte per row)
        // within the maximum array length. Example: a 100x10 RGB image needs (300+1)*10 = 3010 raw
        // bytes.
        if ((long)width * height > Array.MaxLength / 4) return null;
        long expected64 = ((long)width * bpp + 1) * height;
        if (expected64 > Array.MaxLength) return null;
        int stride = width * bpp;
        int expected = (int)expected64;
        byte[] raw;
        // GetBuffer avoids a copy but may be longer than the written data, so the real length is
        // passed. Any inflate exception becomes null.
        try { raw = ZlibDecompress(idat.GetBuffer(), (int)idat.Length, expected); }
        catch { return null; }
        if (raw.Length < expected) return null;

        var bgra = new byte[width * height * 4];
        var curr = new byte[stride];
        var prev = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            // Rows are stride+1 apart because each one begins with its filter type byte.
            int rowOff = y * (stride + 1);
            byte filter = raw[rowOff];
            Unfilter(filter, raw, rowOff + 1, curr, prev, bpp);
            // After each row the buffers swap so the decoded row becomes prev. prev starts zeroed,
            // which is the value filters expect above the first row.
            EmitRow(colorType, curr, width, bgra, y * width * 4);
            (curr, prev) = (prev, curr);
        }
        return new TextureDecoder.Decoded(width, height, bgra);
    }

    /// <summary>
    /// Reverses the filter into curr using bytes already rebuilt to the left and the previous row.
    /// The byte casts wrap mod 256, and unknown filter types copy bytes unchanged.
    /// </summary>
    private static void Unfilter(int filter, byte[] raw, int off, byte[] curr, byte[] prev, int bpp)
    {
        int n = curr.Length;
        for (int i = 0; i < n; i++)
        {
            int x = raw[off + i];
            int left = i >= bpp ? curr[i - bpp] : 0;
            int up = prev[i];
            int upLeft = i >= bpp ? prev[i - bpp] : 0;
            curr[i] = filter switch
            {
                0 => (byte)x,
                1 => (byte)(x + left),
                2 => (byte)(x + up),
                3 => (byte)(x + ((left + up) >> 1)),
                4 => (byte)(x + Paeth(left, up, upLeft)),
                _ => (byte)x
            };
        }
    }

    /// <summary>
    /// The default branch handles gray, the only remaining color type FromPng accepts.
    /// </summary>
    private static void EmitRow(int colorType, byte[] row, int width, byte[] bgra, int dstOff)
    {
        switch (colorType)
        {
            case 6: // RGBA
                for (int x = 0; x < width; x++)
                {
                    int s = x * 4, d = dstOff + x * 4;
                    bgra[d] = row[s + 2]; bgra[d + 1] = row[s + 1]; bgra[d + 2] = row[s]; bgra[d + 3] = row[s + 3];
                }
                break;
            case 2: // RGB
                for (int x = 0; x < width; x++)
                {
                    int s = x * 3, d = dstOff + x * 4;
                    bgra[d] = row[s + 2]; bgra[d + 1] = row[s + 1]; bgra[d + 2] = row[s]; bgra[d + 3] = 255;
                }
                break;
            case 4: // gray + alpha
                for (int x = 0; x < width; x++)
                {
                    int s = x * 2, d = dstOff + x * 4;
                    byte g = row[s];
                    bgra[d] = g; bgra[d + 1] = g; bgra[d + 2] = g; bgra[d + 3] = row[s + 1];
                }
                break;
            default: // gray
                for (int x = 0; x < width; x++)
                {
                    byte g = row[x];
                    int d = dstOff + x * 4;
                    bgra[d] = g; bgra[d + 1] = g; bgra[d + 2] = g; bgra[d + 3] = 255;
                }
                break;
        }
    }

    /// <summary>
    /// The ZLibStream must be disposed before ToArray so its final block and checksum are written.
    /// leaveOpen keeps ms usable after that.
    /// </summary>
    private static byte[] ZlibCompress(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            z.Write(data, 0, data.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// With a positive expected size, it returns exactly that many bytes, or fewer if the stream
    /// ends early; any data past that point is never read. Otherwise it inflates the whole stream.
    /// </summary>
    private static byte[] ZlibDecompress(byte[] data, int length, int expected)
    {
        using var src = new MemoryStream(data, 0, length, writable: false);
        using var z = new ZLibStream(src, CompressionMode.Decompress);
        if (expected <= 0)
        {
            using var dst = new MemoryStream(Math.Max(64, length * 4));
            z.CopyTo(dst);
            return dst.ToArray();
        }
        var buffer = new byte[expected];
        int read = z.ReadAtLeast(buffer, expected, throwOnEndOfStream: false);
        return read == expected ? buffer : buffer[..read];
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Picks whichever of a (left), b (up) or c (upper-left) is nearest to a+b-c, with ties
        // going to a, then b. Example: a=10, b=20, c=15 gives p=15, so c wins.
        return (pa <= pb && pa <= pc) ? a : pb <= pc ? b : c;
    }

    private static bool Is(ReadOnlySpan<byte> type, string tag)
        => type.Length == 4 && type[0] == tag[0] && type[1] == tag[1] && type[2] == tag[2] && type[3] == tag[3];

    /// <summary>
    /// Table-driven CRC-32 with the reflected polynomial used by PNG and zlib: begin with Start,
    /// feed data through Update (possibly over several calls), then apply Finish.
    /// </summary>
    private static class Crc32
    {
        private static readonly uint[] Table = Build();

        private static uint[] Build()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[(int)n] = c;
            }
            return t;
        }

        public static uint Start() => 0xFFFFFFFFu;
        public static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            // Processes one byte at a time, indexing the table with the low byte of crc XOR the
            // input.
            foreach (byte by in data) crc = Table[(int)((crc ^ by) & 0xFF)] ^ (crc >> 8);
            return crc;
        }
        public static uint Finish(uint crc) => crc ^ 0xFFFFFFFFu;
    }
}
