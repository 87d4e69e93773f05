namespace Sdk.Reflection;

/// <summary>
/// Specifies the member's name.
/// </summary>
/// <remarks>
/// This attribute can only target fields, properties, or <see cref="UndefinedType"/>.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
public sealed class OriginalNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
