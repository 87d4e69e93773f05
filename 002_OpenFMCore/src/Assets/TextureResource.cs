/*
 * Moves textures between the engine's RES header form and DDS files. ReadInfo decodes a header
 * payload into a TextureInfo, and the Formats table maps each RenderFormat id to a DXGI format and
 * block layout; ToDds then wraps pixel data in a DDS header with the DX10 extension. In the other
 * direction, ParseDds reads an edited DDS. BuildReplacement clones the original header and
 * rewrites only the fields that describe the new pixels, and ToModEntries compresses and SHA-1
 * hashes header and pixels into a DocRes and a DocChunk. Every header field is little-endian and
 * goes through the U32/U16/W32/W16 helpers.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>
/// Reads texture RES headers, writes them out as DDS files and builds
/// replacement headers and pixel data from edited DDS files.
/// </summary>
public static class TextureResource
{
    /// <summary>
    /// Stored as ResType on every DocRes that ToModEntries builds, whatever resType the original
    /// header was read with.
    /// </summary>
    public const uint TextureResType = 0x6BDE20BA;

    // Header offsets within the decoded payload.
    private const int OffType = 8;
    private const int OffFormat = 12;
    private const int OffU14 = 20;
    private const int OffWidth = 22;
    private const int OffHeight = 24;
    private const int OffDepth = 26;
    private const int OffSlice = 28;
    private const int OffMipCount = 30;
    private const int OffFirstMip = 31;
    private const int OffChunkId = 40;
    private const int OffMipSizes = 56;     // U32 x 15, per-mip byte size
    private const int OffChunkSize = 116;
    private const int OffTail = 120;
    private const int OffGroup = 132;       // NUL-terminated texture group
    /// <summary>
    /// Ends where the chunk-size field ends (116 plus 4 bytes), the last field ReadInfo reads
    /// without further length checks; the group name beyond it is read only when the payload
    /// reaches that far.
    /// </summary>
    private const int MinHeaderLen = 120;

    /// <summary>
    /// Fifteen U32 slots starting at OffMipSizes fill bytes 56 to 115 and meet OffChunkSize
    /// exactly; a level past the fifteenth has no size slot.
    /// </summary>
    private const int MipSizeCount = 15;

    private const uint DdsMagic = 0x20534444;   // "DDS "
    private const uint FourccDx10 = 0x30315844; // "DX10"

    // RenderFormat id to DXGI format and block layout.
    private static readonly Dictionary<uint, Fd> Formats = BuildFormats();

    /// <summary>Read the texture header from a RES payload.</summary>
    public static TextureInfo ReadInfo(uint resType, ReadOnlySpan<byte> resMeta, ReadOnlySpan<byte> payload)
    {
        // Every fixed-offset read below depends on this check, so a short payload fails here
        // rather than as an out-of-range slice.
        if (payload.Length < MinHeaderLen)
        {
            throw new InvalidDataException($"Texture RES payload too small ({payload.Length} < {MinHeaderLen}).");
        }

        uint dim = U32(payload, OffType);
        uint rf = U32(payload, OffFormat);
        int w = U16(payload, OffWidth);
        int h = U16(payload, OffHeight);
        int d = U16(payload, OffDepth);
        int slices = U16(payload, OffSlice);
        int mips = payload[OffMipCount];
        int first = payload[OffFirstMip];
        var chunk = new Guid(payload.Slice(OffChunkId, 16));

        var mipSizes = new uint[MipSizeCount];

        for (int i = 0; i < MipSizeCount; i++)
        {
            mipSizes[i] = U32(payload, OffMipSizes + i * 4);
        }

        uint chunkSize = U32(payload, OffChunkSize);

        // An unknown RenderFormat does not throw here: FormatOf returns a fallback with DXGI 0 and
        // 0 bytes per block, which makes BitsPerElement 0.
        Fd fd = FormatOf(rf);

        // Payloads that stop at or before OffGroup get an empty group name.
        string group = payload.Length > OffGroup ? ReadCString(payload.Slice(OffGroup)) : "";

        // Dimension values above 6 are clamped to 6. BitsPerElement is bytes per block times 8
        // over the block area, so BC1 gives 8*8/16 = 4 and R8G8B8A8 gives 4*8/1 = 32. ResMeta is
        // copied only when it is exactly 16 bytes; otherwise it is zero-filled.
        return new TextureInfo
        {
            ResType = resType,
            Dimension = (TextureDimension)Math.Min(dim, 6u),
            RenderFormat = rf,
            RenderFormatName = fd.Name,
            Width = w,
            Height = h,
            Depth = d,
            SliceCount = slices,
            MipCount = mips,
            FirstMip = first,
            ChunkId = chunk,
            MipSizes = mipSizes,
            ChunkSize = chunkSize,
            DxgiFormat = fd.Dxgi,
            IsBlockCompressed = fd.BlockWidth > 1,
            BitsPerElement = (fd.BytesPerBlock * 8) / (fd.BlockWidth * fd.BlockHeight),
            TextureGroup = group,
            RawHeader = payload.ToArray(),
            ResMeta = resMeta.Length == 16 ? resMeta.ToArray() : new byte[16],
        };
    }

    /// <summary>
    /// Assemble one DDS file (with the DX10 extension header) from a texture
    /// header and its pixel data.
    /// </summary>
    public static byte[] ToDds(TextureInfo info, ReadOnlySpan<byte> pixelData)
    {
        if (!info.FormatKnown)
        {
            throw new NotSupportedException(
                $"RenderFormat {info.RenderFormat} ({info.RenderFormatName}) has no DXGI mapping; " +
                "show TextureInfo dimensions instead of a DDS.");
        }

        Fd fd = FormatOf(info.RenderFormat);

        // The pixel data may hold only the tail of the mip chain; the DDS then
        // describes the levels from that mip on.
        int startMip = ResolveStartMip(info, pixelData.Length);

        // Levels are counted from startMip on, so MipCount 10 with startMip 2 writes 8 levels, and
        // a Width of 1024 becomes 1024 >> 2 = 256 below.
        int ddsMips = Math.Max(1, info.MipCount - startMip);

        int w = Math.Max(1, info.Width >> startMip);
        int h = Math.Max(1, info.Height >> startMip);
        // Depth shrinks per level only for volume textures; every other dimension writes depth 1.
        int d3 = info.Dimension == TextureDimension.Texture3D ? Math.Max(1, info.Depth >> startMip) : 1;

        bool isVolume = info.Dimension == TextureDimension.Texture3D;

        bool cube = info.Dimension is TextureDimension.Cube or TextureDimension.CubeArray;

        // A cube array counts six faces per cube, so 12 slices become 2 cubes; a single cube stays
        // 1 because the cube misc flag supplies the six faces.
        int arrayOut = info.Dimension switch
        {
            TextureDimension.Texture2DArray or TextureDimension.Texture3DArray => Math.Max(1, info.SliceCount),
            TextureDimension.CubeArray => Math.Max(1, info.SliceCount / 6),
            _ => 1,
        };

        var ms = new MemoryStream(128 + 20 + pixelData.Length);
        // 148 bytes hold the 4-byte magic, the 124-byte DDS header and the 20-byte DX10 extension;
        // any field not written stays zero.
        var h1 = new byte[128 + 20];
        Span<byte> hd = h1;

        W32(hd, 0, DdsMagic);
        W32(hd, 4, 124);
        // DDS header flags: caps, height, width and pixel format (0x1007). Mip count is added for
        // chains, then linear size for block formats or pitch otherwise, and depth for volumes.
        uint flags = 0x1007;
        if (ddsMips > 1)
        {
            flags |= 0x20000;
        }

        flags |= fd.BlockWidth > 1 ? 0x80000u : 0x8u;
        if (isVolume)
        {
            flags |= 0x800000;
        }

        W32(hd, 8, flags);
        W32(hd, 12, (uint)h);
        W32(hd, 16, (uint)w);

        // Offset 20 receives the byte size of the first written level for block formats (BC1 at
        // 256x256: 64*64 blocks * 8 = 32768), or the row pitch otherwise (RGBA8 at 8 wide: 32).
        W32(hd, 20, (uint)(fd.BlockWidth > 1 ? LevelBytes(fd, w, h) : w * fd.BytesPerBlock));

        W32(hd, 24, (uint)(isVolume ? d3 : 0));

        W32(hd, 28, (uint)ddsMips);
        // The pixel-format block is 32 bytes with only the FourCC flag and "DX10" set, so readers
        // take the real format from the extension at offset 128.
        W32(hd, 76, 32);
        W32(hd, 80, 0x4); // DDPF_FOURCC
        W32(hd, 84, FourccDx10);

        // Caps: texture (0x1000). A mip chain adds mipmap and complex (0x400008), and cube, volume
        // or array resources add complex too.
        uint caps = 0x1000;
        if (ddsMips > 1)
        {
            caps |= 0x400008;
        }

        if (cube || isVolume || arrayOut > 1)
        {
            caps |= 0x8;
        }

        W32(hd, 108, caps);
        // Caps2 marks a cube map with all six faces (0xFE00) or a volume (0x200000).
        uint caps2 = 0;
        if (cube)
        {
            caps2 |= 0xFE00;
        }

        if (isVolume)
        {
            caps2 |= 0x200000;
        }

        W32(hd, 112, caps2);

        // DX10 extension.
        W32(hd, 128, (uint)fd.Dxgi);
        W32(hd, 132, (uint)(isVolume ? 4 : 3)); // TEXTURE2D / TEXTURE3D
        // Misc flag 4 marks a cube, which is why arrayOut counts cubes rather than faces.
        W32(hd, 136, (uint)(cube ? 4 : 0));
        W32(hd, 140, (uint)arrayOut);
        W32(hd, 144, 0);

        // The pixel bytes follow the header unchanged, with no reordering or padding.
        ms.Write(h1);
        ms.Write(pixelData);
        return ms.ToArray();
    }

    /// <summary>
    /// Finds the first mip whose chain from there to the end is exactly as long as the pixel data.
    /// With MipCount 3 and MipSizes 64, 16, 4, the tail lengths are 84, 20 and 4, so a 20-byte
    /// buffer starts at mip 1 and an 84-byte buffer at mip 0.
    /// </summary>
    private static int ResolveStartMip(TextureInfo info, int length)
    {
        // Only 2D-family descriptors can point at a non-zero start, and only a
        // length that equals a proper tail of the mip chain can.
        if (info.Dimension is not (TextureDimension.Texture2D or TextureDimension.Texture1D))
        {
            return 0;
        }

        long total = 0;
        // Summed from the last level backwards, so tailLen[i] is the byte count of levels i
        // through MipCount-1; the extra final slot stays 0 and is never compared.
        var tailLen = new long[info.MipCount + 1];
        for (int i = info.MipCount - 1; i >= 0; i--)
        {
            total += info.MipSizes[i];
            tailLen[i] = total;
        }

        for (int i = 0; i < info.MipCount; i++)
        {
            if (tailLen[i] == length)
            {
                return i;
            }
        }

        // A length that matches no tail falls back to the full chain from mip 0.
        return 0;
    }

    /// <summary>
    /// Turn a DDS into a replacement. The header is the original one with the
    /// fields that describe the pixel data rewritten to match the new image
    /// (format, dimensions, mip count, mip sizes and chunk size).
    /// </summary>
    public static Replacement BuildReplacement(TextureInfo original, ReadOnlySpan<byte> ddsBytes)
    {
        DdsImage dds = ParseDds(ddsBytes);

        int mips = dds.MipCount;

        // BC1 and BC1A share a DXGI id (as do their sRGB forms), so the first match found in
        // Formats.Values decides which RenderFormat the header receives.
        Fd fd = FormatByDxgi(dds.DxgiFormat) ??
                throw new NotSupportedException(
                    $"DDS DXGI format {dds.DxgiFormat} is not a known Frostbite RenderFormat.");

        bool volume = original.Dimension == TextureDimension.Texture3D;
        // A DDS array element of a cube holds its six faces (the cube misc flag ToDds writes).
        int faces = original.Dimension is TextureDimension.Cube or TextureDimension.CubeArray ? 6 : 1;
        // A volume repeats its chain once, whatever the DDS array size says; any other texture
        // repeats it once per array slice (six per cube), never fewer than once.
        int slices = Math.Max(1, volume ? 1 : dds.ArraySize) * faces;

        var sizes = new uint[MipSizeCount];
        long chunk = 0;
        // Sizes come from the DDS dimensions, not from the pixel byte count. A BC3 DDS at 512x256
        // with 3 mips gives 128*64*16 = 131072, then 32768 and 8192, for a chain of 172032; with
        // ArraySize 2 the chunk size becomes 344064.
        for (int i = 0; i < mips && i < MipSizeCount; i++)
        {
            int w = Math.Max(1, dds.Width >> i);
            int h = Math.Max(1, dds.Height >> i);
            int d = volume ? Math.Max(1, dds.Depth >> i) : 1;
            uint sz = (uint)(LevelBytes(fd, w, h) * d);
            sizes[i] = sz;
            chunk += sz;
        }

        // Slices are appended back to back; each slice repeats the whole mip chain.
        long total = chunk * slices;

        // Cloning leaves the original TextureInfo untouched, and every field not rewritten below
        // (chunk id, group name and the rest) keeps its original bytes.
        var header = (byte[])original.RawHeader.Clone();
        Span<byte> hs = header;
        // The first eight bytes are cleared rather than carried over from the original header.
        W32(hs, 0, 0);
        W32(hs, 4, 0);
        W32(hs, OffFormat, fd.RenderFormat);
        W16(hs, OffWidth, (ushort)dds.Width);
        W16(hs, OffHeight, (ushort)dds.Height);
        W16(hs, OffDepth, (ushort)Math.Max(1, dds.Depth));
        W16(hs, OffSlice, (ushort)(Math.Max(1, dds.ArraySize) * faces));
        hs[OffMipCount] = (byte)mips;
        // The DDS always supplies its chain from level 0, so the first mip is reset to 0.
        hs[OffFirstMip] = 0;
        W32(hs, 32, (uint)mips);
        // All 15 slots are written, so sizes the original had for levels beyond the new mip count
        // become zero.
        for (int i = 0; i < MipSizeCount; i++)
        {
            W32(hs, OffMipSizes + i * 4, sizes[i]);
        }

        W32(hs, OffChunkSize, (uint)total);

        // A fresh 16-byte meta replaces the original ResMeta: byte 0 is 0x0C, and byte 4 is 1 for
        // block-compressed formats and 0 otherwise.
        byte[] resMeta = new byte[16];
        resMeta[0] = 0x0C;
        resMeta[4] = (byte)(fd.BlockWidth > 1 ? 0x01 : 0x00);

        // The parsed DDS pixels pass through as they are, and the original ChunkId is kept so the
        // new pixels land under the same chunk id.
        return new Replacement(header, resMeta, dds.Pixels, original.ChunkId, mips);
    }

    /// <summary>Wrap a replacement in the two docset entries it implies.</summary>
    public static (DocRes Res, DocChunk Chunk) ToModEntries(Replacement r, string resName, ulong resRid)
    {
        // Both buffers are compressed separately; each entry keeps the compressed bytes alongside
        // the uncompressed length.
        byte[] data = Compression.CompressLeviathanFastest(r.ResPayload);
        byte[] chunk = Compression.CompressLeviathanFastest(r.ChunkPixels);

        // Sha1 and Length describe the compressed payload, while OriginalSize records the header's
        // uncompressed length.
        var res = new DocRes
        {
            Name = resName,
            Flags = ResFlags.IsDirectlyModified | ResFlags.HasMeta,
            Sha1 = SHA1.HashData(data),
            Payload = data,
            Length = data.Length,
            OriginalSize = (uint)r.ResPayload.Length,
            ResType = TextureResType,
            ResRid = resRid,
            ResMeta = r.ResMeta,
        };

        // The chunk follows the same rule: the hash and Length cover the compressed bytes, and
        // LogicalSize is the uncompressed pixel length.
        var cc = new DocChunk
        {
            Id = r.ChunkId,
            Flags = ChunkFlags.HasLogicalSize,
            Sha1 = SHA1.HashData(chunk),
            Payload = chunk,
            Length = chunk.Length,
            LogicalSize = (uint)r.ChunkPixels.Length,
        };

        return (res, cc);
    }

    /// <summary>
    /// A texture edit: the rewritten RES header and its meta, the pixel data
    /// for the chunk, the chunk id and the mip count.
    /// </summary>
    public sealed record Replacement(
        byte[] ResPayload,
        byte[] ResMeta,
        byte[] ChunkPixels,
        Guid ChunkId,
        int MipCount);

    // -- DDS reading -----------------------------------------------------------

    /// <summary>Parse a .dds file. Supports the DX10 header and the old FourCC ones.</summary>
    public static DdsImage ParseDds(ReadOnlySpan<byte> dds)
    {
        // Requires 128 bytes, the "DDS " magic and a declared header size of 124 before any field
        // is read.
        if (dds.Length < 128 || U32(dds, 0) != DdsMagic || U32(dds, 4) != 124)
        {
            throw new InvalidDataException("Not a DDS file.");
        }

        int height = (int)U32(dds, 12);
        int width = (int)U32(dds, 16);
        int depth = (int)U32(dds, 24);
        int mips = (int)U32(dds, 28);
        // A mip count of 0 is read as a single level.
        if (mips == 0)
        {
            mips = 1;
        }

        uint pfFlags = U32(dds, 80);
        uint fourCC = U32(dds, 84);

        int dxgi;
        int dataOffset = 128;
        int arraySize = 1;
        // The DX10 path needs the 20-byte extension, takes the format and array size from it and
        // moves the pixel start to 148.
        if ((pfFlags & 0x4) != 0 && fourCC == FourccDx10)
        {
            if (dds.Length < 148)
            {
                throw new InvalidDataException("Truncated DX10 DDS.");
            }

            dxgi = (int)U32(dds, 128);
            arraySize = Math.Max(1, (int)U32(dds, 140));
            dataOffset = 148;
        }
        else
        {
            // Legacy headers keep the pixels at 128 and an array size of 1, and take the format
            // from the FourCC table.
            dxgi = DxgiFromFourCC(pfFlags, fourCC);
        }

        // The collection expression copies everything after the header into a new array, so the
        // image does not hold on to the caller's span.
        return new DdsImage(
            width,
            height,
            Math.Max(1, depth),
            mips,
            arraySize,
            dxgi,
            [.. dds[dataOffset..]]);
    }

    /// <summary>
    /// A parsed DDS with its pixel data as stored after the header.
    /// </summary>
    /// <param name="Width">Level-0 width.</param>
    /// <param name="Height">Level-0 height.</param>
    /// <param name="Depth">Level-0 depth (at least 1).</param>
    /// <param name="MipCount">Number of mip levels.</param>
    /// <param name="ArraySize">Slice count (1 unless the DDS is an array).</param>
    /// <param name="DxgiFormat">DXGI_FORMAT of the pixel data.</param>
    public sealed record DdsImage(
        int Width,
        int Height,
        int Depth,
        int MipCount,
        int ArraySize,
        int DxgiFormat,
        byte[] Pixels);

    // -- format tables ---------------------------------------------------------

    private readonly record struct Fd(uint RenderFormat, int Dxgi, int BlockWidth, int BlockHeight, int BytesPerBlock, string Name);
    /// <summary>
    /// The fallback carries the requested id and a generated name, so callers can still show the
    /// format even though it has no DXGI mapping.
    /// </summary>
    private static Fd FormatOf(uint rf) => Formats.TryGetValue(rf, out var fd) ? fd : new Fd(rf, 0, 1, 1, 0, $"RenderFormat_{rf}");

    private static Fd? FormatByDxgi(int dxgi)
    {
        foreach (Fd fd in Formats.Values)
        {
            if (fd.Dxgi == dxgi)
            {
                return fd;
            }
        }

        return null;
    }

    /// <summary>
    /// Built once for the static Formats field, keyed by RenderFormat id; a repeated id would
    /// overwrite the earlier entry.
    /// </summary>
    private static Dictionary<uint, Fd> BuildFormats()
    {
        var t = new Dictionary<uint, Fd>();
        // Uncompressed formats use a 1x1 block, so their byte count is bytes per pixel.
        void U(uint rf, int dxgi, int bpp, string n) => t[rf] = new Fd(rf, dxgi, 1, 1, bpp, n);
        // Block formats use 4x4 blocks with 8 or 16 bytes per block.
        void B(uint rf, int dxgi, int bpb, string n) => t[rf] = new Fd(rf, dxgi, 4, 4, bpb, n);

        U(3u, 85, 2, "R5G6B5_UNORM");
        U(6u, 61, 1, "R8_UNORM");
        U(7u, 63, 1, "R8_SNORM");
        U(9u, 62, 1, "R8_UINT");
        U(10u, 64, 1, "R8_SINT");
        U(11u, 49, 2, "R8G8_UNORM");
        U(12u, 51, 2, "R8G8_SNORM");
        U(14u, 50, 2, "R8G8_UINT");
        U(15u, 52, 2, "R8G8_SINT");
        U(18u, 28, 4, "R8G8B8A8_UNORM");
        U(19u, 31, 4, "R8G8B8A8_SNORM");
        U(20u, 29, 4, "R8G8B8A8_SRGB");
        U(21u, 30, 4, "R8G8B8A8_UINT");
        U(22u, 32, 4, "R8G8B8A8_SINT");
        U(23u, 87, 4, "B8G8R8A8_UNORM");
        U(24u, 91, 4, "B8G8R8A8_SRGB");
        U(26u, 26, 4, "R11G11B10_FLOAT");
        U(27u, 24, 4, "R10G10B10A2_UNORM");
        U(28u, 25, 4, "R10G10B10A2_UINT");
        U(29u, 67, 4, "R9G9B9E5_FLOAT");
        U(30u, 54, 2, "R16_FLOAT");
        U(31u, 56, 2, "R16_UNORM");
        U(32u, 58, 2, "R16_SNORM");
        U(33u, 57, 2, "R16_UINT");
        U(34u, 59, 2, "R16_SINT");
        U(35u, 34, 4, "R16G16_FLOAT");
        U(36u, 35, 4, "R16G16_UNORM");
        U(37u, 37, 4, "R16G16_SNORM");
        U(38u, 36, 4, "R16G16_UINT");
        U(39u, 38, 4, "R16G16_SINT");
        U(40u, 10, 8, "R16G16B16A16_FLOAT");
        U(41u, 11, 8, "R16G16B16A16_UNORM");
        U(42u, 13, 8, "R16G16B16A16_SNORM");
        U(43u, 12, 8, "R16G16B16A16_UINT");
        U(44u, 14, 8, "R16G16B16A16_SINT");
        U(45u, 41, 4, "R32_FLOAT");
        U(46u, 42, 4, "R32_UINT");
        U(47u, 43, 4, "R32_SINT");
        U(48u, 16, 8, "R32G32_FLOAT");
        U(49u, 17, 8, "R32G32_UINT");
        U(50u, 18, 8, "R32G32_SINT");
        U(51u, 2, 16, "R32G32B32A32_FLOAT");
        U(52u, 3, 16, "R32G32B32A32_UINT");
        U(53u, 4, 16, "R32G32B32A32_SINT");

        // Block-compressed: 4x4 blocks.
        B(54u, 71, 8, "BC1_UNORM");
        B(55u, 72, 8, "BC1_SRGB");
        B(56u, 71, 8, "BC1A_UNORM");
        B(57u, 72, 8, "BC1A_SRGB");
        B(58u, 74, 16, "BC2_UNORM");
        B(59u, 75, 16, "BC2_SRGB");
        B(60u, 77, 16, "BC3_UNORM");
        B(61u, 78, 16, "BC3_SRGB");
        B(62u, 80, 8, "BC4_UNORM");
        B(63u, 83, 16, "BC5_UNORM");
        B(64u, 95, 16, "BC6U_FLOAT");
        B(65u, 96, 16, "BC6S_FLOAT");
        B(66u, 98, 16, "BC7_UNORM");
        B(67u, 99, 16, "BC7_SRGB");

        return t;
    }

    /// <summary>
    /// Block formats round each side up to whole 4x4 blocks with at least one block, so a 5x3 BC1
    /// level is 2x1 blocks = 16 bytes. Uncompressed levels are simply width times height times
    /// bytes per pixel.
    /// </summary>
    private static int LevelBytes(Fd fd, int w, int h)
    {
        if (fd.BlockWidth > 1)
        {
            int bx = Math.Max(1, (w + 3) / 4);
            int by = Math.Max(1, (h + 3) / 4);
            return bx * by * fd.BytesPerBlock;
        }

        return w * h * fd.BytesPerBlock;
    }

    /// <summary>
    /// Maps the legacy FourCCs to BC1 to BC5. With no known FourCC, the RGB or alpha-pixel flags
    /// (0x41) yield 28, which the table pairs with R8G8B8A8_UNORM. Anything else gives 0, which
    /// BuildReplacement then rejects as unknown.
    /// </summary>
    private static int DxgiFromFourCC(uint pfFlags, uint fourcc) => fourcc switch
    {
        0x31545844 => 71, // DXT1 -> BC1
        0x33545844 => 74, // DXT3 -> BC2
        0x35545844 => 77, // DXT5 -> BC3
        0x31495441 => 80, // ATI1 -> BC4
        0x32495441 => 83, // ATI2 -> BC5
        _ when (pfFlags & 0x41) != 0 => 28,
        _ => 0,
    };

    // -- little helpers --------------------------------------------------------

    private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    private static ushort U16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);
    private static void W32(Span<byte> b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b[o..], v);
    private static void W16(Span<byte> b, int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(b[o..], v);

    /// <summary>
    /// Reads up to the first NUL, or the whole span when there is none, as ASCII.
    /// </summary>
    private static string ReadCString(ReadOnlySpan<byte> b)
    {
        int n = b.IndexOf((byte)0);
        if (n < 0)
        {
            n = b.Length;
        }

        return n == 0 ? "" : Encoding.ASCII.GetString(b[..n]);
    }
}
