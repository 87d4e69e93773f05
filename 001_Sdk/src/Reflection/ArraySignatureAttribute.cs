namespace Sdk.Reflection;

/// <summary>
/// Specifies the original Frostbite type's signature.
/// </summary>
/// <remarks>
/// Can only target <see cref="UndefinedType"/> because it is not known ahead of time at which GUID an existing Frostbite type will be found at.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate)]
public sealed class ArraySignatureAttribute : Attribute
{
    public ArraySignatureAttribute(uint inSignature) => Signature = inSignature;
    /// <summary>
    /// Signature value of the array type as given to the constructor.
    /// </summary>
    public uint Signature { get; }
}
