/*
 * Holds the JSON manifest from a package header, whose Mods list fixes both the order of the mod
 * frames and each mod's priority.
 */
namespace OpenFM.Core.Format;

/// <summary>Decrypted OFM header manifest plus the ordered mods that follow.</summary>
public sealed class OfmManifest
{
    public uint GameVersion { get; set; }
    /// <summary>
    /// PackVersion and GameName keep these defaults when the JSON omits them, and the other strings
    /// and Mods default to empty values, not null.
    /// </summary>
    public int PackVersion { get; set; } = 2;
    public string GameName { get; set; } = "FC26";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string GameTU { get; set; } = "";
    public List<OfmModRef> Mods { get; set; } = [];
}
