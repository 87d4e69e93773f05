/*
 * Refers to a type by name or Guid. Resolution goes through TypeRegistry, and names may fall back
 * to primitive CLR types. A raw primitive encoding can also be carried so it is kept as read.
 * Identity is the Guid: the resolved type's Guid wins, otherwise the stored one is used.
 */
using System;
using System.Runtime.InteropServices;
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Ebx;

public readonly struct TypeRef : IEquatable<TypeRef>
{
    internal readonly ITypeInfo? _type;
    internal readonly Guid _guid;
    internal readonly uint _originalPrimitiveEncoding;
    internal readonly bool _isPrimitiveEncoding;

    public string? Name => _type?.Name;
    /// <summary>
    /// Falls back to the stored Guid, so an unresolved Guid still identifies the type even though
    /// Name and ClrType are null.
    /// </summary>
    public Guid Guid => _type?.Guid ?? _guid;
    public Type? ClrType => _type?.ClrType;

    public TypeRef()
    {
        _type = null;
        _guid = Guid.Empty;
        _originalPrimitiveEncoding = 0;
        _isPrimitiveEncoding = false;
    }

    public TypeRef(string? inName)
    {
        // The string "null" is treated as no type. This matches the implicit string conversion, so
        // a null TypeRef round-trips through its string form.
        if (string.IsNullOrEmpty(inName) || inName == "null")
        {
            _type = null;
            _guid = Guid.Empty;
            _originalPrimitiveEncoding = 0;
            _isPrimitiveEncoding = false;
            return;
        }

        // The registry is tried first, then primitive names. If neither resolves, _type stays null
        // and _guid stays empty, so IsNull reports true.
        _type = TypeRegistry.GetType(inName);

        if (_type == null)
        {
            var primType = PrimitiveTypes.GetClrType(inName);

            if (primType != null)
            {
                _type = new SdkTypeInfo(primType);
            }
        }

        _guid = _type?.Guid ?? Guid.Empty;
        _originalPrimitiveEncoding = 0;
        _isPrimitiveEncoding = false;
    }
    public TypeRef(Guid inGuid)
    {
        _guid = inGuid;
        // An unknown Guid is kept even when lookup fails. ToString then prints the Guid, because
        // Name is null.
        _type = TypeRegistry.GetType(inGuid);
        _originalPrimitiveEncoding = 0;
        _isPrimitiveEncoding = false;
    }

    public TypeRef(ITypeInfo? inType)
    {
        _type = inType;
        _guid = inType?.Guid ?? Guid.Empty;
        _originalPrimitiveEncoding = 0;
        _isPrimitiveEncoding = false;
    }

    /// <summary>
    /// Creates a TypeRef that preserves the original primitive encoding.
    /// </summary>
    public TypeRef(ITypeInfo? inType, uint originalPrimitiveEncoding)
    {
        _type = inType;
        _guid = inType?.Guid ?? Guid.Empty;
        _originalPrimitiveEncoding = originalPrimitiveEncoding;
        _isPrimitiveEncoding = true;
    }

    public static implicit operator string(TypeRef value) => value.Name ?? "null";
    public static implicit operator TypeRef(string value) => new(value);
    public static implicit operator TypeRef(Guid guid) => new(guid);

    /// <summary>
    /// A ref built with a primitive encoding is never null, even when its type is null and its Guid
    /// is empty.
    /// </summary>
    public bool IsNull() => !_isPrimitiveEncoding && _type == null && _guid == Guid.Empty;

    public override bool Equals(object? obj)
    {
        return obj is TypeRef other && Equals(other);
    }

    /// <summary>
    /// Only Guids are compared. All null refs are equal to each other, and refs differing only in
    /// primitive encoding are equal too.
    /// </summary>
    public bool Equals(TypeRef other) => Guid == other.Guid;
    public override int GetHashCode() => Guid.GetHashCode();

    public static bool operator ==(TypeRef a, TypeRef b) => a.Equals(b);
    public static bool operator !=(TypeRef a, TypeRef b) => !a.Equals(b);

    public override string ToString()
    {
        return IsNull() ? "TypeRef '(null)'" : Name != null ? $"TypeRef '{Name}'" : $"TypeRef '{Guid}'";
    }
}
