using System;
using System.Collections.Generic;

namespace Sdk.Games;

/// <summary>
/// Settings for FIFA 21, the oldest edition listed, on Frostbite 2019.0. It is the only edition
/// with locale.ini support.
/// </summary>
public sealed class FIFA21GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; }

    public override string Name { get; }

    /// <summary>
    /// These are the launcher process names for this edition. Editions from FIFA 23 on leave the
    /// base default, which is an empty array.
    /// </summary>
    public override IEnumerable<string> LauncherNames { get; }

    public override DataVersion DataVersion { get; }

    public override Version FrostbiteVersion { get; }

    public override string InstallRegistryKey { get; }

    public override string AppDataFolderName { get; }

    public override bool SupportsLocaleIni { get; }

    public override bool SupportsFIFASetupIniEdits { get; }

    /// <summary>
    /// Declared but never assigned, so this returns false and overrides FIFAGameInfo's default of
    /// true.
    /// </summary>
    public override bool HasLiveTuningUpdates { get; }

    public override Environment.SpecialFolder SaveFileLocation { get; }

    public override Compression.CodecMethod EbxCodecMethod { get; }

    public override Version OodleVersion { get; }

    public override IReadOnlyDictionary<string, (uint Key, bool IsSynced)> LegacyCollectorSuperBundleOverrides { get; }

    public FIFA21GameInfo()
    {
        DisplayName = "FIFA 21";
        Name = "FIFA21";
        LauncherNames = ["fifaconfig", "fifaconfig_orig"];
        DataVersion = DataVersion.FIFA21;
        // Version(2019, 0) leaves Build and Revision at -1. It is still below V2023_1_2, so the
        // hashed manifest format stays off.
        FrostbiteVersion = new Version(2019, 0);
        InstallRegistryKey = @"SOFTWARE\EA Sports\FIFA 21";
        AppDataFolderName = "FIFA 21";
        SupportsLocaleIni = true;
        SupportsFIFASetupIniEdits = true;
        SaveFileLocation = Environment.SpecialFolder.MyDocuments;
        // Only EBX switches to ZSTD; res, chunk and legacy data keep the Leviathan default from
        // GameInfo.
        EbxCodecMethod = Compression.CodecMethod.ZSTD;
        OodleVersion = new Version(2, 8, 4);
        // Case-insensitive, with only the three core chunk-file collectors.
        LegacyCollectorSuperBundleOverrides = new Dictionary<string, (uint, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Core/ChunkFiles/CFC_GameModes"] = (0xEE37F0FC, true),
            ["Core/ChunkFiles/ChunkFileCollector"] = (0x7662C0D6, true),
            ["CORE/ChunkFiles/launch/CFC_GM_Launch"] = (0x7662C0D6, true),
        };
    }
}
