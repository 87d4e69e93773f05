/*
 * Describes an array type backed by a CLR list type: instances come from a factory compiled on
 * first use and then cached, and Flags derive the element's type code on every read.
 */
namespace Sdk.Reflection;

public sealed class SdkArrayTypeInfo(string name, uint nameHash, Guid guid, uint signature, Type runtimeType) : ITypeInfo
{
    private Func<object> _factory;

    public string Name { get; } = name;
    public uint NameHash { get; } = nameHash;
    public Guid Guid { get; } = guid;
    public uint Signature { get; } = signature;
    public Type ClrType { get; } = runtimeType;

    public object CreateInstance() => (_factory ??= PropertyAccessor.CreateFactory(ClrType))();
    public bool IsSubclassOf(ITypeInfo inType) => inType.ClrType != null && ClrType.IsSubclassOf(inType.ClrType);

    public MemberInfoFlags Flags
    {
        get
        {
            ClrType.IsListType(out var type);
            // A list of int has no type-info attribute on its element, so PrimitiveTypes supplies
            // Int32; an unknown element falls back to Class.
            return new(
                type is not null
                    ? type.GetTypeInfoAttribute()?.Flags.GetTypeCode() ?? PrimitiveTypes.GetTypeCode(type) ?? MemberInfoFlags.TypeCode.Class
                    : MemberInfoFlags.TypeCode.Class,
                MemberInfoFlags.TypeCategory.Array);
        }
    }
}
