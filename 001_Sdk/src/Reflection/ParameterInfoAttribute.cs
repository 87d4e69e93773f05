// ReSharper disable once CheckNamespace

namespace Sdk.Reflection;

/// <summary>
/// Specifies method parameter information.
/// </summary>
/// <param name="defaultValueExpression">
/// If the parameter has an optional, its value in Frostbite SCL as an expression.
/// </param>
/// <remarks>
/// The order of application is important and must match the parameters order as they are in actual type definition.
/// <code>
/// [ParameterInfo(0, "param_0", typeof(NativeType), ParameterQualifier.None, false, null)]
/// [ParameterInfo(1, "param_1", typeof(NativeType), ParameterQualifier.None, false, null)]
/// // etc.
/// [MethodInfo(0, typeof(MyType), typeof(NativeFunctionType))]
/// public partial class MyType : UndefinedType {}
/// </code>
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
public sealed class ParameterInfoAttribute(
    int index,
    string name,
    Type parameterType,
    ParameterQualifier qualifier,
    bool hasDefaultValue,
    string defaultValueExpression)
    : Attribute
{
    public int Index { get; } = index;
    public string Name { get; } = name;
    public Type ParameterType { get; } = parameterType;
    public ParameterQualifier Qualifier { get; } = qualifier;

    /// <summary>
    /// The parameter is optional (not present in the function body) and has an assigned default value provided by the literal in <see cref="DefaultValueExpression"/>.
    /// </summary>
    public bool HasDefaultValue { get; } = hasDefaultValue;

    /// <summary>
    /// If the parameter has an optional, its value in Frostbite SCL as an expression.
    /// </summary>
    public string DefaultValueExpression { get; } = defaultValueExpression;
}
