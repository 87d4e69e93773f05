/*
 * Holds everything parsed from one mod container: header fields, the ModDetails block, script and
 * Lua lists, and the payload records whose ResourceData locates bytes in the source. The reader
 * fills every property through init. Lists and dictionaries default to empty, so a mod without a
 * section still enumerates without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenFM.Core.Format;

/// <summary>
/// Combined mod description. <see cref="FilePath"/> and <see cref="Filename"/> are
/// empty strings when the mod was read from a non-file source.
/// </summary>
public sealed class FifaMod
{
    public required string FilePath { get; init; }
    public required string Filename { get; init; }
    public required string GameName { get; init; }
    public uint GameVersion { get; init; }
    public byte ModVersion { get; init; }
    /// <summary>
    /// HeaderExtraV2, IconExtraV2 and DataEndV2 are read only for ModVersion 2 or higher; on
    /// version 1 they stay 0 or empty.
    /// </summary>
    public uint HeaderExtraV2 { get; init; }
    public byte[] IconExtraV2 { get; init; } = Array.Empty<byte>();
    public ulong DataEndV2 { get; init; }
    public required ModDetails Details { get; init; }
    public IReadOnlyList<AutorunScriptFile> AutorunScripts { get; init; } = Array.Empty<AutorunScriptFile>();
    public IReadOnlyList<LuaTarget> PlayerLua { get; init; } = Array.Empty<LuaTarget>();
    public IReadOnlyList<LuaTarget> PlayerKitLua { get; init; } = Array.Empty<LuaTarget>();
    public IReadOnlyList<EbxEntry> Ebx { get; init; } = Array.Empty<EbxEntry>();
    public IReadOnlyList<ResEntry> Res { get; init; } = Array.Empty<ResEntry>();
    public IReadOnlyList<ChunkEntry> Chunks { get; init; } = Array.Empty<ChunkEntry>();
    public IReadOnlyList<AddedBundle> AddedBundles { get; init; } = Array.Empty<AddedBundle>();
    /// <summary>
    /// Keys are collector paths. The reader builds this dictionary with case-insensitive
    /// comparison, unlike the empty default here.
    /// </summary>
    public IReadOnlyDictionary<string, CollectorTarget> Collectors { get; init; } = new Dictionary<string, CollectorTarget>();
    /// <summary>
    /// Maps a 32-bit table hash to its path; a repeated hash in the file keeps the last path read.
    /// </summary>
    public IReadOnlyDictionary<uint, string> BundleRefTables { get; init; } = new Dictionary<uint, string>();

    /// <summary>
    /// True as soon as at least one collector record was read.
    /// </summary>
    public bool HasLegacyChanges => Collectors.Count > 0;

    /// <summary>Total payload size across all payload sections.</summary>
    public long TotalPayloadBytes => Ebx.Sum(e => (long)e.Data.Length) + Res.Sum(r => (long)r.Data.Length) + Chunks.Sum(c => (long)c.Data.Length);
}
