/*
 * The EFIX chunk of a RIFF EBX partition, after its chunk header: partition GUID; type GUIDs and
 * signatures (count-prefixed); the type GUID count again; the data-offset list (count-prefixed,
 * the first entry is where the instances start); instance offsets; pointer offsets; imports
 * (partition GUID, instance GUID); resource-ref offsets; type-ref offsets; the event and property
 * connection counts; the string table offset (the root instance name is its first string); the
 * count of exported instances, which carry a GUID and come first.
 */
using Sdk.IO;

namespace Sdk.Ebx.Serialization.Riff;

internal sealed class EbxFixup
{
    public Guid PartitionGuid { get; set; }
    public List<Guid> TypeInfoGuids { get; set; } = [];
    public List<uint> Signatures { get; set; } = [];
    public List<uint> DataOffsets { get; set; } = [];
    public List<uint> InstanceOffsets { get; set; } = [];
    public List<uint> PointerOffsets { get; set; } = [];
    public EbxImportReference[] Imports { get; set; } = [];
    public HashSet<Guid> Dependencies { get; set; } = [];
    public List<uint> ResourceRefOffsets { get; set; } = [];
    public List<uint> TypeInfoOffsets { get; set; } = [];
    public uint StringTableOffset { get; set; }
    public int ExportedInstanceCount { get; set; }

    /// <summary>Payload offset of each instance body to its index.</summary>
    public Dictionary<uint, int> InstanceIndexByOffset { get; } = new();

    public static EbxFixup Read(FileReader reader, bool isV2021OrNewer, long endOffset)
    {
        var fixup = new EbxFixup { PartitionGuid = reader.ReadGuid(Endian.Little) };
        int typeCount = Count(reader, 16, endOffset);
        for (int i = 0; i < typeCount; i++)
            fixup.TypeInfoGuids.Add(reader.ReadGuid(Endian.Little));
        int signatureCount = Count(reader, 4, endOffset);
        for (int i = 0; i < signatureCount; i++)
            fixup.Signatures.Add(reader.ReadUInt32LittleEndian());
        _ = reader.ReadUInt32LittleEndian();
        fixup.DataOffsets = ReadOffsets(reader, endOffset);
        fixup.InstanceOffsets = ReadOffsets(reader, endOffset);
        fixup.PointerOffsets = ReadOffsets(reader, endOffset);
        fixup.Imports = EbxImportReference.ReadTable(reader, Count(reader, 32, endOffset), out HashSet<Guid> dependencies);
        fixup.Dependencies = dependencies;
        fixup.ResourceRefOffsets = ReadOffsets(reader, endOffset);
        fixup.TypeInfoOffsets = ReadOffsets(reader, endOffset);
        _ = reader.ReadUInt32LittleEndian();
        _ = reader.ReadUInt32LittleEndian();
        fixup.StringTableOffset = reader.ReadUInt32LittleEndian();
        fixup.ExportedInstanceCount = reader.Position + 4 <= endOffset ? reader.ReadInt32LittleEndian() : fixup.InstanceOffsets.Count;

        for (int i = 0; i < fixup.InstanceOffsets.Count; i++)
            fixup.InstanceIndexByOffset[fixup.InstanceOffsets[i]] = i;
        return fixup;
    }

    public void Write(FileWriter writer)
    {
        writer.WriteGuid(PartitionGuid);
        writer.WriteInt32LittleEndian(TypeInfoGuids.Count);
        foreach (Guid guid in TypeInfoGuids)
            writer.WriteGuid(guid);
        writer.WriteInt32LittleEndian(Signatures.Count);
        foreach (uint signature in Signatures)
            writer.WriteUInt32LittleEndian(signature);
        writer.WriteInt32LittleEndian(TypeInfoGuids.Count);
        WriteOffsets(writer, DataOffsets);
        WriteOffsets(writer, InstanceOffsets);
        WriteOffsets(writer, PointerOffsets);
        writer.WriteInt32LittleEndian(Imports.Length);
        foreach (EbxImportReference import in Imports)
        {
            writer.WriteGuid(import.PartitionGuid);
            writer.WriteGuid(import.InstanceGuid);
        }

        WriteOffsets(writer, ResourceRefOffsets);
        WriteOffsets(writer, TypeInfoOffsets);
        writer.WriteUInt32LittleEndian(0);
        writer.WriteUInt32LittleEndian(0);
        writer.WriteUInt32LittleEndian(StringTableOffset);
        writer.WriteInt32LittleEndian(ExportedInstanceCount);
    }

    private static int Count(FileReader reader, int elementSize, long endOffset)
    {
        int count = reader.ReadInt32LittleEndian();
        if (count < 0 || count > (endOffset - reader.Position) / elementSize)
            throw new InvalidDataException($"Invalid EBX fixup count: {count}");
        return count;
    }

    private static List<uint> ReadOffsets(FileReader reader, long endOffset)
    {
        int count = Count(reader, 4, endOffset);
        var offsets = new List<uint>(count);
        for (int i = 0; i < count; i++)
            offsets.Add(reader.ReadUInt32LittleEndian());
        return offsets;
    }

    private static void WriteOffsets(FileWriter writer, List<uint> offsets)
    {
        writer.WriteInt32LittleEndian(offsets.Count);
        foreach (uint offset in offsets)
            writer.WriteUInt32LittleEndian(offset);
    }
}

/// <summary>One boxed value or array in the EBXX chunk: where it is, how many elements, its path hash and type.</summary>
internal struct EbxAllocDescriptor
{
    public uint Offset;
    public int ElementCount;
    public uint PathHash;
    public Sdk.Reflection.MemberInfoFlags TypeFlags;
    public ushort TypeId;
}
