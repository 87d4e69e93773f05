/*
 * Gives callers one place to read mods from. They get a mod's index through ReadIndex, then fetch
 * each record's bytes with ReadPayload or open the whole container as a stream, all keyed by the
 * same string.
 */
using OpenFM.Core.Format;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Where a mod's index and per-item bytes come from.
/// </summary>
public abstract class ModSource
{
    /// <summary>The file source: every mod is a .fifamod, read with random-access reads.</summary>
    public static readonly ModSource Files = new FileModSource();

    /// <summary>Reads the index of the mod at <paramref name="key"/>.</summary>
    public abstract FifaMod ReadIndex(string key);

    /// <summary>
    /// Reads one record's data as it appears in the mod.
    /// </summary>
    public abstract byte[] ReadPayload(string key, ResourceData data);

    /// <summary>
    /// Opens the container the given mod's payloads live in.
    /// </summary>
    public virtual Stream OpenContainer(string key)
        => File.OpenRead(key);

    /// <summary>
    /// Default source: the key is a file path handed straight to FifaModReader, and OpenContainer
    /// opens that same file.
    /// </summary>
    private sealed class FileModSource : ModSource
    {
        public override FifaMod ReadIndex(string key)
            => FifaModReader.Read(key);

        public override byte[] ReadPayload(string key, ResourceData data)
            => FifaModReader.ReadPayload(key, data);
    }
}
