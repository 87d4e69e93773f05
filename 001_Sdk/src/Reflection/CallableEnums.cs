namespace Sdk.Reflection;

public enum ParameterQualifier
{
    None = 0,
    Ref = 1,
    Out = 2,
}

public enum FunctionModifier
{
    None = 0,
    Static = 1,
    Const = 2,
}
