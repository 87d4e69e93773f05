using System;

namespace Sdk.Games;

/// <summary>
/// Settings for FC 26. There are no collector overrides, so LegacyCollectorSuperBundleOverrides
/// stays null, and ShouldRewriteTocSignatures stays false by default.
/// </summary>
public sealed class FC26GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; } = "EA Sports FC 26";

    public override string Name { get; } = "FC26";

    public override DataVersion DataVersion { get; } = DataVersion.FC26;

    public override Version FrostbiteVersion { get; } = new Version(2024, 1, 2);

    public override string InstallRegistryKey { get; } = @"SOFTWARE\EA Sports\EA SPORTS FC 26";

    public override string AppDataFolderName { get; } = "EA SPORTS FC 26";

    public override string LiveEditorRegistryName { get; } = "FC 26";

    public override bool LiveEditorHasAutorun { get; } = true;

    public override bool HasAntiCheat { get; } = true;

    public override bool HasAntiCheatBypass { get; } = true;

    /// <summary>
    /// Never assigned, so this is false even though the property is overridden.
    /// </summary>
    public override bool UsesNewModDataMethod { get; }

    /// <summary>
    /// Registers rather than RCX-based addressing differ from the FC 24/25 pattern, so the older
    /// pattern does not match here.
    /// </summary>
    public override string[] TypeInfoOffsetPatterns { get; } = new[]
    {
        "48 39 0D ?? ?? ?? ?? ?? ?? 48 8B 41 10 48 89 05 ?? ?? ?? ?? 48",
    };

    public override Version OodleVersion { get; } = new Version(2, 9, 12);

    public override bool HasScuUpdates { get; } = true;
}
