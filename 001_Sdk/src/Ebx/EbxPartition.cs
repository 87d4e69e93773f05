/*
 * One EBX partition as read: its GUID, instances (the primary one first), reference counts, the
 * partitions it depends on and the original bytes the readers kept for a faithful rewrite.
 */
namespace Sdk.Ebx;

/// <summary>An object stored in an EBX partition.</summary>
public interface IEbxInstance
{
    EbxInstanceId InstanceId { get; set; }
}

/// <summary>A delegate-typed EBX field.</summary>
public interface IDelegate
{
    Sdk.Reflection.ITypeInfo FunctionType { get; set; }
}

public class EbxPartition
{
    internal Guid _partitionGuid;
    internal List<IEbxInstance> _instances = [];
    internal List<int> _refCounts = [];
    internal HashSet<Guid> _dependencies = [];
    internal Dictionary<string, Guid> _boxedValueTypeGuids = new();
    internal uint _riffFourCc = 0x00584245;
    internal Dictionary<uint, string> _originalStringsByOffset = new();
    internal Dictionary<uint, byte[]> _originalFieldBytesByOffset = new();

    public EbxPartition()
    {
    }

    public EbxPartition(Guid partitionGuid, IEnumerable<IEbxInstance> instances, IEnumerable<Guid> dependencies = null)
    {
        _partitionGuid = partitionGuid;
        _instances = instances.ToList();
        _refCounts = _instances.Select(_ => 0).ToList();
        _dependencies = dependencies != null ? new HashSet<Guid>(dependencies) : [];
    }

    public Guid PartitionGuid => _partitionGuid;

    public IReadOnlyList<IEbxInstance> Instances => _instances;

    public IReadOnlyList<int> RefCounts => _refCounts;

    public IReadOnlyCollection<Guid> Dependencies => _dependencies;

    public IReadOnlyDictionary<string, Guid> BoxedValueTypeGuids => _boxedValueTypeGuids;

    public uint RiffFourCc => _riffFourCc;

    public IReadOnlyDictionary<uint, string> OriginalStringsByOffset => _originalStringsByOffset;

    public IReadOnlyDictionary<uint, byte[]> OriginalFieldBytesByOffset => _originalFieldBytesByOffset;

    /// <summary>The first instance; null for an empty partition.</summary>
    public object PrimaryInstance => _instances.Count > 0 ? _instances[0] : null;

    public Guid PrimaryInstanceGuid => _instances.Count > 0 ? _instances[0].InstanceId.InstanceGuid : Guid.Empty;
}
