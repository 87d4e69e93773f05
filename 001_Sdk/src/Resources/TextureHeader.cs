/*
 * Holds a texture resource header and writes it as the little-endian binary layout used by the
 * game's engine version. The pixel format is kept as an integer and turned into a name lazily
 * through the RenderFormat enum in the type registry; that name is cached until the integer
 * changes. ToStream chooses a starting buffer size and the version-dependent fields, then returns
 * the stream rewound to the start; ToByteArray copies those bytes out.
 */
using Sdk.Games;
using Sdk.Reflection;
using System.Runtime.InteropServices;

namespace Sdk.Resources;

public sealed class TextureHeader
{
    public uint[] CompressedChunkOffsets { get; } = new uint[2];
    public string PixelFormat { get => field ??= ResolvePixelFormat(PixelFormatInt32); private set; }

    public int PixelFormatInt32
    {
        get;
        set
        {
            // Only a real change clears the cached name, so the next read of PixelFormat resolves
            // it again through the registry.
            if (field != value)
            {
                field = value;
                PixelFormat = null;
            }
        }
    }

    public uint CustomPoolId { get; init; }
    public uint Unknown3 { get; init; }
    public ulong MipStreamingInfo { get; internal set; }
    public uint Unknown7 { get; init; }
    public TextureType Type { get; init; }
    public TextureFlags Flags { get; set; }
    public ushort Width { get; set; }
    public ushort Height { get; set; }

    public ushort DepthWithPadding
    {
        get;
        set
        {
            field = value;

            // For 3D and array textures the padded depth also becomes Depth; for other types Depth
            // is kept separately, and setting Depth afterwards overrides either way.
            switch (Type)
            {
                case TextureType.Texture3D:
                case TextureType.TextureArray:
                    Depth = field;
                    break;
            }
        }
    }

    public ushort Depth { get; set; }
    public byte MipmapCount { get; internal set; }
    public byte MipmapBaseIndex { get; set; }
    public uint[] MipmapSizes { get; init; }
    public string TextureGroup { get; set; }
    public ulong ResourceNameHash { get; set; }
    public Guid StreamingChunkId { get; set; }
    public uint MipmapChainSize { get; set; }

    /// <summary>
    /// Reading this resolves PixelFormat through the type registry the first time it is used.
    /// </summary>
    public bool IsSrgb =>
        PixelFormat.Contains("SRGB", StringComparison.OrdinalIgnoreCase)
        || (Flags & TextureFlags.SrgbGamma) != 0;

    /// <summary>
    /// Parsing the number as text yields the matching enum member, whose name then loses its
    /// prefix; a number with no matching member still parses and prints as plain digits.
    /// </summary>
    private static string ResolvePixelFormat(int value) =>
        Enum
            .Parse(TypeRegistry.GetType("RenderFormat").ClrType, value.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToString()
            .Replace("RenderFormat_", "", StringComparison.OrdinalIgnoreCase);

    internal static int GetTextureGroupLength(GameInfo gameInfo)
    {
        var version = gameInfo.FrostbiteVersion;

        // Older versions are matched exactly, so a version between two named ones gets 16.
        if (version < FrostbiteVersions.V2023_1_2)
            return version == FrostbiteVersions.V2022_2_1 ? 20 : (version == FrostbiteVersions.V2021_2_0 ? 24 : 16);
        else
            return 36;
    }

    public MemoryStream ToStream(GameInfo gameInfo)
    {
        var version = gameInfo.FrostbiteVersion;
        // This is only the starting capacity; the stream grows if more bytes are written, for
        // example when TextureGroup's fixed length exceeds the estimate.
        var capacity = version >= FrostbiteVersions.V2024_1_2 ? 168 : (version >= FrostbiteVersions.V2023_1_2 ? 160 : (version >= FrostbiteVersions.V2021_2_0 ? 144 : 132));
        var stream = new MemoryStream(capacity);
        var writer = new Sdk.IO.FileWriter(stream, leaveOpen: false);

        writer.WriteUInt32LittleEndian(CompressedChunkOffsets[0]);
        writer.WriteUInt32LittleEndian(CompressedChunkOffsets[1]);
        writer.WriteUInt32LittleEndian((uint)Type);
        writer.WriteInt32LittleEndian(PixelFormatInt32);
        writer.WriteUInt32LittleEndian(CustomPoolId);
        writer.WriteUInt16LittleEndian((ushort)Flags);
        writer.WriteUInt16LittleEndian(Width);
        writer.WriteUInt16LittleEndian(Height);
        writer.WriteUInt16LittleEndian(Depth);
        writer.WriteUInt16LittleEndian(DepthWithPadding);
        writer.Write(MipmapCount);
        writer.Write(MipmapBaseIndex);

        // V2021_2_0 writes four bytes of Unknown3 and V2022_2_1 onward writes eight bytes of
        // MipStreamingInfo; other versions write neither field.
        if (version == FrostbiteVersions.V2021_2_0)
            writer.WriteUInt32LittleEndian(Unknown3);
        else if (version >= FrostbiteVersions.V2022_2_1)
            writer.WriteUInt64LittleEndian(MipStreamingInfo);

        writer.WriteGuid(StreamingChunkId, Endian.Little);

        // MipmapSizes must hold at least 15 entries, or the loop throws before the header is
        // complete.
        for (int i = 0; i < 15; i++)
            writer.WriteUInt32LittleEndian(MipmapSizes[i]);

        writer.WriteUInt32LittleEndian(MipmapChainSize);

        // Before V2024_1_2 only the low 32 bits of the hash are written.
        if (version >= FrostbiteVersions.V2024_1_2)
            writer.WriteUInt64LittleEndian(ResourceNameHash);
        else
            writer.WriteUInt32LittleEndian((uint)ResourceNameHash);

        if (version >= FrostbiteVersions.V2024_1_2)
            writer.WriteUInt32LittleEndian(Unknown7);

        writer.WriteFixedSizedString(TextureGroup, GetTextureGroupLength(gameInfo));
        // The stream is rewound so callers read the header from its first byte.
        stream.Position = 0;
        return stream;
    }

    public byte[] ToByteArray(GameInfo gameInfo)
    {
        using var stream = ToStream(gameInfo);
        // ToArray copies only the bytes written, not the whole internal buffer.
        return stream.ToArray();
    }

    internal ulong ComputeMipStreamingInfo() => MipmapCount;
}
