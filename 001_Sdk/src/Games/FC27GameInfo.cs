using System;

namespace Sdk.Games;

/// <summary>
/// Settings for FC 27. HasLiveEditor is forced to false here, overriding FIFAGameInfo's true.
/// </summary>
public sealed class FC27GameInfo : FIFAGameInfo
{
    public override string DisplayName { get; } = "EA Sports FC 27";

    public override string Name { get; } = "FC27";

    public override DataVersion DataVersion { get; } = DataVersion.FC27;

    /// <summary>
    /// This uses the shared constant rather than a new Version, so comparisons against
    /// FrostbiteVersions stay aligned.
    /// </summary>
    public override Version FrostbiteVersion { get; } = FrostbiteVersions.V2025_1_2;

    public override string InstallRegistryKey { get; } = @"SOFTWARE\EA Sports\EA SPORTS FC 27";

    public override string AppDataFolderName { get; } = "EA SPORTS FC 27";

    public override string LiveEditorRegistryName { get; } = "FC 27";

    public override bool LiveEditorHasAutorun => false;

    public override bool HasLiveEditor => false;

    public override bool HasAntiCheat { get; } = true;

    public override bool HasAntiCheatBypass => true;

    /// <summary>
    /// Expression-bodied overrides return a constant on every read, with no backing field.
    /// </summary>
    public override bool ShouldRewriteTocSignatures => false;

    public override bool UsesNewModDataMethod => false;

    /// <summary>
    /// The patterns are presumably tried in turn, so both this edition's pattern and the older FC
    /// 24/25 and base patterns stay listed.
    /// </summary>
    public override string[] TypeInfoOffsetPatterns { get; } = new[]
    {
        // Frostbite 2024+
        "48 39 0D ?? ?? ?? ?? ?? ?? 48 8B 41 10 48 89 05 ?? ?? ?? ?? 48",
        "48 39 1D ?? ?? ?? ?? ?? ?? 48 8B 43 10",
        "48 8B 05 ?? ?? ?? ?? 48 89 41 08 ?? 48 8D 05 ?? ?? ?? ?? 48 39 05 ?? ?? ?? ?? ?? ?? 48 8B 05 ?? ?? ?? ?? 48 89 05 ?? ?? ?? ??",
    };

    public override Version OodleVersion { get; } = new Version(2, 9, 16);

    public override bool HasScuUpdates { get; } = true;
}
