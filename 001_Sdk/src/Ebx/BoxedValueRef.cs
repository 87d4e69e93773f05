namespace Sdk.Ebx;

/// <summary>A field holding a value of any type: the value's type and the value itself; null type means empty.</summary>
public readonly struct BoxedValueRef
{
    public BoxedValueRef(TypeRef type, object value)
    {
        Type = type;
        Value = value;
    }

    public TypeRef Type { get; }

    public object Value { get; }

    public bool IsNull => Type.IsNull();
}
