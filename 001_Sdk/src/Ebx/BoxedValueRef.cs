using Sdk.Reflection;

namespace Sdk.Ebx;

/// <summary>A field holding a value of any type: the value, its member flags and its type; a null type means empty.</summary>
public readonly struct BoxedValueRef
{
    public BoxedValueRef(object value, MemberInfoFlags typeFlags, TypeRef type)
    {
        Value = value;
        TypeFlags = typeFlags;
        Type = type;
    }

    public object Value { get; }

    public MemberInfoFlags TypeFlags { get; }

    public TypeRef Type { get; }

    public bool IsNull => Type.IsNull();
}
