namespace Sdk.Reflection;

/// <summary>
/// Specifies extra information about the Frostbite enumeration type.
/// </summary>
/// <param name="nativeName">The native C++ name of the type.</param>
/// <param name="isExtendable">Whether this enum is extendable.</param>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
public sealed class EnumInfoAttribute(string nativeName, bool isExtendable) : Attribute
{
    /// <summary>
    /// Native C++ name of the enumeration type.
    /// </summary>
    public string NativeName { get; } = nativeName;
    /// <summary>
    /// Whether the enumeration type is extendable.
    /// </summary>
    public bool IsExtendable { get; } = isExtendable;
}
