/*
 * Models a pointer field in one of three states. Null, External points to an instance in another
 * partition by Guid pair, and Internal holds an instance object of the same partition. Type tells
 * which state applies. Only the matching member carries meaning: a non-External ref holds a
 * default import reference, and a non-Internal ref holds null.
 */
using System;

namespace Sdk.Ebx;

public readonly struct PointerRef : IEquatable<PointerRef>
{
    private readonly EbxImportReference _externalRef;

    public EbxImportReference External => _externalRef;
    public IEbxInstance? Internal { get; }
    public PointerRefType Type { get; }

    public PointerRef()
    {
        _externalRef = new EbxImportReference();
        Internal = null;
        Type = PointerRefType.Null;
    }

    public PointerRef(EbxImportReference externalRef)
    {
        _externalRef = externalRef;
        Internal = null;
        Type = PointerRefType.External;
    }

    public PointerRef(Guid guid)
    {
        _externalRef = new EbxImportReference { PartitionGuid = guid, InstanceGuid = Guid.Empty };
        Internal = null;
        // An empty Guid gives a Null ref. Otherwise the ref is External with an empty
        // InstanceGuid, meaning it names a partition only.
        Type = guid != Guid.Empty ? PointerRefType.External : PointerRefType.Null;
    }

    public PointerRef(IEbxInstance internalRef)
    {
        _externalRef = new EbxImportReference();
        Internal = internalRef;
        Type = PointerRefType.Internal;
    }

    public static bool operator ==(PointerRef a, PointerRef b) => a.Equals(b);
    public static bool operator !=(PointerRef a, PointerRef b) => !a.Equals(b);

    public override bool Equals(object? obj) => obj is PointerRef other && Equals(other);
    /// <summary>
    /// Internal instances compare by reference. Two distinct instance objects with identical
    /// contents make unequal refs.
    /// </summary>
    public bool Equals(PointerRef b) => Type == b.Type && ReferenceEquals(Internal, b.Internal) && External == b.External;

    public override int GetHashCode() => HashCode.Combine(Type, Internal, External);

    public override string ToString() => Type switch
    {
        PointerRefType.Null => "PointerRef(null)",
        PointerRefType.Internal => $"PointerRef(Internal: {Internal?.InstanceId})",
        PointerRefType.External => $"PointerRef(External: {External})",
        _ => "PointerRef(?)",
    };
}

public enum PointerRefType
{
    Null,
    Internal,
    External,
}
