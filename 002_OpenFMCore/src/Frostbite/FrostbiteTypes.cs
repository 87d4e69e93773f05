/*
 * Type codes of the tagged DbObject format (the low five bits of a tag byte), the whole-table
 * flags of a SuperBundle TOC and the codec ids of compressed block headers.
 */
namespace OpenFM.Core.Frostbite;

public enum DbObjectType : byte
{
    Eoo = 0x00,
    Array = 0x01,
    Object = 0x02,
    Null = 0x04,
    Bool = 0x06,
    String = 0x07,
    Integer = 0x08,
    Long = 0x09,
    Float = 0x0B,
    Double = 0x0C,
    Guid = 0x0F,
    Sha1 = 0x10,
    Blob = 0x13,
}

[Flags]
public enum TocFlags : uint
{
    HasBaseBundles = 1 << 0,
    HasBaseChunks = 1 << 1,
    CompressedStrings = 1 << 2,
}

/// <summary>Codec id in the top byte of a block header's second word.</summary>
public enum CodecMethod : byte
{
    None = 0x00,
    Zlib = 0x02,
    Gzip = 0x03,
    ZSTD = 0x0F,
    Kraken = 0x15,
    Selkie = 0x16,
    Hydra = 0x17,
    Leviathan = 0x19,
}
