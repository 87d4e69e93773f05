namespace Sdk.ChunkFile;

/// <summary>
/// Read-only snapshot of a parsed manifest file's records and optional GUID pool.
/// </summary>
public sealed class ChunkFileManifest
{
    private readonly ChunkFileRecord[] _records;
    private readonly Guid[]? _guidPool;

    /// <summary>Gets all chunk-file records in this manifest.</summary>
    public IReadOnlyList<ChunkFileRecord> Records => _records;

    /// <summary>Gets the GUID pool (<c>null</c> for name-string manifests).</summary>
    public IReadOnlyList<Guid>? GuidPool => _guidPool;

    /// <summary>Initialises a new <see cref="ChunkFileManifest"/>.</summary>
    public ChunkFileManifest(ChunkFileRecord[] records, Guid[]? guidPool = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        // The array is stored without copying, so later changes to it by the caller show through
        // Records.
        _records = records;
        _guidPool = guidPool;
    }
}
