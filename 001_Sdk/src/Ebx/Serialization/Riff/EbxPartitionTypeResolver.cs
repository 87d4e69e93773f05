using Sdk.Ebx.Serialization.Legacy;

namespace Sdk.Ebx.Serialization.Riff;

/// <summary>
/// Resolves a partition's type indexes, through its type GUID and signature tables, to the shared
/// type descriptors; field and nested type references index the shared tables directly.
/// </summary>
internal sealed class EbxPartitionTypeResolver
{
    private readonly IReadOnlyList<Guid> _typeInfoGuids;
    private readonly IReadOnlyList<uint> _signatures;

    public EbxPartitionTypeResolver(IReadOnlyList<Guid> typeInfoGuids, IReadOnlyList<uint> signatures)
    {
        _typeInfoGuids = typeInfoGuids;
        _signatures = signatures;
    }

    /// <summary>
    /// A type the shared table lacks but the TypeRegistry knows is laid out from its CLR type, the
    /// same way the writer lays it out; any other unknown type throws KeyNotFoundException.
    /// </summary>
    public EbxPartitionTypeDescriptor ResolveType(int index)
    {
        Guid guid = _typeInfoGuids[index];
        uint signature = _signatures[index];
        if (!EbxSharedTypeDescriptorTable.TryGetTypeDescriptorIndex(guid, signature, out _)
            && Sdk.Reflection.TypeRegistry.GetType(guid)?.ClrType is { } clrType
            && Sdk.Reflection.TypeExtensions.GetSignature(clrType) == signature)
        {
            EbxPartitionImageWriter.EnsureDescriptor(clrType, isInstance: true);
        }

        return EbxSharedTypeDescriptorTable.GetTypeDescriptor(guid, signature);
    }

    public static EbxPartitionFieldDescriptor ResolveField(int index) => EbxSharedTypeDescriptorTable.GetFieldDescriptor(index);

    public static EbxPartitionTypeDescriptor ResolveTypeFromField(ushort typeDescriptorRef) =>
        EbxSharedTypeDescriptorTable.GetTypeDescriptor(typeDescriptorRef);
}
