using System;
using System.Collections.Generic;

namespace Sdk.Games;

/// <summary>
/// Settings for FC 24, the first edition here on Frostbite 2022.2.1. The TOC-signature and
/// new-mod-data flags are set in the constructor, so they hold for every instance.
/// </summary>
public sealed class FC24GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; }

    public override string Name { get; }

    public override DataVersion DataVersion { get; }

    public override Version FrostbiteVersion { get; }

    public override string InstallRegistryKey { get; }

    public override string AppDataFolderName { get; }

    /// <summary>
    /// FC 24 overrides the base default (LocalApplicationData) and keeps saves under MyDocuments,
    /// as FIFA 21 to 23 do.
    /// </summary>
    public override Environment.SpecialFolder SaveFileLocation { get; }

    public override bool HasAntiCheat { get; }

    public override bool ShouldRewriteTocSignatures { get; }

    public override bool UsesNewModDataMethod { get; }

    public override string[] TypeInfoOffsetPatterns { get; }

    public override Version OodleVersion { get; }

    public override IReadOnlyDictionary<string, (uint Key, bool IsSynced)> LegacyCollectorSuperBundleOverrides { get; }

    public FC24GameInfo()
    {
        DisplayName = "EA Sports FC 24";
        Name = "FC24";
        DataVersion = DataVersion.FC24;
        FrostbiteVersion = new Version(2022, 2, 1);
        // Relative to the registry hive the installer lookup opens; the value read under it is
        // GameInfo.InstallRegistryValueName ("Install Dir").
        InstallRegistryKey = @"SOFTWARE\EA Sports\EA SPORTS FC 24";
        AppDataFolderName = "FC 24";
        SaveFileLocation = Environment.SpecialFolder.MyDocuments;
        HasAntiCheat = true;
        ShouldRewriteTocSignatures = true;
        UsesNewModDataMethod = true;
        // The pattern omits spaces inside byte groups ("48391D????????"), unlike the spaced form
        // FC 25 and later use, so whatever scanner reads it must accept both layouts.
        TypeInfoOffsetPatterns = new[]
        {
            "48391D???????? ???? 488b4310",
        };
        OodleVersion = new Version(2, 9, 2);
        // Lookups ignore case, so "Core/..." and "CORE/..." keys match the same bundle names. Two
        // keys that differ only in case would throw on construction.
        LegacyCollectorSuperBundleOverrides = new Dictionary<string, (uint, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            // The first value is a key and the second marks whether the bundle is synced.
            // CFC_GameModes alone uses 0xEE37F0FC, and every other entry shares 0x7662C0D6.
            ["Core/ChunkFiles/CFC_GameModes"] = (0xEE37F0FC, true),
            ["Core/ChunkFiles/ChunkFileCollector"] = (0x7662C0D6, true),
            ["CORE/ChunkFiles/launch/CFC_GM_Launch"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Default_Assets/MuseFileCollector-default"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/Default_FE_Assets/MuseFileCollector-default_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/Match_Assets/MuseFileCollector-match"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Match_FE_Assets/MuseFileCollector-match_fe"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SkillGame_Assets/MuseFileCollector-skillgame"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SkillGame_FE_Assets/MuseFileCollector-skillgame_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/SmallSided_Assets/MuseFileCollector-smallsided"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SmallSided_FE_Assets/MuseFileCollector-smallsided_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/dlc/dlc_Saga/dlc/Saga/data/SagaFileCollector-stories"] = (0x7662C0D6, false),
        };
    }
}
