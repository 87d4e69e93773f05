using System;
using System.Collections.Generic;

namespace Sdk.Games;

/// <summary>
/// Settings for FC 25, the first edition at Frostbite 2023.1.2. FIFAGameInfo turns on the hashed
/// chunk-file manifest format from this version onward.
/// </summary>
public sealed class FC25GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; }

    public override string Name { get; }

    public override DataVersion DataVersion { get; }

    public override Version FrostbiteVersion { get; }

    public override string InstallRegistryKey { get; }

    public override string AppDataFolderName { get; }

    /// <summary>
    /// The Live Editor registry key differs from AppDataFolderName ("FC 25" against "EA SPORTS FC
    /// 25"), so the base default that reuses AppDataFolderName would miss it.
    /// </summary>
    public override string LiveEditorRegistryName { get; }

    /// <summary>
    /// When true, FindInstallation also resolves and caches the autorun folder from the same
    /// registry key.
    /// </summary>
    public override bool LiveEditorHasAutorun { get; }

    public override bool HasAntiCheat { get; }

    public override bool ShouldRewriteTocSignatures { get; }

    public override bool UsesNewModDataMethod { get; }

    public override string[] TypeInfoOffsetPatterns { get; }

    public override Version OodleVersion { get; }

    public override bool HasScuUpdates { get; }

    public override IReadOnlyDictionary<string, (uint Key, bool IsSynced)> LegacyCollectorSuperBundleOverrides { get; }

    public FC25GameInfo()
    {
        DisplayName = "EA Sports FC 25";
        Name = "FC25";
        DataVersion = DataVersion.FC25;
        FrostbiteVersion = new Version(2023, 1, 2);
        InstallRegistryKey = @"SOFTWARE\EA Sports\EA SPORTS FC 25";
        // Unlike FC 24, the app-data folder carries the full "EA SPORTS" prefix.
        AppDataFolderName = "EA SPORTS FC 25";
        LiveEditorRegistryName = "FC 25";
        LiveEditorHasAutorun = true;
        HasAntiCheat = true;
        ShouldRewriteTocSignatures = true;
        UsesNewModDataMethod = true;
        // This is the same byte sequence as the FC 24 pattern, written with spaced bytes.
        TypeInfoOffsetPatterns = new[]
        {
            "48 39 1D ?? ?? ?? ?? ?? ?? 48 8b 43 10",
        };
        OodleVersion = new Version(2, 9, 8);
        // Only FIFAGameInfo declares HasScuUpdates, and it defaults to false, so this must be set
        // explicitly.
        HasScuUpdates = true;
        // Case-insensitive, like the other editions. Compared with FC 24, this adds the Penta
        // collectors and marks SmallSided_Assets as not synced.
        LegacyCollectorSuperBundleOverrides = new Dictionary<string, (uint, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            ["CORE/ChunkFiles/CFC_GameModes"] = (0xEE37F0FC, true),
            ["CORE/ChunkFiles/ChunkFileCollector"] = (0x7662C0D6, true),
            ["CORE/ChunkFiles/launch/CFC_GM_Launch"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Default_Assets/MuseFileCollector-default"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/Default_FE_Assets/MuseFileCollector-default_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/Match_Assets/MuseFileCollector-match"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Match_FE_Assets/MuseFileCollector-match_fe"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Penta_Assets/MuseFileCollector-penta"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/Penta_FE_Assets/MuseFileCollector-penta_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/SkillGame_Assets/MuseFileCollector-skillgame"] = (0x7662C0D6, true),
            ["runtime/fifa/cmn/data/broadcasting/muse/SkillGame_FE_Assets/MuseFileCollector-skillgame_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/SmallSided_Assets/MuseFileCollector-smallsided"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/data/broadcasting/muse/SmallSided_FE_Assets/MuseFileCollector-smallsided_fe"] = (0x7662C0D6, false),
            ["runtime/fifa/cmn/dlc/dlc_Saga/dlc/Saga/data/SagaFileCollector-stories"] = (0x7662C0D6, false),
        };
    }
}
