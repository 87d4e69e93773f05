/*
 * A texture resource (RES): the header that TextureHeader.ToStream writes, read back. The mip
 * chain lives in the chunk named by StreamingChunkId; mips below MipmapBaseIndex are stored
 * elsewhere, so the chunk's logical range starts after them.
 */
using Sdk.Games;
using Sdk.IO;

namespace Sdk.Resources;

public sealed class Texture
{
    public Texture(Stream resStream, GameInfo gameInfo)
    {
        ArgumentNullException.ThrowIfNull(resStream);
        ArgumentNullException.ThrowIfNull(gameInfo);
        Version version = gameInfo.FrostbiteVersion;
        using var reader = new FileReader(resStream, leaveOpen: true);

        uint offset0 = reader.ReadUInt32LittleEndian();
        uint offset1 = reader.ReadUInt32LittleEndian();
        var type = (TextureType)reader.ReadUInt32LittleEndian();
        int pixelFormat = reader.ReadInt32LittleEndian();
        uint customPoolId = reader.ReadUInt32LittleEndian();
        var flags = (TextureFlags)reader.ReadUInt16LittleEndian();
        ushort width = reader.ReadUInt16LittleEndian();
        ushort height = reader.ReadUInt16LittleEndian();
        ushort depth = reader.ReadUInt16LittleEndian();
        ushort depthWithPadding = reader.ReadUInt16LittleEndian();
        byte mipmapCount = reader.ReadByte();
        byte mipmapBaseIndex = reader.ReadByte();
        uint unknown3 = 0;
        ulong mipStreamingInfo = 0;
        if (version == FrostbiteVersions.V2021_2_0)
            unknown3 = reader.ReadUInt32LittleEndian();
        else if (version >= FrostbiteVersions.V2022_2_1)
            mipStreamingInfo = reader.ReadUInt64LittleEndian();
        Guid streamingChunkId = reader.ReadGuid(Endian.Little);
        uint[] mipmapSizes = new uint[15];
        for (int i = 0; i < mipmapSizes.Length; i++)
            mipmapSizes[i] = reader.ReadUInt32LittleEndian();
        uint mipmapChainSize = reader.ReadUInt32LittleEndian();
        ulong nameHash = version >= FrostbiteVersions.V2024_1_2 ? reader.ReadUInt64LittleEndian() : reader.ReadUInt32LittleEndian();
        uint unknown7 = version >= FrostbiteVersions.V2024_1_2 ? reader.ReadUInt32LittleEndian() : 0;
        string textureGroup = reader.ReadSizedString(TextureHeader.GetTextureGroupLength(gameInfo));

        if (mipmapCount > mipmapSizes.Length)
            throw new InvalidDataException($"A texture cannot have {mipmapCount} mipmaps.");

        Header = new TextureHeader
        {
            CustomPoolId = customPoolId,
            Unknown3 = unknown3,
            MipStreamingInfo = mipStreamingInfo,
            Unknown7 = unknown7,
            Type = type,
            Flags = flags,
            Width = width,
            Height = height,
            Depth = depth,
            DepthWithPadding = depthWithPadding,
            MipmapCount = mipmapCount,
            MipmapBaseIndex = mipmapBaseIndex,
            MipmapSizes = mipmapSizes,
            TextureGroup = textureGroup,
            ResourceNameHash = nameHash,
            StreamingChunkId = streamingChunkId,
            MipmapChainSize = mipmapChainSize,
            PixelFormatInt32 = pixelFormat,
        };
        Header.CompressedChunkOffsets[0] = offset0;
        Header.CompressedChunkOffsets[1] = offset1;
    }

    public TextureHeader Header { get; }

    public byte MipmapCount => Header.MipmapCount;

    public uint[] MipmapSizes => Header.MipmapSizes;

    public uint[] CompressedChunkOffsets => Header.CompressedChunkOffsets;

    /// <summary>Bytes of the mips before MipmapBaseIndex, which are not in the streaming chunk.</summary>
    public uint LogicalOffset
    {
        get
        {
            uint offset = 0;
            for (int i = 0; i < Header.MipmapBaseIndex && i < Header.MipmapCount; i++)
                offset += Header.MipmapSizes[i];
            return offset;
        }
    }

    /// <summary>The streaming chunk's share of the mip chain.</summary>
    public uint LogicalSize => Header.MipmapChainSize - LogicalOffset;
}
