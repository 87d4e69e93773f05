namespace Sdk.Reflection;

/// <summary>A type the EBX readers can resolve: its names, hashes, CLR type and a factory.</summary>
public interface ITypeInfo
{
    string Name { get; }
    uint NameHash { get; }
    Guid Guid { get; }
    uint Signature { get; }
    Type ClrType { get; }
    MemberInfoFlags Flags { get; }
    object? CreateInstance();
    bool IsSubclassOf(ITypeInfo inType);
}
