using Sdk.Reflection;

namespace Sdk.Ebx.Serialization.Legacy;

/// <summary>
/// One type's layout: its name hash, the run of field descriptors that describe it (FieldIndex,
/// FieldCount), its flags, its size in bytes and its alignment.
/// </summary>
public struct EbxPartitionTypeDescriptor
{
    public uint NameHash;
    public int FieldIndex;
    public ushort FieldCount;
    public MemberInfoFlags Flags;
    public ushort InstanceSize;
    public ushort Alignment;
}
