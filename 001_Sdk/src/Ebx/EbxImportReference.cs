/*
 * Reads and compares references to instances in other partitions. Each table entry is 32 bytes: a
 * partition Guid followed by an instance Guid. A table read returns the entries together with the
 * set of distinct partitions they point into. A cheaper read keeps only those partitions. Equality
 * and hashing use both Guids; ordering compares partitions first, then instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Sdk.IO;

namespace Sdk.Ebx;

public struct EbxImportReference : IEquatable<EbxImportReference>, IComparable<EbxImportReference>
{
    public Guid PartitionGuid;
    public Guid InstanceGuid;

    public static EbxImportReference Read(FileReader reader)
    {
        EbxImportReference entry = new();
        entry.PartitionGuid = reader.ReadGuid();
        entry.InstanceGuid = reader.ReadGuid();
        return entry;
    }

    /// <summary>
    /// Duplicate partition Guids collapse in the set. Five imports from two partitions give a
    /// 5-entry array but only 2 dependencies.
    /// </summary>
    public static EbxImportReference[] ReadTable(FileReader reader, int count, out HashSet<Guid> dependencies)
    {
        var importTable = new EbxImportReference[count];
        dependencies = new HashSet<Guid>(count);

        for (int i = 0; i < count; i++)
        {
            importTable[i] = Read(reader);
            dependencies.Add(importTable[i].PartitionGuid);
        }

        return importTable;
    }

    /// <summary>
    /// Reads the same 32-byte layout as ReadTable but builds no array. The reader is left just past
    /// the last entry, as ReadTable would leave it.
    /// </summary>
    public static HashSet<Guid> ReadDependencies(FileReader reader, int count)
    {
        var dependencies = new HashSet<Guid>(count);

        for (int i = 0; i < count; i++)
        {
            dependencies.Add(reader.ReadGuid());
            reader.Position += 16; // skip instance guid
        }

        return dependencies;
    }

    public override readonly string ToString() => $"{PartitionGuid}/{InstanceGuid}";

    public static bool operator ==(EbxImportReference a, EbxImportReference b) => a.Equals(b);
    public static bool operator !=(EbxImportReference a, EbxImportReference b) => !a.Equals(b);

    public override readonly bool Equals(object? obj)
    {
        if (obj is EbxImportReference otherRef)
            if (PartitionGuid == otherRef.PartitionGuid)
                return InstanceGuid == otherRef.InstanceGuid;

        return false;
    }

    public override readonly int GetHashCode()
    {
        return HashCode.Combine(PartitionGuid, InstanceGuid);
    }

    public readonly bool Equals(EbxImportReference other)
    {
        return PartitionGuid.Equals(other.PartitionGuid) && InstanceGuid.Equals(other.InstanceGuid);
    }

    public readonly int CompareTo(EbxImportReference other)
    {
        int cmp = CompareGuidBigEndian(PartitionGuid, other.PartitionGuid);
        return cmp != 0 ? cmp : CompareGuidBigEndian(InstanceGuid, other.InstanceGuid);
    }

    /// <summary>
    /// The first differing byte, in the layout Guid.TryWriteBytes emits, decides the order. Two
    /// equal Guids compare as 0.
    /// </summary>
    private static int CompareGuidBigEndian(Guid a, Guid b)
    {
        Span<byte> aBytes = stackalloc byte[16];
        Span<byte> bBytes = stackalloc byte[16];

        a.TryWriteBytes(aBytes);
        b.TryWriteBytes(bBytes);

        return aBytes.SequenceCompareTo(bBytes);
    }
}
