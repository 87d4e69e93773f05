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

    /// <summary>An unknown type throws KeyNotFoundException.</summary>
    public EbxPartitionTypeDescriptor ResolveType(int index) =>
        EbxSharedTypeDescriptorTable.GetTypeDescriptor(_typeInfoGuids[index], _signatures[index]);

    public static EbxPartitionFieldDescriptor ResolveField(int index) => EbxSharedTypeDescriptorTable.GetFieldDescriptor(index);

    public static EbxPartitionTypeDescriptor ResolveTypeFromField(ushort typeDescriptorRef) =>
        EbxSharedTypeDescriptorTable.GetTypeDescriptor(typeDescriptorRef);
}
