/*
 * The legacy "FIFATOOL" container. Its header is read (the same fields TryReadGameName skips) so
 * a mod for another game is refused as such; its asset tables are not read, as in OpenFM.Core's
 * reader, and such a file is refused with NotSupportedException.
 */
using Sdk.Games;
using Sdk.IO;

namespace Modding;

internal static class OldModReader
{
    internal static Mod Read(FileReader reader, string filePath, GameInfo gameInfo, string? expectedGameName, bool includeScreenshots, ModIconCache? iconCache)
    {
        reader.ReadUInt64LittleEndian(); // "FIFATOOL"
        if (reader.ReadUInt32LittleEndian() >= 10)
        {
            reader.ReadBoolean();
            reader.ReadInt64LittleEndian();
            reader.ReadUInt64LittleEndian();
        }
        reader.ReadInt64LittleEndian();
        reader.ReadInt32LittleEndian();
        var gameName = reader.ReadLengthPrefixedString();
        if (expectedGameName != null && !gameName.Equals(expectedGameName, StringComparison.InvariantCultureIgnoreCase))
            throw new InvalidDataException($"Mod game mismatch. Expected {expectedGameName} but got {gameName}.");
        throw new NotSupportedException($"Legacy FIFATOOL mod container \"{Path.GetFileName(filePath)}\" is not supported.");
    }
}
