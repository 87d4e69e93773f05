/*
 * Immutable value that carries one partition's GUID, root type and type GUID, root instance name
 * and referenced partition GUIDs; all are set once through the constructor, and readonly fields
 * stop later reassignment.
 */
using System;
using System.Collections.Generic;

namespace Sdk.Ebx.Serialization;

/// <summary>
/// Per-partition metadata captured by the EBX serializer during regular
/// serialization (partition GUID, root instance name, root type, root type
/// GUID, dependencies).
/// </summary>
public readonly struct EbxPartitionIndexData
{
    /// <summary>Partition's own GUID.</summary>
    public readonly Guid PartitionGuid;

    /// <summary>The root instance's type GUID.</summary>
    public readonly Guid RootTypeGuid;

    /// <summary>The root instance's DataType name (e.g. "LevelData").</summary>
    public readonly string RootType;

    /// <summary>
    /// Set of partition GUIDs that this partition references.
    /// </summary>
    public readonly HashSet<Guid> Dependencies;

    /// <summary>
    /// Root instance name as serialized.
    /// </summary>
    public readonly string RootInstanceName;

    public EbxPartitionIndexData(
        Guid partitionGuid,
        Guid rootTypeGuid,
        string rootType,
        HashSet<Guid> dependencies,
        string rootInstanceName)
    {
        PartitionGuid = partitionGuid;
        RootTypeGuid = rootTypeGuid;
        RootType = rootType;
        // Keeps the caller's set by reference, so later changes to that set show through here;
        // readonly only stops the field being reassigned.
        Dependencies = dependencies;
        RootInstanceName = rootInstanceName;
    }
}
