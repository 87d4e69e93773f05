// ReSharper disable once CheckNamespace

namespace Sdk.Reflection;

/// <summary>
/// Specifies the method's information about reflected method.
/// </summary>
/// <param name="index">The dispatcher index.</param>
/// <param name="dispatcherType">The type of the dispatcher.</param>
/// <param name="functionType">The type of the function.</param>
/// <remarks>
/// Can only target <see cref="UndefinedType"/> because it is not known ahead of time at which GUID an existing Frostbite type will be found at.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
public sealed class MethodInfoAttribute(int index, Type dispatcherType, Type functionType)
    : Attribute
{
    public int Index { get; } = index;
    public uint? NameHash { get; }

    /// <summary>
    /// The reflection of the dispatcher type (class).
    /// </summary>
    public Type DispatcherType { get; } = dispatcherType;

    /// <summary>
    /// The reflected function type (property).
    /// </summary>
    public Type FunctionType { get; } = functionType;

    /// <inheritdoc cref="MethodInfoAttribute(int, Type, Type)"/>
    public MethodInfoAttribute(int index, uint nameHash, Type dispatcherType, Type functionType) :
        this(index, dispatcherType, functionType) => NameHash = nameHash;
}
