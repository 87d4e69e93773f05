using Sdk.Ebx;
using System.Collections.Frozen;

namespace Sdk.Reflection;

/// <summary>
/// Provides fast bidirectional lookup between Frostbite primitive <see cref="MemberInfoFlags.TypeCode"/>
/// values and their corrresponding CLR types.
/// </summary>
/// <remarks>
/// All lookup dictionaries are built once in the static constructor using frozen companions for optimal
/// runtime performance.  Enum-to-CLR lookups are array-indexed (O(1), zero hashing); CLR-to-enum
/// lookups use a <see cref="FrozenDictionary{TKey,TValue}"/>; name-to-CLR lookups use a case-insensitive
/// <see cref="FrozenDictionary{TKey,TValue}"/>.
/// </remarks>
public static class PrimitiveTypes
{
    /// <summary>
    /// Maps each <see cref="MemberInfoFlags.TypeCode"/> to its corresponding CLR type.
    /// </summary>
    private static readonly (MemberInfoFlags.TypeCode enumValue, Type clrType, string frostbiteName)[] _entries =
    [
        (MemberInfoFlags.TypeCode.Boolean,       typeof(bool),       "Boolean"),
        (MemberInfoFlags.TypeCode.Int8,          typeof(sbyte),      "Int8"),
        (MemberInfoFlags.TypeCode.UInt8,         typeof(byte),       "UInt8"),
        (MemberInfoFlags.TypeCode.Int16,         typeof(short),      "Int16"),
        (MemberInfoFlags.TypeCode.UInt16,        typeof(ushort),     "UInt16"),
        (MemberInfoFlags.TypeCode.Int32,         typeof(int),        "Int32"),
        (MemberInfoFlags.TypeCode.UInt32,        typeof(uint),       "Uint32"),
        (MemberInfoFlags.TypeCode.Int64,         typeof(long),       "Int64"),
        (MemberInfoFlags.TypeCode.UInt64,        typeof(ulong),      "UInt64"),
        (MemberInfoFlags.TypeCode.Float32,       typeof(float),      "Float32"),
        (MemberInfoFlags.TypeCode.Float64,       typeof(double),     "Float64"),
        (MemberInfoFlags.TypeCode.Guid,          typeof(Guid),       "Guid"),
        (MemberInfoFlags.TypeCode.Sha1,          typeof(Sha1Hash),   "SHA1"),
        (MemberInfoFlags.TypeCode.CString,       typeof(string),     "CString"),
        (MemberInfoFlags.TypeCode.String,        typeof(string),     "String"),
        (MemberInfoFlags.TypeCode.FileRef,       typeof(FileRef),    "FileRef"),
        (MemberInfoFlags.TypeCode.ResourceRef,   typeof(ResourceRef),"ResourceRef"),
        (MemberInfoFlags.TypeCode.TypeRef,       typeof(TypeRef),    "TypeRef"),
        (MemberInfoFlags.TypeCode.BoxedValueRef, typeof(BoxedValueRef), "BoxedValueRef"),
    ];

    /// <summary>
    /// Maps each <see cref="MemberInfoFlags.TypeCode"/> to its corresponding CLR type.
    /// <see cref="MemberInfoFlags.TypeCode.Delegate"/> is mapped to <c>null</c>!.
    /// </summary>
    private static readonly Type[] _enumToClr;

    private static readonly FrozenDictionary<Type, MemberInfoFlags.TypeCode> _clrToEnum;
    private static readonly FrozenDictionary<Type, string> _clrToName;
    private static readonly FrozenDictionary<string, Type> _nameToClr;

    /// <summary>
    /// Returns every registered CLR type that maps to a Frostbite primitive type code.
    /// </summary>
    private static readonly FrozenSet<Type> _primitiveSet;

    static PrimitiveTypes()
    {
        // Sized up to Delegate, the highest code, so any valid code indexes the array directly.
        _enumToClr = new Type[(int)MemberInfoFlags.TypeCode.Delegate + 1];
        var clrToEnum = new Dictionary<Type, MemberInfoFlags.TypeCode>(_entries.Length);
        var clrToName = new Dictionary<Type, string>(_entries.Length);
        var nameToClr = new Dictionary<string, Type>(_entries.Length, StringComparer.OrdinalIgnoreCase);

        // Where several entries share one CLR type, for example string for CString and String, the
        // first entry wins in the reverse maps.
        foreach (var (typeCode, clr, name) in _entries)
        {
            if (_enumToClr[(int)typeCode] is null)
                _enumToClr[(int)typeCode] = clr;

            clrToEnum.TryAdd(clr, typeCode);
            clrToName.TryAdd(clr, name);
            // The entry names are mapped case-insensitively.
            nameToClr.TryAdd(name, clr);
        }

        // Types that don't have a unique TypeCode path but are useful to include in reverse lookups.
        _enumToClr[(int)MemberInfoFlags.TypeCode.Void]    = typeof(object);
        _enumToClr[(int)MemberInfoFlags.TypeCode.Class]   = typeof(PointerRef);

        _clrToEnum = clrToEnum.ToFrozenDictionary();
        _clrToName = clrToName.ToFrozenDictionary();
        _nameToClr = nameToClr.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        // The set includes only the entry types, not object or PointerRef.
        _primitiveSet = clrToEnum.Keys.ToFrozenSet();
    }

    /// <summary>
    /// Gets the CLR type for a given <see cref="MemberInfoFlags.TypeCode"/>.
    /// Returns <see langword="null" /> if the type code is not a primitive or is invalid.
    /// </summary>
    public static Type GetClrType(MemberInfoFlags.TypeCode typeCode)
    {
        // A code past the table returns null; codes with no entry inside the table also yield
        // null.
        if ((int)typeCode >= _enumToClr.Length)
            return null;

        return _enumToClr[(int)typeCode];
    }

    /// <summary>
    /// Gets the <see cref="MemberInfoFlags.TypeCode"/> for a given CLR type.
    /// Returns <see langword="null" /> if the type is not a recognized Frostbite primitive.
    /// </summary>
    public static MemberInfoFlags.TypeCode? GetTypeCode(Type clrType)
    {
        // Checked first because these two types are deliberately absent from the reverse map.
        if (clrType == typeof(object))
            return MemberInfoFlags.TypeCode.Void; // Object maps to Void type code for convenience in some contexts

        if (clrType == typeof(PointerRef))
            return MemberInfoFlags.TypeCode.Class; // PointerRef maps to Class type code for convenience in some contexts

        return _clrToEnum.TryGetValue(clrType, out var result) ? result : null;
    }

    /// <summary>
    /// Gets the human-readable Frostbite name for a given CLR type.
    /// Returns <see langword="null" /> if the type is not a recognized Frostbite primitive.
    /// </summary>
    public static string GetName(Type clrType) => _clrToName.GetValueOrDefault(clrType);

    /// <summary>
    /// Looks up a CLR type by its Frostbite name (case-insensitive).
    /// Returns <see langword="null" /> if the name is not recognized.
    /// </summary>
    public static Type GetClrType(string frostbiteName)
    {
        // Allow "Object" as an alias for Void in some contexts (e.g. SCL function parameters).
        if (frostbiteName == nameof(Object))
            return typeof(object);

        // Allow "PointerRef" as an alias for Class in some contexts (e.g. SCL function parameters).
        if (frostbiteName == nameof(PointerRef))
            return typeof(PointerRef);

        return _nameToClr.GetValueOrDefault(frostbiteName);
    }

    /// <summary>
    /// Returns <see langword="true" /> if the CLR type is one of the fixed primitive Frostbite types.
    /// </summary>
    public static bool IsPrimitive(Type clrType) => _primitiveSet.Contains(clrType);
}
