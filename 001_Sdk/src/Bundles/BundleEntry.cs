namespace Sdk.Bundles;

public enum BundleType : byte
{
    None = 0,
    SharedBundle = 1,
    SubLevel = 2,
    BlueprintBundle = 3,
}

/// <summary>A bundle the asset manager knows: its name and hash, super bundle and kind.</summary>
public sealed class BundleEntry
{
    public string Name { get; set; }

    /// <summary>XxHash3 of the lowercased name's UTF-16 bytes.</summary>
    public ulong NameHash { get; set; }

    public byte SuperBundleIndex { get; set; }

    public BundleType Type { get; set; }

    public bool IsAdded { get; set; }

    /// <summary>Assets the project assigned to an added bundle.</summary>
    public int AssetCount { get; set; }
}
