/*
 * Holds metadata for one file: its path, name hash, chunk id, size, resolved flag and offset, plus
 * a derived leaf name and extension.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

public sealed record LegacyCollectorInfo(string EbxName, Guid ManifestChunkId, int EntryCount);

public sealed class LegacyFile
{
    public required string Path { get; init; }
    public required ulong NameHash { get; init; }
    public required Guid ChunkId { get; init; }
    public required long Size { get; init; }
    public required bool Resolved { get; init; }
    public uint Offset { get; init; }
    public string LeafName => Path.Contains('/') ? Path[(Path.LastIndexOf('/') + 1)..] : Path;
    public string Extension
    {
        get
        {
            // Takes the lowercased text after the last dot, but only if that dot follows the last
            // slash, so "a.b/c" gives "".
            int dot = Path.LastIndexOf('.'), slash = Path.LastIndexOf('/');
            return dot > slash && dot >= 0 ? Path[(dot + 1)..].ToLowerInvariant() : "";
        }
    }
}
