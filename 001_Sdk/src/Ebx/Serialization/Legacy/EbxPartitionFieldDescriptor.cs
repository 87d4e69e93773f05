/*
 * Holds one field's description; Read fills it in the order NameHash, Flags, TypeDescriptorRef,
 * DataOffset, SecondaryOffset and leaves Name unset.
 */
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Ebx.Serialization.Legacy;

public struct EbxPartitionFieldDescriptor
{
	public string Name;
	public uint NameHash;
	public MemberInfoFlags Flags;
	public ushort TypeDescriptorRef;
	public uint DataOffset;
	public uint SecondaryOffset;

	/// <summary>
	/// This order differs from the shared table's reader, which reads DataOffset before Flags.
	/// </summary>
	public static EbxPartitionFieldDescriptor Read(FileReader reader)
	{
		return new EbxPartitionFieldDescriptor
		{
			NameHash = reader.ReadUInt32LittleEndian(),
			Flags = (MemberInfoFlags)reader.ReadUInt16LittleEndian(),
			TypeDescriptorRef = reader.ReadUInt16LittleEndian(),
			DataOffset = reader.ReadUInt32LittleEndian(),
			SecondaryOffset = reader.ReadUInt32LittleEndian()
		};
	}
}
