/*
 * The two block encoders the public BcnEncoder calls lean on: the 8-byte single-channel block
 * (BC4, and the alpha half of BC3 and each half of BC5) and the 16-byte BC7 Mode 6 block. Both
 * follow EncodeColorBlock: start from the channel's extremes or the principal axis, then alternate
 * nearest-palette index picking against the decoder's quantised palette with least-squares refits.
 */

namespace OpenFM.Core.Assets;

public static partial class BcnEncoder
{
    /// <summary>
    /// Writes one BC4-style block: two 8-bit endpoints (the larger first, which selects the
    /// eight-value palette) then sixteen 3-bit indices, pixel 0 in the lowest bits.
    /// </summary>
    private static void EncodeScalarBlock(ReadOnlySpan<int> V, Span<byte> outBlk)
    {
        int mn = 255, mx = 0;
        for (int i = 0; i < 16; i++) { mn = Math.Min(mn, V[i]); mx = Math.Max(mx, V[i]); }
        double e0 = mx, e1 = mn;
        Span<int> pal = stackalloc int[8];
        Span<int> idx = stackalloc int[16];
        for (int iter = 0; iter < 10; iter++)
        {
            BuildScalarPalette((int)Math.Round(e0), (int)Math.Round(e1), pal);
            for (int i = 0; i < 16; i++) idx[i] = NearestScalar(V[i], pal);
            if (!SolveScalarEndpoints(V, idx, ref e0, ref e1)) break;
        }
        int a0 = (int)Math.Round(e0), a1 = (int)Math.Round(e1);
        if (a0 < a1) (a0, a1) = (a1, a0);
        outBlk.Clear();
        outBlk[0] = (byte)a0; outBlk[1] = (byte)a1;
        // Equal endpoints leave every index 0, which decodes to a0 whatever the palette mode.
        if (a0 == a1) return;
        BuildScalarPalette(a0, a1, pal);
        ulong bits = 0;
        for (int i = 0; i < 16; i++) bits |= (ulong)NearestScalar(V[i], pal) << (3 * i);
        for (int k = 0; k < 6; k++) outBlk[2 + k] = (byte)(bits >> (8 * k));
    }

    /// <summary>
    /// Writes one opaque BC7 Mode 6 block: mode bit, 7-bit RGBA endpoints, one p-bit per endpoint
    /// (always 1, so alpha is 255) and 4-bit indices, the anchor (pixel 0) index stored in 3 bits with its top bit clear.
    /// </summary>
    private static void EncodeBc7Mode6Block(ReadOnlySpan<int> R, ReadOnlySpan<int> G, ReadOnlySpan<int> B, Span<byte> outBlk)
    {
        PrincipalAxisEndpoints(R, G, B, out double e0r, out double e0g, out double e0b,
                               out double e1r, out double e1g, out double e1b);
        Span<int> idx = stackalloc int[16];
        int p0 = 0, p1 = 0, q0r = 0, q0g = 0, q0b = 0, q1r = 0, q1g = 0, q1b = 0;
        for (int iter = 0; ; iter++)
        {
            // Both p-bits stay 1: they are shared with the alpha code 127, which rebuilds as 255.
            p0 = p1 = 1;
            q0r = Quant7((int)Math.Round(e0r), 1); q0g = Quant7((int)Math.Round(e0g), 1); q0b = Quant7((int)Math.Round(e0b), 1);
            q1r = Quant7((int)Math.Round(e1r), 1); q1g = Quant7((int)Math.Round(e1g), 1); q1b = Quant7((int)Math.Round(e1b), 1);
            for (int i = 0; i < 16; i++)
                idx[i] = NearestBc7(R[i], G[i], B[i],
                    (q0r << 1) | p0, (q0g << 1) | p0, (q0b << 1) | p0,
                    (q1r << 1) | p1, (q1g << 1) | p1, (q1b << 1) | p1);
            if (iter == 9 || !SolveBc7Endpoints(R, G, B, idx, ref e0r, ref e0g, ref e0b, ref e1r, ref e1g, ref e1b))
                break;
        }
        // The anchor index has only 3 bits, so a pixel 0 in the upper half swaps the endpoints
        // and mirrors every index.
        if (idx[0] >= 8)
        {
            (p0, p1) = (p1, p0); (q0r, q1r) = (q1r, q0r); (q0g, q1g) = (q1g, q0g); (q0b, q1b) = (q1b, q0b);
            for (int i = 0; i < 16; i++) idx[i] = 15 - idx[i];
        }
        var bw = new Bc7BitWriter(outBlk);
        bw.Write(1 << 6, 7);
        bw.Write(q0r, 7); bw.Write(q1r, 7);
        bw.Write(q0g, 7); bw.Write(q1g, 7);
        bw.Write(q0b, 7); bw.Write(q1b, 7);
        bw.Write(127, 7); bw.Write(127, 7);
        bw.Write(p0, 1); bw.Write(p1, 1);
        bw.Write(idx[0], 3);
        for (int i = 1; i < 16; i++) bw.Write(idx[i], 4);
    }
}
