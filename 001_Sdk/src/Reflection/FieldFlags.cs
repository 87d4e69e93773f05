namespace Sdk.Reflection;

/// <summary>
/// Specifies the original flags on the Frostbite member.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
public sealed class FieldFlagsAttribute(MemberInfoFlags.ModifierFlags flags) : Attribute
{
    /// <summary>
    /// Only the modifier bits of the member flags.
    /// </summary>
    public MemberInfoFlags.ModifierFlags Flags { get; } = flags;
}

/// <summary>
/// Specifies the index of the field.
/// </summary>
/// <remarks>
/// This is an optional attribute that can only target properties or fields.<br/>
/// By default, Frostbite members are ordered by ascending offset.
/// </remarks>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class FieldIndexAttribute(int inIndex) : Attribute
{
    /// <summary>
    /// Explicit index that overrides the default ordering by ascending offset.
    /// </summary>
    public int Index { get; set; } = inIndex;
}

/// <summary>
/// Specifies Frostbite-specific type information to the member's type.
/// </summary>
/// <remarks><b>This is a mandatory attribute.</b></remarks>
/// <param name="type">The type code of the member's type.</param>
/// <param name="category">The type category of the member's type, or <see cref="MemberInfoFlags.TypeCategory.None"/> if unknown.</param>
/// <param name="offset">The offset of the member in the instance memory.</param>
/// <param name="baseType">The base type of the member's type, or the best guess of it, if any.</param>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class FieldTypeInfoAttribute : Attribute
{
    public MemberInfoFlags Flags { get; }
    public uint Offset { get; }
    public Type BaseType { get; }

    /// <summary>
    /// Takes an already packed 16-bit flags value, for example one copied from game data.
    /// </summary>
    public FieldTypeInfoAttribute(ushort flags, uint offset, Type baseType)
    {
        Flags = new(flags);
        Offset = offset;
        BaseType = baseType;
    }

    public FieldTypeInfoAttribute(
        MemberInfoFlags.TypeCode type,
        MemberInfoFlags.TypeCategory category = MemberInfoFlags.TypeCategory.None,
        uint offset = 0, 
        Type baseType = null)
    {
        // Always builds a TypeInfo member with no modifiers; use the raw constructor to keep
        // modifiers.
        Flags = new(type, category,
            modifiers: MemberInfoFlags.ModifierFlags.None,
            memberType: MemberInfoFlags.MemberType.TypeInfo);
        Offset = offset;
        BaseType = baseType;
    }
}
