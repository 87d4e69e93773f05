using System;
using System.Collections.Generic;
using Serilog;

namespace Sdk.Games;

/// <summary>
/// Base description of a supported game. Any property left unset on a subclass falls back to these
/// defaults, which are null, false or zero.
/// </summary>
public abstract class GameInfo
{
    public virtual string DisplayName { get; }

    public virtual string Name { get; }

    public virtual DataVersion DataVersion { get; }

    public virtual bool UsesExeChangelist => false;

    /// <summary>
    /// For example, Name "FC25" gives "FC25SDK" and the cache name "fc25.cache".
    /// </summary>
    public virtual string SdkFilename => Name.ToUpperInvariant() + "SDK";

    public virtual string CacheName => Name.ToLowerInvariant() + ".cache";

    public virtual IEnumerable<string> LauncherNames { get; } = Array.Empty<string>();

    public virtual Version FrostbiteVersion { get; } = new Version(2021, 0);

    public virtual string InstallRegistryKey { get; }

    public virtual string InstallRegistryValueName { get; } = "Install Dir";

    public virtual string AppDataFolderName { get; }

    /// <summary>
    /// This defaults to the app-data folder name. Editions whose Live Editor registry key differs
    /// must override it.
    /// </summary>
    public virtual string LiveEditorRegistryName => AppDataFolderName;

    public virtual bool SupportsLocaleIni { get; }

    public virtual bool SupportsFIFASetupIniEdits { get; }

    public virtual bool HasAntiCheat { get; }

    public virtual bool ShouldRewriteTocSignatures { get; }

    public virtual bool HasAntiCheatBypass { get; }

    public virtual bool HasLiveEditor { get; }

    public virtual bool LiveEditorHasAutorun { get; }

    public virtual string[] TypeInfoOffsetPatterns { get; } = new[]
    {
        "488B05???????? 48894108 ?? 488D05???????? 483905???????????? 488B05???????? 488905????????",
    };

    /// <summary>
    /// 0x40000 is 262,144 bytes, or 256 KiB.
    /// </summary>
    public virtual int MaxBufferSize { get; } = 0x40000;

    public virtual Compression.CodecMethod EbxCodecMethod { get; } = Compression.CodecMethod.Leviathan;

    public virtual Compression.CodecMethod ResCodecMethod { get; } = Compression.CodecMethod.Leviathan;

    public virtual Compression.CodecMethod ChunkCodecMethod { get; } = Compression.CodecMethod.Leviathan;

    public virtual Compression.CodecMethod LegacyCodecMethod { get; } = Compression.CodecMethod.Leviathan;

    public virtual bool UsesNewModDataMethod { get; }

    /// <summary>
    /// Nothing here assigns this, so it stays 0.
    /// </summary>
    public virtual long TypeInfoOffset { get; }

    public virtual Version OodleVersion { get; }

    public virtual bool UsesHashedChunkFileManifestFormat { get; }

    public virtual IReadOnlyDictionary<string, (uint Key, bool IsSynced)> LegacyCollectorSuperBundleOverrides { get; }

    /// <summary>
    /// Executable-changelist games key the SDK on ExeChangelist, cast to uint, and all others on
    /// Head. Rebuilding the SDK is therefore driven by whichever value changes.
    /// </summary>
    public uint GetSdkVersionKey(FileSystem fileSystem)
    {
        return UsesExeChangelist ? (uint)fileSystem.ExeChangelist : fileSystem.Head;
    }

    /// <summary>
    /// The list is lazy and yields in release order. Each enumeration creates new instances.
    /// </summary>
    public static IEnumerable<GameInfo> FindGameInfos()
    {
        yield return new FIFA21GameInfo();
        yield return new FIFA22GameInfo();
        yield return new FIFA23GameInfo();
        yield return new FC24GameInfo();
        yield return new FC25GameInfo();
        yield return new FC26GameInfo();
        yield return new FC27GameInfo();
    }

    /// <summary>
    /// The base allows every asset. The three Can* hooks only reject a null entry, which throws.
    /// </summary>
    public virtual bool CanOpenAsset(Assets.AssetEntry assetEntry)
    {
        ArgumentNullException.ThrowIfNull(assetEntry);

        return true;
    }

    public virtual bool CanExportAsset(Assets.AssetEntry assetEntry)
    {
        ArgumentNullException.ThrowIfNull(assetEntry);

        return true;
    }

    public virtual bool CanImportAsset(Assets.AssetEntry assetEntry)
    {
        ArgumentNullException.ThrowIfNull(assetEntry);

        return true;
    }
}
