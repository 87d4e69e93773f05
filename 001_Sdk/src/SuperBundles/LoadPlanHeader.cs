using Sdk.IO;

namespace Sdk.SuperBundles;

/// <summary>
/// The 32-byte header in front of a load plan (a TOC bundle entry or a .sb bundle): eight
/// big-endian uints. Offsets count from the header's own start; DecodeOffset locates the flag
/// bytes (DecodeCount of them) and DataOffset the location records.
/// </summary>
public readonly struct LoadPlanHeader
{
    public const int Size = 32;

    public LoadPlanHeader(uint headerSize, uint manifestSize, uint decodeOffset, uint decodeCount, uint dataOffset, uint reserved0, uint reserved1, uint reserved2)
    {
        HeaderSize = headerSize;
        ManifestSize = manifestSize;
        DecodeOffset = decodeOffset;
        DecodeCount = decodeCount;
        DataOffset = dataOffset;
        Reserved0 = reserved0;
        Reserved1 = reserved1;
        Reserved2 = reserved2;
    }

    public uint HeaderSize { get; }
    public uint ManifestSize { get; }
    public uint DecodeOffset { get; }
    public uint DecodeCount { get; }
    public uint DataOffset { get; }
    public uint Reserved0 { get; }
    public uint Reserved1 { get; }
    public uint Reserved2 { get; }

    public static LoadPlanHeader Read(FileReader reader) => new(
        reader.ReadUInt32BigEndian(), reader.ReadUInt32BigEndian(), reader.ReadUInt32BigEndian(), reader.ReadUInt32BigEndian(),
        reader.ReadUInt32BigEndian(), reader.ReadUInt32BigEndian(), reader.ReadUInt32BigEndian(), reader.ReadUInt32BigEndian());

    public void Write(FileWriter writer)
    {
        writer.WriteUInt32BigEndian(HeaderSize);
        writer.WriteUInt32BigEndian(ManifestSize);
        writer.WriteUInt32BigEndian(DecodeOffset);
        writer.WriteUInt32BigEndian(DecodeCount);
        writer.WriteUInt32BigEndian(DataOffset);
        writer.WriteUInt32BigEndian(Reserved0);
        writer.WriteUInt32BigEndian(Reserved1);
        writer.WriteUInt32BigEndian(Reserved2);
    }
}
