/*
 * Holds the known facts about one audio asset: the positional fields come from parsing the asset
 * payload, and the init-only fields are set later by a with-expression copy once the stream header
 * has been read.
 */
namespace OpenFM.Core.Assets;

/// <summary>
/// What is known about one audio asset. The positional part comes from the EBX. The init-only part is
/// filled in from the stream chunk's EA-SPS header (see <see cref="AudioResource.Enrich"/>).
/// </summary>
public sealed record AudioInfo(uint ResType, string Codec, int SampleRate, int Channels, Guid ChunkId, long DataSize)
{
    /// <summary>Every non-empty chunk GUID listed by the asset, in file order.</summary>
    public IReadOnlyList<Guid> ChunkIds { get; init; } = Array.Empty<Guid>();

    public long SampleCount { get; init; }

    public double DurationSeconds { get; init; }

    public bool Looping { get; init; }
}
