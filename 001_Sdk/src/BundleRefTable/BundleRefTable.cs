namespace Sdk.BundleRefTable;

public enum BundleHeapType
{
    Default = 0,
}

/// <summary>A BundleRefTable resource: its bundle paths and the asset lookups that point into them.</summary>
public sealed class BundleRefTable
{
    public string BrtName { get; set; }
    public Guid BrtInstanceGuid { get; set; }
    public BundleHeapType BundleHeapType { get; set; }
    public uint InitialHeapSize { get; set; }
    public uint AllowGrowRaw { get; set; }
    public int MaxParentBundleIndex { get; set; }

    /// <summary>True when a path repeats across lookups, that is the lookups key path and name.</summary>
    public bool AssetLookupUsesPathAndName { get; set; }

    public Dictionary<string, BundleRef> BundleRefs { get; set; } = new();
    public Dictionary<ulong, AssetLookup> AssetLookups { get; set; } = new();
}

public sealed class BundleRef
{
    public string Path { get; set; }
    public int ParentBundleIndex { get; set; }
    public int Index { get; set; }
}

public sealed class AssetLookup
{
    public ulong Hash { get; set; }
    public int BundleRefIndex { get; set; }
    public string AssetPath { get; set; }
}
