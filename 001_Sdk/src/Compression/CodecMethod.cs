namespace Sdk.Compression;

/// <summary>
/// The codec byte stored in each compressed block header. Oodle_Null is the same stored-raw
/// block as None.
/// </summary>
public enum CodecMethod : byte
{
    None = 0x00,
    Oodle_Null = None,
    ZSTD = 0x0F,
    Kraken = 0x11,
    Selkie = 0x15,
    Leviathan = 0x19,
    Hydra = 0x1D,
}
