/*
 * The index entries the asset manager keeps for EBX, resources, chunks and loose legacy files:
 * where the stored bytes are, their hash and sizes, which bundles hold them, the linked assets
 * that change with them, and the project's modification when there is one.
 */
using Sdk.Compression;
using Sdk.Ebx;

namespace Sdk.Assets;

public abstract class AssetEntry
{
    private readonly List<AssetEntry> _linkedAssets = [];
    private readonly List<int> _addedBundles = [];
    private int[] _bundles = [];

    public virtual string Name { get; set; }

    public virtual string Type { get; set; }

    public Sha1Hash Sha1 { get; set; }

    /// <summary>Stored (compressed) size.</summary>
    public uint Size { get; set; }

    /// <summary>Uncompressed size.</summary>
    public uint OriginalSize { get; set; }

    public AssetLocation AssetLocation { get; set; }

    public bool IsAdded { get; set; }

    public bool IsDirty { get; set; }

    public AssetModification Modification { get; set; }

    public bool IsDirectlyModified => Modification != null;

    /// <summary>True when a linked asset is modified while this one has no modification of its own.</summary>
    public bool IsIndirectlyModified => Modification == null && _linkedAssets.Any(a => a.IsModified);

    public bool IsModified => IsDirectlyModified || _linkedAssets.Any(a => a.IsModified);

    /// <summary>The modification was made against an asset whose stored bytes have changed since.</summary>
    public bool IsModificationOutdated => Modification != null && !IsAdded && Modification.AssetSha1AtImport != Sha1;

    public IReadOnlyList<AssetEntry> LinkedAssets => _linkedAssets;

    /// <summary>Bundle IDs from game data.</summary>
    public IReadOnlyList<int> Bundles => _bundles;

    /// <summary>Bundle IDs the project added.</summary>
    public IReadOnlyList<int> AddedBundleIds => _addedBundles;

    public bool HasAnyAddedBundle => _addedBundles.Count > 0;

    public event EventHandler<bool> Modified;

    public void SetBundles(int[] bundles) => _bundles = bundles ?? [];

    public void AddBundleAssignments(IEnumerable<int> bundles)
    {
        foreach (int bundle in bundles)
        {
            if (!_addedBundles.Contains(bundle) && !_bundles.Contains(bundle))
                _addedBundles.Add(bundle);
        }
    }

    public bool HasAddedBundle(int bundleId) => _addedBundles.Contains(bundleId);

    public void RemoveAddedBundle(int bundleId) => _addedBundles.Remove(bundleId);

    public void ClearAddedBundles() => _addedBundles.Clear();

    public void AddLinkedAsset(AssetEntry entry)
    {
        if (!_linkedAssets.Contains(entry))
            _linkedAssets.Add(entry);
    }

    public void RemoveLinkedAsset(AssetEntry entry) => _linkedAssets.Remove(entry);

    public void ClearLinkedAssets() => _linkedAssets.Clear();

    public virtual void ClearModifications() => Modification = null;

    /// <summary>Raises Modified on this entry and, unless told not to, on its linked assets.</summary>
    public void OnModified(bool transient = false, bool notifyLinkedAssets = true)
    {
        Modified?.Invoke(this, transient);
        if (notifyLinkedAssets)
        {
            foreach (AssetEntry linked in _linkedAssets)
                linked.OnModified(transient, notifyLinkedAssets: false);
        }
    }
}

/// <summary>The project's replacement bytes for an asset: compressed data, sizes and hashes.</summary>
public class AssetModification
{
    public byte[] Data { get; set; }

    public uint OriginalSize { get; set; }

    public Sha1Hash Sha1 { get; set; }

    public CompressionLevel CompressionLevel { get; set; }

    public uint GamePatchVersionAtImport { get; set; }

    public Sha1Hash AssetSha1AtImport { get; set; }

    /// <summary>Unchanged data that is only being added to further bundles.</summary>
    public bool IsBundleAssignmentOnly { get; set; }
}

public sealed class EbxAssetModification : AssetModification
{
    private readonly HashSet<Guid> _dependencies = [];

    public EbxPartition Partition { get; set; }

    public IReadOnlyCollection<Guid> Dependencies => _dependencies;

    public void ClearDependencies() => _dependencies.Clear();

    public void AddDependencies(IEnumerable<Guid> dependencies) => _dependencies.UnionWith(dependencies);

    public void SetDependencies(IEnumerable<Guid> dependencies)
    {
        _dependencies.Clear();
        _dependencies.UnionWith(dependencies);
    }
}

public sealed class ResAssetModification : AssetModification
{
    public byte[] ResMeta { get; set; }
}

public sealed class ChunkAssetModification : AssetModification
{
    public uint LogicalOffset { get; set; }

    public uint LogicalSize { get; set; }

    /// <summary>Name hash of the resource that owns the chunk (64-bit from 2024.1.2).</summary>
    public ulong H32 { get; set; }

    public uint SuperBundleHash { get; set; }

    /// <summary>The loose file this chunk carries, for chunks made by the legacy file manager.</summary>
    public LegacyFileEntry LegacyFileEntry { get; set; }
}

public sealed class LegacyFileModification : AssetModification
{
    public ChunkAssetEntry ChunkEntry { get; set; }

    /// <summary>Compressed size of the file inside its chunk.</summary>
    public uint Size { get; set; }
}

public sealed class EbxAssetEntry : AssetEntry
{
    private Guid[] _dependencies = [];

    public Guid PartitionGuid { get; set; }

    public new EbxAssetModification Modification
    {
        get => (EbxAssetModification)base.Modification;
        set => base.Modification = value;
    }

    public IReadOnlyList<Guid> Dependencies => _dependencies;

    public void SetDependencies(Guid[] dependencies) => _dependencies = dependencies ?? [];
}

public sealed class ResAssetEntry : AssetEntry
{
    public ulong ResRid { get; set; }

    public uint ResType { get; set; }

    public byte[] ResMeta { get; set; }

    public new ResAssetModification Modification
    {
        get => (ResAssetModification)base.Modification;
        set => base.Modification = value;
    }

    /// <summary>The modified meta when there is one, else the stored meta.</summary>
    public ReadOnlySpan<byte> GetResMeta() => Modification?.ResMeta ?? ResMeta;
}

public sealed class ChunkAssetEntry : AssetEntry
{
    public Guid Id { get; set; }

    public uint LogicalOffset { get; set; }

    public uint LogicalSize { get; set; }

    /// <summary>Name hash of the owning resource, when the bundle manifest's chunk meta gives one.</summary>
    public ulong H32 { get; set; }

    public override string Name
    {
        get => base.Name ?? Id.ToString();
        set => base.Name = value;
    }

    public new ChunkAssetModification Modification
    {
        get => (ChunkAssetModification)base.Modification;
        set => base.Modification = value;
    }
}

public sealed class LegacyFileEntry : AssetEntry
{
    public ulong NameHash { get; set; }

    /// <summary>False when Name is only the decimal text of NameHash.</summary>
    public bool HasResolvedName { get; set; }

    public uint CompressedStartOffset { get; set; }

    /// <summary>Offset of the file in its chunk's uncompressed data.</summary>
    public uint Offset { get; set; }

    public new uint Size
    {
        get => base.Size;
        set => base.Size = value;
    }

    public ChunkAssetEntry ChunkEntry { get; set; }

    public EbxAssetEntry ChunkFileCollectorEntry { get; set; }

    public new LegacyFileModification Modification
    {
        get => (LegacyFileModification)base.Modification;
        set => base.Modification = value;
    }
}
