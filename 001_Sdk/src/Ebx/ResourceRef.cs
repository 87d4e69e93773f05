/*
 * Wraps a 64-bit resource id, with implicit conversions to and from ulong and value equality.
 */
using System;

namespace Sdk.Ebx;

public readonly struct ResourceRef : IEquatable<ResourceRef>
{
    private readonly ulong _resourceId;

    public ResourceRef(ulong value)
    {
        _resourceId = value;
    }

    public static implicit operator ulong(ResourceRef value) => value._resourceId;
    public static implicit operator ResourceRef(ulong value) => new(value);

    public override bool Equals(object? obj)
    {
        // A boxed ulong also compares equal. ResourceRef 5 equals (object)5ul, but a boxed int 5
        // does not match and returns false.
        return obj is ResourceRef other ? Equals(other) : obj is ulong id && _resourceId == id;
    }

    public bool Equals(ResourceRef b) => _resourceId == b._resourceId;

    public static bool operator ==(ResourceRef a, ResourceRef b) => a.Equals(b);
    public static bool operator !=(ResourceRef a, ResourceRef b) => !a.Equals(b);

    public override int GetHashCode() => _resourceId.GetHashCode();
    public static readonly ResourceRef Zero = new(0ul);
}
