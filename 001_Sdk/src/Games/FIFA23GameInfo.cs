using System;
using System.Collections.Generic;

namespace Sdk.Games;

/// <summary>
/// Settings for FIFA 23, the first edition here with anti-cheat, TOC signature rewriting and the
/// new mod data method.
/// </summary>
public sealed class FIFA23GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; }

    public override string Name { get; }

    public override DataVersion DataVersion { get; }

    public override Version FrostbiteVersion { get; }

    public override string InstallRegistryKey { get; }

    public override string AppDataFolderName { get; }

    public override Environment.SpecialFolder SaveFileLocation { get; }

    /// <summary>
    /// FIFA 23 is the last edition here that allows FIFA setup INI edits.
    /// </summary>
    public override bool SupportsFIFASetupIniEdits { get; }

    public override bool HasAntiCheat { get; }

    public override bool ShouldRewriteTocSignatures { get; }

    public override bool UsesNewModDataMethod { get; }

    public override string[] TypeInfoOffsetPatterns { get; }

    public override Version OodleVersion { get; }

    public override IReadOnlyDictionary<string, (uint Key, bool IsSynced)> LegacyCollectorSuperBundleOverrides { get; }

    public FIFA23GameInfo()
    {
        DisplayName = "FIFA 23";
        Name = "FIFA23";
        DataVersion = DataVersion.FIFA23;
        // Frostbite 2021.2.0 is still below V2023_1_2, so the hashed chunk-file manifest format
        // stays off.
        FrostbiteVersion = new Version(2021, 2, 0);
        InstallRegistryKey = @"SOFTWARE\EA Sports\FIFA 23";
        AppDataFolderName = "FIFA 23";
        SaveFileLocation = Environment.SpecialFolder.MyDocuments;
        SupportsFIFASetupIniEdits = true;
        HasAntiCheat = true;
        ShouldRewriteTocSignatures = true;
        UsesNewModDataMethod = true;
        // This pattern is identical to FC 24's, written in compact form.
        TypeInfoOffsetPatterns = new[]
        {
            "48391D???????? ???? 488b4310",
        };
        OodleVersion = new Version(2, 9, 2);
        // The Muse collectors first appear here. Unlike FC 24/25, Default_Assets and
        // SmallSided_Assets are marked synced, and there is no Saga entry.
        LegacyCollectorSuperBundleOverrides = new Dictionary<string, (uint, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Core/ChunkFiles/CFC_GameModes"] = (0xEE37F0FC, true),
            ["Core/ChunkFiles/ChunkFileCollector"] = (0x7662C0D6, true),
            ["CORE/ChunkFiles/launch/CFC_GM_Launch"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Default_Assets/MuseFileCollector-default"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Default_FE_Assets/MuseFileCollector-default_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/Match_Assets/MuseFileCollector-match"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Match_FE_Assets/MuseFileCollector-match_fe"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SkillGame_Assets/MuseFileCollector-skillgame"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SkillGame_FE_Assets/MuseFileCollector-skillgame_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/SmallSided_Assets/MuseFileCollector-smallsided"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SmallSided_FE_Assets/MuseFileCollector-smallsided_fe"] = (0x7662C0D6, false),
        };
    }
}
