namespace Sdk.Compression;

/// <summary>How hard a codec works; each codec maps it to its own levels (CompressionLevelExtensions).</summary>
public enum CompressionLevel
{
    Invalid = -1,
    None = 0,
    Fastest = 1,
    Level1 = Fastest,
    VeryFast = 2,
    Fast = 3,
    Good = 4,
    VeryGood = 5,
    Excellent = 6,
    Best = 7,
}
