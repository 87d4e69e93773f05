namespace Sdk.Reflection;

/// <summary>
/// Specifies that the Frostbite type is abstract and any instance created from this type must be of any derived type.
/// </summary>
/// <remarks>
/// Frostbite abstract classes can still be referenced directly.<br />
/// To create an abstract instance, the EBX file must contain a reference to a derived class.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
public sealed class IsAbstractAttribute : Attribute;
