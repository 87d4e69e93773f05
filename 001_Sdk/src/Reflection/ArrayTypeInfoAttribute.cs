namespace Sdk.Reflection;

/// <summary>
/// Specifies the Frostbite array type's flags.
/// </summary>
/// <remarks>
/// Can only target <see cref="UndefinedType"/> because it is not known ahead of time at which GUID an existing Frostbite type will be found at.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate)]
public sealed class ArrayTypeInfoAttribute : Attribute
{
    /// <summary>
    /// Raw 16-bit flags in the MemberInfoFlags bit layout.
    /// </summary>
    public ushort Flags { get; }

    public ArrayTypeInfoAttribute(ushort flags) => Flags = flags;
}
