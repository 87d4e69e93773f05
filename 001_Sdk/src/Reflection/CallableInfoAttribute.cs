namespace Sdk.Reflection;

/// <summary>
/// Specifies the function's return type, only used for Expression.
/// </summary>
/// <remarks>
/// Can only target <see cref="UndefinedType"/> because it is not known ahead of time at which GUID an existing Frostbite type will be found at.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
public sealed class CallableInfoAttribute(bool hasReturnValue, FunctionModifier modifier, string expressionFunctionName) :
    Attribute
{
    /// <summary>
    /// Whether the described function returns a value.
    /// </summary>
    public bool HasReturnValue { get; } = hasReturnValue;

    /// <summary>
    /// Modifier applied to the function.
    /// </summary>
    public FunctionModifier Modifier { get; } = modifier;

    /// <summary>
    /// The name of the function if it would decompile into an expression node.
    /// </summary>
    public string ExpressionFunctionName { get; } = expressionFunctionName;
}
