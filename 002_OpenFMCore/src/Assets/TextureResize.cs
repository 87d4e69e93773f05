/*
 * Reads an image's size from its header, decodes DDS or PNG to straight-alpha BGRA8, resamples it
 * in two separable passes, and can wrap BGRA8 as an uncompressed single-mip DDS. ResizeToBgra32 is
 * the main path: it decodes, returns the buffer unchanged when the dimensions already match, and
 * otherwise hands it to Resample. Resample's horizontal and vertical passes each take a per-axis
 * weight table from BuildContributions. EncodeBgra32ToDds stands apart and expects a buffer
 * already at the stated size, such as Resample's output. NeedsResize and TrySniffDimensions only
 * read headers, so they can decide whether the costlier decode is needed at all.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

/// <summary>
/// Resize + re-encode for team-file texture injection. Decodes a DDS or PNG source to
/// BGRA8, resamples it to the target dimensions and can wrap the result as an
/// uncompressed DDS.
///
/// The whole job is in BGRA space. The team shaders
/// (<c>PS_team_character.hlsl</c> / <c>PS_team_vehicle_skin.hlsl</c>) sample the diffuse
/// as BGRA, split the recolor masks as R/G/B, take G for specularity and A for emissive
/// — so the body texture's alpha is one of the RECOLOR CONTROLS and must never be
/// disturbed. Working BGRA keeps the alpha pass-through end to end; DDS's native
/// <c>B8G8R8A8_UNORM</c> is byte-identical to the shader's <c>.bgra</c> view, so it avoids
/// the averaging that a naive RGB-BCn re-encode applies to the mask channels. (Decode
/// already exists in <see cref="DdsFile.DecodeToBgra32"/>.)
/// RGB is filtered in PREMULTIPLIED space so borders over a transparent region don't bleed
/// background colour in.
/// </summary>
public static class TextureResize
{
    /// <summary>
    /// Written as the first four bytes of every encoded file; the DDS header proper starts after it
    /// at offset 4.
    /// </summary>
    private const uint DdsMagic = 0x20534444;
    // "DX10" — the DXT10 header lets the file declare its format explicitly as
    // DXGI_FORMAT_B8G8R8A8_UNORM (plain, non-sRGB BGRA8). The team shaders
    // sample with the un-suffixed .rgba/.bgra swizzle and feed the values straight
    // into sqrt/atan2/linear lerps, so the texture must not be read as sRGB.
    private const uint FourccDx10 = 0x30315844;
    /// <summary>
    /// Written as dxgiFormat at offset 128. The pixel bytes are copied unchanged, so the declared
    /// format has to be the byte order the buffer already uses.
    /// </summary>
    private const int DxgiB8G8R8A8Unorm = 87; // DXGI_FORMAT_B8G8R8A8_UNORM

    /// <summary>
    /// True when the source image's natural dimensions differ from
    /// (<paramref name="targetW"/>, <paramref name="targetH"/>). Header sniff only — no
    /// decompress. Returns false for an unrecognised or truncated image.
    /// </summary>
    public static bool NeedsResize(ReadOnlySpan<byte> imageFile, int targetW, int targetH, out int srcW, out int srcH)
    {
        // A failed sniff reports false with both outs at 0, which is the same result as a matching
        // size except for the zero dimensions.
        srcW = srcH = 0;
        if (!TrySniffDimensions(imageFile, out srcW, out srcH)) return false;
        return srcW != targetW || srcH != targetH;
    }

    /// <summary>
    /// Read the source image's natural dimensions without decompressing — DDS header
    /// sniff or PNG IHDR peek.
    /// </summary>
    public static bool TrySniffDimensions(ReadOnlySpan<byte> imageFile, out int w, out int h)
    {
        w = h = 0;
        // DDS dimensions come from the parsed header and PNG dimensions from the IHDR chunk; any
        // other kind, JPEG included, reports false.
        switch (DdsFile.SniffImage(imageFile))
        {
            case "dds":
                if (!DdsFile.TryParse(imageFile, out var info)) return false;
                w = info.Width; h = info.Height;
                return true;
            case "png":
                return TryReadPngDimensions(imageFile, out w, out h);
            default:
                return false;
        }
    }

    /// <summary>
    /// Decode <paramref name="imageFile"/> (DDS — any format with a software decoder — or
    /// PNG), resize to (<paramref name="targetW"/>, <paramref name="targetH"/>) with the
    /// premultiplied-alpha filter, return straight-alpha BGRA8 at the target dims.
    /// JPEG isn't supported (re-export PNG).
    /// </summary>
    public static byte[] ResizeToBgra32(ReadOnlySpan<byte> imageFile, int targetW, int targetH, out int w, out int h)
    {
        // Checked before decoding, so bad targets fail without paying for a decode; the exception
        // names targetW even when only targetH is bad.
        if (targetW <= 0 || targetH <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetW), $"Target dimensions must be positive ({targetW}x{targetH}).");

        var bgra = DecodeToBgra32(imageFile, out int srcW, out int srcH);
        w = targetW; h = targetH;
        // Matching dimensions skip Resample entirely. This matters for more than speed: Resample
        // writes fully transparent pixels as all zero, so a round trip would wipe the RGB stored
        // under alpha 0. The early return hands back the decoded bytes untouched.
        if (srcW == targetW && srcH == targetH) return bgra;
        return Resample(bgra, srcW, srcH, targetW, targetH);
    }

    /// <summary>
    /// Decode a source image (DDS — any format <see cref="DdsFile.DecodeToBgra32"/>
    /// supports — or PNG) to straight-alpha BGRA8 at its natural size. Throws if the bytes
    /// are neither — JPEG is the common refusal (re-export PNG).
    /// </summary>
    public static byte[] DecodeToBgra32(ReadOnlySpan<byte> imageFile, out int w, out int h)
    {
        w = h = 0;
        switch (DdsFile.SniffImage(imageFile))
        {
            case "dds":
                var pixels = DdsFile.DecodeToBgra32(imageFile, out w, out h);
                // A null from the DDS decoder means the format has no software path; it becomes an
                // exception here, so callers never receive a null buffer.
                if (pixels is null)
                    throw new NotSupportedException(
                        "DDS decode returned null — the format (e.g. BC7) has no software decoder in Core. " +
                        "Re-export the source as an uncompressed or BC1/BC3/BC4/BC5 DDS, or a PNG.");
                return pixels;
            case "png":
                // The PNG result carries its own size rather than filling outs, so w and h are
                // copied from it afterwards.
                var png = TextureExport.FromPng(imageFile)
                    ?? throw new NotSupportedException($"PNG decode failed — only non-interlaced 8-bit gray/RGB/gray+alpha/RGBA is supported.");
                w = png.Width; h = png.Height;
                return png.Bgra;
            default:
                throw new NotSupportedException("Unrecognised image — expected a DDS or PNG (JPEG is not decoded).");
        }
    }

    /// <summary>
    /// Wrap straight-alpha BGRA8 pixels as an uncompressed DDS with a DXT10 header
    /// carrying DXGI_FORMAT_B8G8R8A8_UNORM (single mip).
    /// </summary>
    public static byte[] EncodeBgra32ToDds(byte[] bgra, int w, int h)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (w <= 0 || h <= 0)
            throw new ArgumentOutOfRangeException(nameof(w), $"Invalid dimensions {w}x{h}.");
        // Computed in long so w * h * 4 can't wrap before the length check; for example, 1024x1024
        // needs 4,194,304 bytes. A larger buffer is accepted, and only its first w*h*4 bytes are
        // used.
        var rgbaBytes = (long)w * h * 4;
        if (bgra.Length < rgbaBytes)
            throw new ArgumentException($"BGRA buffer too small: {bgra.Length} < {rgbaBytes}.");

        // The 148 header bytes are 4 for the magic, the 124-byte DDS header and the 20-byte DXT10
        // header. Fields not written below stay zero from the fresh array.
        var output = new byte[148 + (int)rgbaBytes];
        var span = output.AsSpan();
        W32(span,   0, DdsMagic);
        W32(span,   4, 124);                   // dwSize
        // CAPS|HEIGHT|WIDTH|PITCH|PIXELFORMAT
        uint flags = 0x1 | 0x2 | 0x4 | 0x8 | 0x1000;
        W32(span,   8, flags);
        W32(span,  12, (uint)h);
        W32(span,  16, (uint)w);
        // Uncompressed rows take 4 bytes per pixel, so a width of 512 gives a pitch of 2048.
        W32(span,  20, (uint)(w * 4));         // pitch bytes
        W32(span,  24, 0);                     // depth
        W32(span,  28, 1);                     // mip count
        // pixfmt at +76..+107
        W32(span,  76, 32);                    // ddspf dwSize
        W32(span,  80, 4);                     // DDPF_FOURCC
        W32(span,  84, FourccDx10);
        // caps
        W32(span, 108, 0x00001000);            // DDSCAPS_TEXTURE
        // DXT10 header at 128..147.
        W32(span,  128, DxgiB8G8R8A8Unorm); // dxgiFormat
        W32(span,  132, 3);                 // resourceDimension: D3D11_RESOURCE_DIMENSION_TEXTURE2D
        W32(span,  136, 0);                 // miscFlags
        W32(span,  140, 1);                 // arraySize
        W32(span,  144, 0);                 // miscFlags2: alpha mode unknown
        // Pixels follow the headers with no row padding, matching the pitch of w * 4 written
        // above.
        bgra.AsSpan(0, (int)rgbaBytes).CopyTo(span[148..]);
        return output;
    }

    /// <summary>
    /// Every DDS field is little-endian. The write fills four bytes starting at offset o and throws
    /// if they run past the end of the span.
    /// </summary>
    private static void W32(Span<byte> b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b[o..], v);

    private static bool TryReadPngDimensions(ReadOnlySpan<byte> png, out int w, out int h)
    {
        w = h = 0;
        // 33 bytes covers the 8-byte signature, 4-byte chunk length, 4-byte type, 13-byte IHDR
        // body and 4-byte CRC, which includes the width and height read below.
        if (png.Length < 33) return false;                  // PNG sig + IHDR header + dims
        // IHDR must be the first chunk, so its type tag sits at bytes 12..15, with width and
        // height following big-endian at 16 and 20. The only caller reaches this after SniffImage
        // reported png.
        if (png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R') return false;
        var pw = BinaryPrimitives.ReadUInt32BigEndian(png[16..]);
        var ph = BinaryPrimitives.ReadUInt32BigEndian(png[20..]);
        // Zero sizes and sizes over 65536 are rejected, which also keeps the uint-to-int casts
        // positive.
        if (pw is 0 or > 65536 || ph is 0 or > 65536) return false;
        w = (int)pw; h = (int)ph;
        return true;
    }

    // ============================================================
    //  Resampling (RGB-premultiplied box/triangle filter)
    // ============================================================

    private readonly record struct Contrib(int Index, float Weight);

    /// <summary>
    /// Filter straight-alpha BGRA8 → BGRA8. RGB is combined in premultiplied space
    /// (channel × alpha/255) while alpha is filtered as coverage, then the result is
    /// divided back to straight alpha. This keeps partially transparent regions from
    /// dragging colour toward their background; fully transparent output pixels are
    /// written as all zero. At full alpha the result equals filtering the straight
    /// values directly.
    /// </summary>
    public static byte[] Resample(byte[] srcBgra, int srcW, int srcH, int dstW, int dstH)
    {
        ArgumentNullException.ThrowIfNull(srcBgra);
        if (srcW <= 0 || srcH <= 0) throw new ArgumentOutOfRangeException(nameof(srcW));
        if (dstW <= 0 || dstH <= 0) throw new ArgumentOutOfRangeException(nameof(dstW));
        if (srcBgra.Length < (long)srcW * srcH * 4)
            throw new ArgumentException($"Source buffer too small: {srcBgra.Length} < {(long)srcW * srcH * 4}.");

        // RGB premultiplied by a/255; alpha kept as 0..255 and filtered as coverage.
        int srcCount = srcW * srcH;
        // Premultiply example: B=200 at a=128 stores about 100.4. Alpha stays 128 rather than
        // 128/255, so the filtered coverage lands directly on the 0..255 scale.
        var premul = new float[srcCount * 4];
        for (int i = 0; i < srcCount; i++)
        {
            int o = i * 4;
            float a = srcBgra[o + 3];
            float f = a * (1f / 255f);
            premul[o]     = srcBgra[o]     * f;
            premul[o + 1] = srcBgra[o + 1] * f;
            premul[o + 2] = srcBgra[o + 2] * f;
            premul[o + 3] = a;
        }

        // Filter horizontally from premul[] into tmp. Alpha (now sum(wa) = coverage) falls
        // out of the same pass as RGB.
        var hContrib = BuildContributions(srcW, dstW);
        // The intermediate image is already dstW wide but still srcH tall; the vertical pass reads
        // its rows by contribution index.
        var tmpPremul = new float[dstW * srcH * 4];
        for (int y = 0; y < srcH; y++)
        {
            int srcRow = y * srcW * 4;
            int dstRow = y * dstW * 4;
            for (int x = 0; x < dstW; x++)
            {
                float r = 0, g = 0, b = 0, cov = 0;
                var ctrs = hContrib[x];
                for (int t = 0; t < ctrs.Length; t++)
                {
                    var c = ctrs[t];
                    int so = srcRow + c.Index * 4;
                    r   += premul[so]     * c.Weight;
                    g   += premul[so + 1] * c.Weight;
                    b   += premul[so + 2] * c.Weight;
                    cov += premul[so + 3] * c.Weight;
                }
                int dot = dstRow + x * 4;
                tmpPremul[dot]     = r;
                tmpPremul[dot + 1] = g;
                tmpPremul[dot + 2] = b;
                tmpPremul[dot + 3] = cov;
            }
        }

        // Vertical weights depend only on the output row, so each row uses one weight list across
        // all of its columns.
        var vContrib = BuildContributions(srcH, dstH);
        var outBytes = new byte[dstW * dstH * 4];
        for (int y = 0; y < dstH; y++)
        {
            var ctrs = vContrib[y];
            int dstRow = y * dstW * 4;
            for (int x = 0; x < dstW; x++)
            {
                float r = 0, g = 0, b = 0, cov = 0;
                int dot = x * 4;
                for (int t = 0; t < ctrs.Length; t++)
                {
                    var c = ctrs[t];
                    // Reads row c.Index of the intermediate image at column x, which is why the
                    // stride here is dstW and not srcW.
                    int so = (c.Index * dstW + x) * 4;
                    r   += tmpPremul[so]     * c.Weight;
                    g   += tmpPremul[so + 1] * c.Weight;
                    b   += tmpPremul[so + 2] * c.Weight;
                    cov += tmpPremul[so + 3] * c.Weight;
                }
                int dot2 = dstRow + dot;
                float aByte = Clamp255(cov);
                // Zero coverage leaves no colour to recover (255/0), so such pixels are written as
                // all zero.
                if (aByte <= 0f)
                {
                    outBytes[dot2]     = 0;
                    outBytes[dot2 + 1] = 0;
                    outBytes[dot2 + 2] = 0;
                    outBytes[dot2 + 3] = 0;
                }
                else
                {
                    // un-premultiply: scale the channels by 255 / coverage to get
                    // straight-alpha values back.
                    float denom = 255f / aByte;
                    // Example: an opaque B=200 pixel averaged 0.5/0.5 with a transparent one gives
                    // r=100 and cov=127.5, so denom=2. B comes back as 200 and alpha rounds to
                    // 128. Filtering straight values against a B=0 background would have given
                    // 100.
                    outBytes[dot2]     = ToByte(r * denom);
                    outBytes[dot2 + 1] = ToByte(g * denom);
                    outBytes[dot2 + 2] = ToByte(b * denom);
                    outBytes[dot2 + 3] = ToByte(aByte);
                }
            }
        }
        return outBytes;
    }

    /// <summary>
    /// Per-axis filter contribution. Each output index gets a run of
    /// (srcIndex, weight) pairs. Down-filter uses a box equal to the reduction ratio;
    /// upsampling uses a triangle of radius 1 pixel — both clamped to valid edge indices.
    /// </summary>
    private static Contrib[][] BuildContributions(int srcSize, int dstSize)
    {
        Contrib[][] outs = new Contrib[dstSize][];
        var acc = new List<Contrib>(8);

        // Shrinking uses an area filter: output i covers the source span [i*ratio, (i+1)*ratio),
        // and each source pixel is weighted by its overlap with that span. Example 3→2: ratio 1.5,
        // so output 0 takes pixel 0 at weight 1 and pixel 1 at 0.5, normalized to 2/3 and 1/3.
        // Output 1 takes 1/3 and 2/3.
        if (dstSize < srcSize)
        {
            double ratio = (double)srcSize / dstSize;
            for (int i = 0; i < dstSize; i++)
            {
                double l = i * ratio;
                double g = (i + 1) * ratio;
                int from = (int)Math.Floor(l);
                int to = (int)Math.Ceiling(g) - 1;

                acc.Clear();
                double totalW = 0;
                for (int j = from; j <= to; j++)
                {
                    // This is the overlap of source pixel [j, j+1) with the span; only the end
                    // pixels can overlap partially, and non-positive overlaps are skipped.
                    double pixelL = Math.Min(g, j + 1) - Math.Max(l, (double)j);
                    if (pixelL <= 0) continue;
                    int idx = Math.Clamp(j, 0, srcSize - 1);
                    totalW += pixelL;
                    AddWeight(acc, idx, (float)pixelL);
                }

                outs[i] = Normalize(acc, totalW);
            }
        }
        else
        {
            // Equal sizes also land here. With ratio 1 the centre is i itself, and neighbours at
            // distance 1 get weight 0, so that axis passes through unchanged.
            double ratio = (double)dstSize / srcSize;
            for (int i = 0; i < dstSize; i++)
            {
                // Maps the output pixel centre back into source coordinates. Example 2→4: output 0
                // centres at -0.25 and output 1 at 0.25; output 1 weighs pixel 0 at 0.75 and pixel
                // 1 at 0.25.
                double center = (i + 0.5) / ratio - 0.5;
                int from = (int)Math.Floor(center - 1);
                int to = (int)Math.Ceiling(center + 1);

                acc.Clear();
                double totalW = 0;
                for (int j = from; j <= to; j++)
                {
                    double dist = Math.Abs(center - j);       // triangle radius 1px
                    double weight = dist < 1 ? 1 - dist : 0;
                    if (weight <= 0) continue;
                    // Clamping repeats edge pixels. For output 0 in the 2→4 case, j=-1 (weight
                    // 0.25) and j=0 (weight 0.75) both map to index 0, and AddWeight merges them
                    // to 1.0.
                    int idx = Math.Clamp(j, 0, srcSize - 1);
                    totalW += weight;
                    AddWeight(acc, idx, (float)weight);
                }

                outs[i] = Normalize(acc, totalW);
            }
        }

        return outs;
    }

    private static void AddWeight(List<Contrib> acc, int idx, float wgt)
    {
        // Merging keeps each source index at most once per run, so clamped edge taps add into a
        // single entry instead of appearing twice.
        for (int j = 0; j < acc.Count; j++)
            if (acc[j].Index == idx)
            {
                acc[j] = acc[j] with { Weight = acc[j].Weight + wgt };
                return;
            }
        acc.Add(new Contrib(idx, wgt));
    }

    private static Contrib[] Normalize(List<Contrib> acc, double sum)
    {
        var ctrs = acc.ToArray();
        // Dividing by the raw total makes each run sum to 1, so flat regions keep their value; a
        // zero total leaves the weights as they are.
        if (sum > 0)
        {
            float inv = (float)(1.0 / sum);
            for (int i = 0; i < ctrs.Length; i++) ctrs[i] = ctrs[i] with { Weight = ctrs[i].Weight * inv };
        }
        return ctrs;
    }

    private static float Clamp255(float v) => v < 0 ? 0 : v > 255 ? 255 : v;
    /// <summary>
    /// Clamps to 0..255, then rounds half up by adding 0.5 before truncation, so 127.5 becomes 128.
    /// </summary>
    private static byte ToByte(float v) => (byte)(Clamp255(v) + 0.5f);
}
