namespace Sdk.Serialization;

/// <summary>The type signature the engine's type table gives a generated type.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, Inherited = false)]
public sealed class TypeSignatureAttribute(uint signature) : Attribute
{
    public uint Signature { get; } = signature;
}

/// <summary>A field the runtime keeps but EBX does not store.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class IsTransientAttribute : Attribute
{
}
