/*
 * Maps the shared CompressionLevel scale onto each codec's own settings for
 * Compression.CreateContext: an Oodle compression level, or a Zstandard level between 1 and 22 for
 * the named levels. Values not listed fall back to a middle setting, Normal or 10.
 */
namespace Sdk.Compression;

public static class CompressionLevelExtensions
{
    public static Oodle.OodleLZ_CompressionLevel ToOodleLevel(this CompressionLevel level) =>
        level switch
        {
            CompressionLevel.None => Oodle.OodleLZ_CompressionLevel.None,
            CompressionLevel.Fastest => Oodle.OodleLZ_CompressionLevel.HyperFast4,
            CompressionLevel.VeryFast => Oodle.OodleLZ_CompressionLevel.VeryFast,
            CompressionLevel.Fast => Oodle.OodleLZ_CompressionLevel.Fast,
            CompressionLevel.Good => Oodle.OodleLZ_CompressionLevel.Normal,
            CompressionLevel.VeryGood => Oodle.OodleLZ_CompressionLevel.Optimal1,
            CompressionLevel.Excellent => Oodle.OodleLZ_CompressionLevel.Optimal3,
            CompressionLevel.Best => Oodle.OodleLZ_CompressionLevel.Optimal5,
            _ => Oodle.OodleLZ_CompressionLevel.Normal
        };

    /// <summary>
    /// Higher Zstandard levels trade speed for ratio. None maps to 0, but CreateContext never asks
    /// for it because level None turns compression off first.
    /// </summary>
    public static int ToZstdLevel(this CompressionLevel level) =>
        level switch
        {
            CompressionLevel.None => 0,
            CompressionLevel.Fastest => 1,
            CompressionLevel.VeryFast => 4,
            CompressionLevel.Fast => 7,
            CompressionLevel.Good => 10,
            CompressionLevel.VeryGood => 12,
            CompressionLevel.Excellent => 16,
            CompressionLevel.Best => 22,
            _ => 10
        };
}
