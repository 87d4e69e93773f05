/*
 * Describes a type known only by name, name hash and GUID, with no CLR type, no instance creation,
 * a max-value signature and no subclass relation.
 */
namespace Sdk.Reflection;

public sealed class DataDefinedTypeInfo(string inName, uint inNameHash, Guid inGuid) : ITypeInfo
{
    public string Name { get; } = inName;
    public uint NameHash { get; } = inNameHash;
    public Guid Guid { get; } = inGuid;
    public uint Signature { get => uint.MaxValue; }
    public Type ClrType { get => null; }
    public MemberInfoFlags Flags { get => new MemberInfoFlags(); }

    public object CreateInstance() => null;

    public bool IsSubclassOf(ITypeInfo inType) => false;
}
