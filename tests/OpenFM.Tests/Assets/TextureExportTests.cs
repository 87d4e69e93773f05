using OpenFM.Core.Assets;
using static OpenFM.Examples.Assets.MadeUpGame;

namespace OpenFM.Tests.Assets;

public class TextureExportTests
{
    [Fact]
    public void RgbaTextureDdsExportDecodesToTheSamePixels()
    {
        byte[] bgra = TextureTests.Gradient(8, 8);
        byte[] rgba = (byte[])bgra.Clone();
        for (int i = 0; i < rgba.Length; i += 4) (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        // RenderFormat 18 is R8G8B8A8_UNORM.
        var info = TextureResource.ReadInfo(TextureResource.TextureResType, new byte[16], TextureHeader(8, 8, Guid.Empty, 18));

        byte[] dds = TextureResource.ToDds(info, rgba);
        Assert.True(DdsFile.TryParse(dds, out var ddsInfo));
        Assert.Equal((8, 8, "R8G8B8A8_UNORM"), (ddsInfo.Width, ddsInfo.Height, ddsInfo.FormatName));
        Assert.Equal(bgra, TextureResize.DecodeToBgra32(dds, out _, out _));
    }

    [Fact]
    public void OpaqueBc7DecodesOpaque()
    {
        byte[] src = TextureTests.Gradient(8, 8);
        byte[] decoded = Bc7Decoder.Decode(BcnEncoder.Encode("BC7_UNORM", src, 8, 8), 8, 8);
        Assert.All(Enumerable.Range(0, 64), i => Assert.Equal(255, decoded[i * 4 + 3]));
    }

    [Fact]
    public void DecodedTextureWrittenAsPngReadsBack()
    {
        byte[] src = TextureTests.Gradient(16, 8);
        src[3] = 0; src[7] = 77;
        var info = TextureResource.ReadInfo(TextureResource.TextureResType, new byte[16], TextureHeader(16, 8, Guid.Empty, 23));
        var decoded = TextureDecoder.DecodeTopMip(info, src)!;

        byte[] png = TextureExport.ToPng(decoded.Bgra, decoded.Width, decoded.Height);
        var back = TextureExport.FromPng(png)!;
        Assert.Equal((16, 8), (back.Width, back.Height));
        Assert.Equal(src, back.Bgra);
    }
}
