using System;
using System.Collections.Generic;

namespace Sdk.Games;

/// <summary>
/// Settings for FIFA 22 on Frostbite 2020.0. This matches FIFA 21 except that it drops locale.ini
/// support.
/// </summary>
public sealed class FIFA22GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; }

    public override string Name { get; }

    /// <summary>
    /// These are the same launcher names as FIFA 21.
    /// </summary>
    public override IEnumerable<string> LauncherNames { get; }

    public override DataVersion DataVersion { get; }

    public override Version FrostbiteVersion { get; }

    public override string InstallRegistryKey { get; }

    public override string AppDataFolderName { get; }

    /// <summary>
    /// Live tuning updates are not overridden here, so they keep FIFAGameInfo's default of true,
    /// unlike FIFA 21.
    /// </summary>
    public override bool SupportsFIFASetupIniEdits { get; }

    public override Environment.SpecialFolder SaveFileLocation { get; }

    public override Compression.CodecMethod EbxCodecMethod { get; }

    public override Version OodleVersion { get; }

    public override IReadOnlyDictionary<string, (uint Key, bool IsSynced)> LegacyCollectorSuperBundleOverrides { get; }

    public FIFA22GameInfo()
    {
        DisplayName = "FIFA 22";
        Name = "FIFA22";
        LauncherNames = ["fifaconfig", "fifaconfig_orig"];
        DataVersion = DataVersion.FIFA22;
        FrostbiteVersion = new Version(2020, 0);
        InstallRegistryKey = @"SOFTWARE\EA Sports\FIFA 22";
        AppDataFolderName = "FIFA 22";
        SupportsFIFASetupIniEdits = true;
        SaveFileLocation = Environment.SpecialFolder.MyDocuments;
        // Only EBX uses ZSTD; the other codec methods stay Leviathan.
        EbxCodecMethod = Compression.CodecMethod.ZSTD;
        OodleVersion = new Version(2, 8, 7);
        // These are the same three core overrides as FIFA 21.
        LegacyCollectorSuperBundleOverrides = new Dictionary<string, (uint, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Core/ChunkFiles/CFC_GameModes"] = (0xEE37F0FC, true),
            ["Core/ChunkFiles/ChunkFileCollector"] = (0x7662C0D6, true),
            ["CORE/ChunkFiles/launch/CFC_GM_Launch"] = (0x7662C0D6, true),
        };
    }
}
