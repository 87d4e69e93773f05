/*
 * Packs raw database bytes into a mod document holding one compressed legacy chunk and one
 * collector entry that points at the game's existing collector. BuildDocument does all the work.
 * Build serialises its result to bytes, and the ExportToFile overloads write it to a file, one of
 * them first saving a DbDocument to bytes. Passing null options gives default settings.
 */
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using System.Security.Cryptography;

namespace OpenFM.Core.LegacyDb;

/// <summary>Where the legacy database ends up as a Frosty mod collector,
/// supplied by the caller.</summary>
public sealed record DbCollectorTarget(
    string CollectorEbxName,   // canonical collector ebx name to replace
    Guid ManifestChunkId,      // CAS chunk id of that collector in the game store
    uint SuperBundleHash,      // super-bundle of that store
    bool InPatch);             // chunk lives in Patch/Win32 vs Data/Win32

public sealed class DbModExportOptions {
    public uint GameVersion { get; init; }
    public ulong H32 { get; init; }
    /// <summary>Legacy file path of the database inside the game.</summary>
    public string LegacyDbPath { get; init; } = "data/db/fifa_ng_db.db";
    public string Title { get; init; } = "OpenEditor Database Mod";
    public string Author { get; init; } = "OpenEditor";
    public string Version { get; init; } = "1.0";
    public string Description { get; init; } = "";
}

/// <summary>Exports an edited database as a Frosty .fifamod: one compressed
/// legacy chunk plus one collector override.</summary>
public static class DbModExporter {
    public static FifaModDocument BuildDocument(byte[] dbBytes,
        DbCollectorTarget target, DbModExportOptions? options = null) {
        // The defaults leave GameVersion and H32 at 0.
        options ??= new DbModExportOptions();
        var payload = Compression.CompressLeviathanFastest(dbBytes);
        ulong nameHash = Hashing.Fnv1_64(options.LegacyDbPath);
        var doc = FifaModDocument.NewMod("FC26", options.GameVersion,
            options.Title, options.Author, options.Version);
        doc.MainCategory = ModMainCategory.Legacy;
        doc.Description = options.Description;
        // The chunk id comes only from the path hash and the uncompressed size. Rebuilding the
        // same path with a database of the same size therefore gives the same id, even if the
        // contents changed. Sha1 and Length describe the compressed payload, and LogicalSize
        // describes the uncompressed one. The checked cast throws OverflowException for inputs
        // longer than uint.MaxValue bytes.
        var chunk = new DocChunk {
            Id = CreateDeterministicGuid(nameHash, dbBytes.Length),
            Sha1 = SHA1.HashData(payload),
            Flags = ChunkFlags.IsLegacy | ChunkFlags.HasLogicalSize | ChunkFlags.HasH32,
            Payload = payload,
            Length = payload.Length,
            LogicalSize = checked((uint)dbBytes.Length),
            H32 = options.H32,
            LegacyFileName = options.LegacyDbPath,
            LegacyFileNameHash = nameHash,
        };
        doc.Chunks.Add(chunk);
        doc.Collectors.Add(new DocCollector {
            Key = target.CollectorEbxName,
            ManifestChunkId = target.ManifestChunkId,
            InPatch = target.InPatch ? (byte)1 : (byte)0,
            SuperBundleHash = target.SuperBundleHash,
        });
        return doc;
    }

    public static byte[] Build(byte[] dbBytes, DbCollectorTarget target,
        DbModExportOptions? options = null)
        => FifaModWriter.ToBytes(BuildDocument(dbBytes, target, options), false);

    public static void ExportToFile(byte[] dbBytes, DbCollectorTarget target,
        string outPath, DbModExportOptions? options = null) {
        // File.Create overwrites any existing file at outPath.
        using var fs = File.Create(outPath);
        FifaModWriter.Write(BuildDocument(dbBytes, target, options), fs);
    }

    public static void ExportToFile(DbDocument db, DbCollectorTarget target,
        string outPath, DbModExportOptions? options = null)
        => ExportToFile(db.Save(), target, outPath, options);

    /// <summary>
    /// Hashes 16 bytes, the name hash followed by the size, each written in the platform's byte
    /// order, and keeps the first 16 of the 20 SHA-1 bytes as the Guid. Both values fit their
    /// spans, so the ignored TryWriteBytes results are always true.
    /// </summary>
    private static Guid CreateDeterministicGuid(ulong nameHash, long size) {
        Span<byte> tmp = stackalloc byte[16];
        BitConverter.TryWriteBytes(tmp, nameHash);
        BitConverter.TryWriteBytes(tmp.Slice(8), size);
        Span<byte> sha = stackalloc byte[20];
        SHA1.HashData(tmp, sha);
        return new Guid(sha.Slice(0, 16));
    }
}
