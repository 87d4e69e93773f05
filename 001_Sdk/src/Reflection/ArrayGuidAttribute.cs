namespace Sdk.Reflection;

/// <summary>
/// Specifies the Frostbite type's GUID.
/// </summary>
/// <remarks>
/// Can only target <see cref="UndefinedType"/> because it is not known ahead of time at which GUID an existing Frostbite type will be found at.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
public sealed class ArrayGuidAttribute : Attribute
{
    /// <summary>
    /// Parsed from the constructor string; a malformed GUID throws FormatException while the
    /// attribute is being read.
    /// </summary>
    public Guid Guid { get; set; }

    public ArrayGuidAttribute(string inGuid) => Guid = Guid.Parse(inGuid);
}
