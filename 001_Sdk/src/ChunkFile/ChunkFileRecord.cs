namespace Sdk.ChunkFile;

/// <summary>
/// One loose file in a chunk-file manifest: its name hash (and name in the older layout), where it
/// starts and ends in the compressed chunk, its offset and size once decompressed, and the chunk.
/// </summary>
public sealed class ChunkFileRecord
{
    public ChunkFileRecord()
    {
    }

    public ChunkFileRecord(ulong nameHash, string? name, uint group, uint index, uint uncompressed, uint compressed, Guid chunkId)
    {
        NameHash = nameHash;
        Name = name;
        CompressedStartOffset = group;
        CompressedEndOffset = index;
        Offset = uncompressed;
        Size = compressed;
        ChunkId = chunkId;
    }

    public ulong NameHash { get; init; }
    public string? Name { get; init; }
    public uint CompressedStartOffset { get; init; }
    public uint CompressedEndOffset { get; init; }
    public uint Offset { get; init; }
    public uint Size { get; init; }
    public Guid ChunkId { get; init; }
}
