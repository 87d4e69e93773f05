/*
 * Identifies an instance within a partition by Guid, by index, or by both. It can be compared
 * directly against another id, a Guid or an int through the object-based operators.
 */
using System;

namespace Sdk.Ebx;

/// <summary>
/// Lightweight readonly wrapper around instance Guid to support comparisons with both Guids and Ints and null.
/// </summary>
public readonly struct EbxInstanceId : IEquatable<EbxInstanceId>
{
    public Guid InstanceGuid { get; }
    public int Index { get; }
    public bool IsExported { get; }

    public EbxInstanceId(Guid instanceGuid, int index)
    {
        InstanceGuid = instanceGuid;
        Index = index;
        // Exported status is inferred from the Guid. For example, (Guid.Empty, 3) is not exported,
        // while any non-empty Guid is.
        IsExported = instanceGuid != Guid.Empty;
    }

    public EbxInstanceId(Guid instanceGuid, int index, bool isExported)
    {
        InstanceGuid = instanceGuid;
        Index = index;
        IsExported = isExported;
    }

    public EbxInstanceId(int index)
    {
        InstanceGuid = Guid.Empty;
        Index = index;
        IsExported = false;
    }

    /// <summary>
    /// The right side is typed object, so an int or Guid operand is boxed and dispatched through
    /// Equals(object).
    /// </summary>
    public static bool operator ==(EbxInstanceId a, object? b) => a.Equals(b);
    public static bool operator !=(EbxInstanceId a, object? b) => !a.Equals(b);

    public override bool Equals(object? obj)
    {
        switch (obj)
        {
            case null:
                return false;
            case EbxInstanceId otherInstanceIndex:
                return Equals(otherInstanceIndex);
            case Guid guid:
                // Only exported ids match a Guid. An unexported id therefore never equals
                // Guid.Empty, even though its InstanceGuid is empty.
                return IsExported && guid == InstanceGuid;
            case int index:
                return Index == index;
        }

        return false;
    }

    public bool Equals(EbxInstanceId other)
    {
        return InstanceGuid.Equals(other.InstanceGuid) && Index == other.Index && IsExported == other.IsExported;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(InstanceGuid, Index, IsExported);
    }

    public override string ToString()
    {
        // Unexported ids print their index as 12 hex digits in the last group. Index 26 prints as
        // 00000000-0000-0000-0000-00000000001a.
        return IsExported ? $"{InstanceGuid}" : $"00000000-0000-0000-0000-{Index:x12}";
    }
}
