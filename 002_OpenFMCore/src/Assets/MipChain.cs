/*
 * Turns one 4-byte-per-pixel level into a full block-compressed mip chain and wraps it in a DDS
 * file with a DX10 extension header. ToDdsWithMips calls EncodeMipChain, which calls
 * BuildMipLevels to resample each level from the one before it. Every level is then encoded with
 * BcnEncoder and the results are joined, mip 0 first. FullMipCount gives a chain length a caller
 * can pass as mipCount, while LevelDims and LevelBlockSize fix the exact size each level must
 * take. Format names are matched by prefix, and an unsupported name throws NotSupportedException.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

/// <summary>
/// Builds a complete BCn mip chain from a single RGBA level and emits it as a mip-carrying DDS.
/// </summary>
public static class MipChain
{
    /// <summary>Largest supported mip level count.</summary>
    public const int MaxMipCount = 15;

    /// <summary>
    /// Full chain length down to a 1x1 level — <c>floor(log_2(max(w, h))) + 1</c>, capped at <see cref="MaxMipCount"/>.
    /// </summary>
    public static int FullMipCount(int w, int h)
    {
        // Counts the halvings of the larger side: 256x64 steps through 256, 128, down to 2, so n
        // ends at 9. Sides of 32768 or more are capped at 15.
        if (w <= 0 || h <= 0)
            throw new ArgumentOutOfRangeException(nameof(w), $"Invalid dimensions {w}x{h}.");
        int n = 1;
        for (int d = Math.Max(w, h); d > 1; d >>= 1) n++;
        return Math.Min(n, MaxMipCount);
    }

    /// <summary>Dimensions of mip <paramref name="level"/> (flooring at 1).</summary>
    public static (int W, int H) LevelDims(int w, int h, int level)
        => (Math.Max(1, w >> level), Math.Max(1, h >> level));

    /// <summary>
    /// Downsamples an RGBA8 level into <paramref name="mipCount"/> successive levels, each computed from the
    /// previous one.
    /// </summary>
    /// <returns>Mip 0 first. Mip 0 is the input buffer unmodified.</returns>
    public static byte[][] BuildMipLevels(byte[] bgra0, int w, int h, int mipCount)
    {
        ArgumentNullException.ThrowIfNull(bgra0);
        if (w <= 0 || h <= 0) throw new ArgumentOutOfRangeException(nameof(w), $"Invalid dimensions {w}x{h}.");
        if (mipCount < 1 || mipCount > MaxMipCount)
            throw new ArgumentOutOfRangeException(nameof(mipCount), $"mipCount must be 1..{MaxMipCount} (got {mipCount}).");
        // The size is computed in long so the check cannot overflow for large dimensions; a larger
        // buffer is accepted.
        if (bgra0.Length < (long)w * h * 4)
            throw new ArgumentException($"BGRA buffer too small: {bgra0.Length} < {(long)w * h * 4}.", nameof(bgra0));

        var levels = new byte[mipCount][];
        // Mip 0 is the caller's array itself, not a copy.
        levels[0] = bgra0;
        byte[] prev = bgra0;
        int pw = w, ph = h;
        for (int m = 1; m < mipCount; m++)
        {
            var (cw, ch) = LevelDims(w, h, m);
            // Each level is resampled from the previous one, not from mip 0. Example: 100x40 goes
            // to 50x20, then 25x10, 12x5 and 6x2.
            prev = TextureResize.Resample(prev, pw, ph, cw, ch);
            levels[m] = prev;
            pw = cw; ph = ch;
        }
        return levels;
    }

    /// <summary>
    /// Encodes a full mip chain to concatenated raw BCn blocks, mip 0 first.
    /// </summary>
    public static byte[] EncodeMipChain(string renderFormatName, byte[] bgra0, int w, int h, int mipCount)
    {
        var levels = BuildMipLevels(bgra0, w, h, mipCount);
        // Throws for an unsupported format before any level is encoded, though after the levels
        // are resampled.
        int blockBytes = BlockBytesFor(renderFormatName);

        // The output is sized from the block formula up front; each encoded level must then match
        // its expected size exactly, or InvalidOperationException is thrown.
        long total = 0;
        for (int m = 0; m < mipCount; m++)
        {
            var (mw, mh) = LevelDims(w, h, m);
            total += LevelBlockSize(mw, mh, blockBytes);
        }
        var @out = new byte[total];

        int off = 0;
        for (int m = 0; m < mipCount; m++)
        {
            var (mw, mh) = LevelDims(w, h, m);
            byte[] enc = BcnEncoder.Encode(renderFormatName, levels[m], mw, mh)
                ?? throw new NotSupportedException("BcnEncoder cannot encode RenderFormat '" + renderFormatName + "'.");
            if (enc.Length != LevelBlockSize(mw, mh, blockBytes))
                throw new InvalidOperationException(
                    $"Mip {m} ({mw}x{mh}) encoded to {enc.Length} bytes, expected {LevelBlockSize(mw, mh, blockBytes)}.");
            enc.CopyTo(@out, off);
            off += enc.Length;
        }
        return @out;
    }

    /// <summary>
    /// Emits a mip-carrying DX10 DDS.
    /// </summary>
    public static byte[] ToDdsWithMips(string renderFormatName, byte[] bgra0, int w, int h, int mipCount)
    {
        var payload = EncodeMipChain(renderFormatName, bgra0, w, h, mipCount);
        int dxgi = DxgiFor(renderFormatName);
        // Written at +20 as the byte size of mip 0 alone.
        int topPitch = LevelBlockSize(w, h, BlockBytesFor(renderFormatName));
        // 148 bytes hold the 4-byte magic, the 124-byte header from +4, and a 20-byte extension
        // from +128.
        var file = new byte[148 + payload.Length];
        void W32(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(o, 4), v);
        W32(0, 0x20534444);                           // 'DDS '
        W32(4, 124);
        uint flags = 0x00081007u;
        if (mipCount > 1) flags |= 0x00020000u;       // DDSD_MIPMAPCOUNT
        W32(8, flags);
        W32(12, (uint)h);
        W32(16, (uint)w);
        W32(20, (uint)topPitch);
        W32(24, 0);
        W32(28, (uint)mipCount);
        W32(76, 32);
        W32(80, 4);
        W32(84, 0x30315844);                          // 'DX10'
        uint caps = 0x00001000u;                      // DDSCAPS_TEXTURE
        if (mipCount > 1) caps |= 0x00400008u;        // DDSCAPS_COMPLEX | DDSCAPS_MIPMAP
        W32(108, caps);
        W32(128, (uint)dxgi);
        W32(132, 3);                                  // TEXTURE2D
        W32(136, 0);
        W32(140, 1);                                  // arraySize
        W32(144, 0);
        payload.CopyTo(file, 148);
        return file;
    }

    /// <summary>Raw bytes a <paramref name="w"/>x<paramref name="h"/> level occupies at a given block size.</summary>
    private static int LevelBlockSize(int w, int h, int blockBytes)
    {
        // Levels are stored in 4x4 blocks rounded up, at least one block per side. A 5x3 level is
        // 2x1 blocks, or 16 bytes at 8 bytes per block, and a 1x1 level still takes a whole block.
        int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
        return bw * bh * blockBytes;
    }

    /// <summary>
    /// The match is an ordinal prefix test, so suffixes such as SRGB do not change the block size.
    /// </summary>
    private static int BlockBytesFor(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.StartsWith("BC1", StringComparison.Ordinal) || name.StartsWith("BC4", StringComparison.Ordinal)) return 8;
        if (name.StartsWith("BC3", StringComparison.Ordinal) || name.StartsWith("BC5", StringComparison.Ordinal) || name.StartsWith("BC7", StringComparison.Ordinal)) return 16;
        throw new NotSupportedException("MipChain cannot encode RenderFormat '" + name + "'.");
    }

    private static int DxgiFor(string name)
    {
        // Only BC1, BC3 and BC7 have separate SRGB ids, chosen when SRGB appears anywhere in the
        // name; BC4 and BC5 ignore it.
        return name switch
        {
            var n when n.StartsWith("BC1", StringComparison.Ordinal) => n.Contains("SRGB", StringComparison.Ordinal) ? 72 : 71,
            var n when n.StartsWith("BC3", StringComparison.Ordinal) => n.Contains("SRGB", StringComparison.Ordinal) ? 78 : 77,
            var n when n.StartsWith("BC4", StringComparison.Ordinal) => 80,
            var n when n.StartsWith("BC5", StringComparison.Ordinal) => 83,
            var n when n.StartsWith("BC7", StringComparison.Ordinal) => n.Contains("SRGB", StringComparison.Ordinal) ? 99 : 98,
            _ => throw new NotSupportedException("No DXGI mapping for '" + name + "'."),
        };
    }
}
