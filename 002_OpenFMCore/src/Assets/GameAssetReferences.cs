/*
 * Describes the game assets a mod touches and the mod itself: collector EBX references with their
 * manifest chunk and super-bundle hash, bundle memberships, BRT targets and project metadata. The
 * records compare by value, so two references with equal fields are equal.
 */
using OpenFM.Core.Assets;
using OpenFM.Core.Format;

namespace OpenFM.Core.Assets;

/// <summary>A collector EBX together with its manifest chunk and super-bundle.</summary>
public sealed record CollectorRef(string CollectorEbxName, Guid ManifestChunkId, uint SuperBundleHash, bool InPatch);

/// <summary>A sub-bundle the mod defines, and the super-bundle it lives in.</summary>
public sealed record BundleMembership(string BundleName, bool DeclareNewBundle = false,
    string SuperBundleName = "globals");

/// <summary>A BRT resource and the bundle reference path it targets.</summary>
public sealed record BrtTarget(string BrtResName, string BundleRefPath, string? ParentBundleRefPath = null, bool BundleRefOnly = false);

/// <summary>Mod metadata with generic defaults.</summary>
public sealed class ModProjectInfo
{
    /// <summary>
    /// Every property has a default except GameVersion, which stays 0 until it is set.
    /// </summary>
    public string GameName { get; set; } = "FC26";
    public uint GameVersion { get; set; }
    public string Title { get; set; } = "OpenEditor Mod";
    public string Author { get; set; } = "OpenEditor";
    public string Version { get; set; } = "1.0";
    public string Description { get; set; } = "";
    public ModMainCategory MainCategory { get; set; } = ModMainCategory.Other;
}
