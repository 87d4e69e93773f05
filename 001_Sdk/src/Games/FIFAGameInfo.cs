using System;

namespace Sdk.Games;

/// <summary>
/// Base for every football edition. It turns on the Live Editor and executable changelist keys, and
/// enables live tuning and dynamic localisation by default.
/// </summary>
public abstract class FIFAGameInfo : GameInfo
{
    public virtual bool HasScuUpdates { get; }

    /// <summary>
    /// This is computed from FrostbiteVersion, so it needs no per-edition setting. For example,
    /// 2023.1.2 or later gives true, and 2022.2.1 gives false.
    /// </summary>
    public override bool UsesHashedChunkFileManifestFormat => FrostbiteVersion >= FrostbiteVersions.V2023_1_2;

    public override bool HasLiveEditor => true;

    public override bool UsesExeChangelist => true;

    public virtual bool HasLiveTuningUpdates { get; } = true;

    public virtual Environment.SpecialFolder SaveFileLocation { get; } = Environment.SpecialFolder.LocalApplicationData;

    public virtual bool HasDynamicLoc { get; } = true;
}
