using System.Buffers.Binary;
using OpenFM.Core.Assets;
using static OpenFM.Examples.Assets.MadeUpGame;

namespace OpenFM.Tests.Assets;

public class TextureTests
{
    /// <summary>BGRA8 diagonal gradient along one colour line (blue up, green down, red fixed).</summary>
    internal static byte[] Gradient(int w, int h)
    {
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int i = (y * w + x) * 4;
            int v = (x + y) * 255 / (w + h - 2);
            px[i] = (byte)v; px[i + 1] = (byte)(255 - v); px[i + 2] = 128; px[i + 3] = 255;
        }
        return px;
    }

    static int MaxError(byte[] a, byte[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Max();

    [Fact]
    public void ResHeaderToDdsAndBackWithMips()
    {
        var chunkId = Guid.NewGuid();
        byte[] src = Gradient(16, 16);
        byte[] pixels = BcnEncoder.Encode("BC1_UNORM", src, 16, 16)!;
        var info = TextureResource.ReadInfo(TextureResource.TextureResType, new byte[16], TextureHeader(16, 16, chunkId));
        Assert.Equal((TextureDimension.Texture2D, "BC1_UNORM", 16, "kits"), (info.Dimension, info.RenderFormatName, info.Width, info.TextureGroup));

        byte[] dds = TextureResource.ToDds(info, pixels);
        Assert.True(DdsFile.TryParse(dds, out var ddsInfo));
        Assert.Equal((16, 16, 1, "BC1_UNORM"), (ddsInfo.Width, ddsInfo.Height, ddsInfo.MipCount, ddsInfo.FormatName));
        Assert.True(MaxError(src, DdsFile.DecodeToBgra32(dds, out _, out _)!) < 24);

        // An edited 32x32 DDS with a full mip chain becomes a new header over the same chunk id.
        byte[] edited = MipChain.ToDdsWithMips("BC3_UNORM", Gradient(32, 32), 32, 32, MipChain.FullMipCount(32, 32));
        var repl = TextureResource.BuildReplacement(info, edited);
        var back = TextureResource.ReadInfo(TextureResource.TextureResType, repl.ResMeta, repl.ResPayload);
        Assert.Equal((32, 32, 6, "BC3_UNORM", chunkId), (back.Width, back.Height, back.MipCount, back.RenderFormatName, back.ChunkId));
        Assert.Equal(back.ChunkSize, (uint)repl.ChunkPixels.Length);
        var top = TextureDecoder.DecodeTopMip(back, repl.ChunkPixels)!;
        Assert.True(MaxError(Gradient(32, 32), top.Bgra) < 24);

        // A cube's DDS (one array element of six faces) comes back with six slices' worth of chunk.
        var cube = info with { Dimension = TextureDimension.Cube, SliceCount = 6 };
        var cubeBack = TextureResource.BuildReplacement(cube, TextureResource.ToDds(cube, [.. Enumerable.Repeat(pixels, 6).SelectMany(p => p)]));
        var cubeInfo = TextureResource.ReadInfo(TextureResource.TextureResType, cubeBack.ResMeta, cubeBack.ResPayload);
        Assert.Equal((6, (uint)cubeBack.ChunkPixels.Length), (cubeInfo.SliceCount, cubeInfo.ChunkSize));
    }

    [Fact]
    public void EncodersDecodersAndResize()
    {
        byte[] src = Gradient(8, 8);
        foreach (var fmt in new[] { "BC1_UNORM", "BC3_UNORM", "BC7_UNORM" })
        {
            var info = TextureResource.ReadInfo(TextureResource.TextureResType, new byte[16], TextureHeader(8, 8, Guid.Empty)) with { RenderFormatName = fmt };
            var decoded = TextureDecoder.DecodeTopMip(info, BcnEncoder.Encode(fmt, src, 8, 8))!;
            Assert.True(MaxError(src, decoded.Bgra) < 24, fmt + " " + MaxError(src, decoded.Bgra));
        }
        // BC4 and BC5 keep the red (and green) channel.
        var bc5 = TextureDecoder.DecodeBc5Pixels(BcnEncoder.EncodeBc5(src, 8, 8), 8, 8)!.Bgra;
        Assert.True(Enumerable.Range(0, 64).All(i => Math.Abs(bc5[i * 4 + 2] - 128) < 4 && Math.Abs(bc5[i * 4 + 1] - src[i * 4 + 1]) < 8));
        // A 2048x2048 normal map decodes without running out of stack.
        Assert.NotNull(TextureDecoder.DecodeBc5Pixels(new byte[2048 * 2048], 2048, 2048));

        byte[] dds = BcnEncoder.ToDds("BC1_UNORM", src, 8, 8);
        Assert.True(TextureResize.NeedsResize(dds, 4, 4, out _, out _));
        TextureResize.ResizeToBgra32(dds, 4, 4, out int w, out int h);
        Assert.Equal((4, 4), (w, h));
    }

    [Fact]
    public void MalformedDdsIsRefused()
    {
        byte[] dds = BcnEncoder.ToDds("BC1_UNORM", Gradient(8, 8), 8, 8);
        // Pixel data shorter than the header's level size.
        Assert.False(DdsFile.TryParse(dds[..^1], out _));
        Assert.Null(DdsFile.DecodeToBgra32(dds[..^1], out _, out _));
        Assert.Throws<InvalidDataException>(() => TextureResource.ParseDds(dds[..100]));
        var info = TextureResource.ReadInfo(TextureResource.TextureResType, new byte[16], TextureHeader(8, 8, Guid.Empty));
        byte[] unknownFormat = (byte[])dds.Clone();
        BinaryPrimitives.WriteUInt32LittleEndian(unknownFormat.AsSpan(128), 999);
        Assert.Throws<NotSupportedException>(() => TextureResource.BuildReplacement(info, unknownFormat));
        Assert.Throws<InvalidDataException>(() => TextureResource.ReadInfo(0, [], new byte[64]));
        Assert.Throws<NotSupportedException>(() => BcnEncoder.ToDds("BC6U_FLOAT", Gradient(8, 8), 8, 8));
    }
}
