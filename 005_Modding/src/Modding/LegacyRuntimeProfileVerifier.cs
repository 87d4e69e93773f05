/*
 * Builds, rechecks and reuses a JSON proof that a fixed list of contract files in the prepared
 * patch data comes from the selected mods and is served by exactly the expected chunk-file
 * manifests. TryCreate matches each contract name to a mod chunk and checks its payload, then
 * calls VerifyFinal, which rereads the TOC and CAS data under Patch and checks the active
 * collector assets before the proof is written atomically. VerifyExisting and TryBootstrapFinal
 * recheck an existing proof or rebuild one from the final state without mods. WriteTicket hashes
 * the proof and mods.json into a launch ticket, so a proof file must already exist.
 */
using Sdk;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Hash;
using Sdk.Managers;
using Sdk.Assets;
using System.Text.Json;
using System.Security.Cryptography;

namespace Modding;

internal static class LegacyRuntimeProfileVerifier
{
    /// <summary>
    /// The proof must carry exactly this set of manifest ids, because VerifyFinal compares them
    /// with SetEquals.
    /// </summary>
    private static readonly List<Guid> PublicManifestIds = new() {
        new("d8606851-d733-963a-b0a9-d815188dedb5"),
        new("510e9580-ba1d-03b6-22d9-f7960c7b796d"),
        new("6efb0577-e048-892a-22da-39b172653395"),
    };
    /// <summary>
    /// Maps each collector asset name to the manifest id it must reference. VerifyActiveCollectors
    /// requires each name to be found exactly once.
    /// </summary>
    private static readonly Dictionary<string, Guid> PublicCollectors = new(StringComparer.OrdinalIgnoreCase) {
        ["core/chunkfiles/launch/cfc_gm_launch"] = PublicManifestIds[0],
        ["core/chunkfiles/cfc_gamemodes"] = PublicManifestIds[1],
        ["core/chunkfiles/chunkfilecollector"] = PublicManifestIds[2],
    };

    /// <summary>
    /// Returns false for the wrong game type, a null factory, no mods, a mod for another game, an
    /// unlisted file under the compdata prefix, a missing contract file, or a missing or different
    /// collector manifest. It throws when the mod payloads pass but the final data does not. The
    /// finally deletes the proof and ticket on any non-success path, including exceptions.
    /// </summary>
    internal static bool TryCreate(FileSystem fs, Sdk.Games.GameInfo game, string root, IReadOnlyList<Mod> mods, Func<string, Stream> sourceFactory)
    {
        string output = Path.Combine(root, "Patch", "fet27-runtime-profile-v1.json");
        bool ok = false;
        try {
            if (game is not Sdk.Games.FC27GameInfo || sourceFactory is null || mods.Count == 0) return false;
            // Keys contract entries by the lowercase 64-bit FNV hash of prefix plus relative name.
            // This is the same key as a chunk's LegacyFileNameHash and a manifest record's
            // NameHash. ToDictionary throws if two names hash alike.
            var expected = LegacyRuntimeProfileContract.Files.ToDictionary(x => FnvHash.HashString64Lower("dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/" + x.RelativeName));
            var sources = new Dictionary<ulong, (Mod Mod, ChunkIndexEntry Entry)>();
            var manifests = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in mods) {
                if (mod.GameName != "FC27") return false;
                // When several mods declare the same collector, the last mod in the list wins.
                if (mod.ChunkFileManifestsByCollector is not null) foreach (var target in mod.ChunkFileManifestsByCollector) manifests[target.Key] = target.Value.ManifestChunkId;
                foreach (var entry in mod.Chunks) {
                    // Any extra file under the compdata prefix that is not in the contract rejects
                    // the whole selection.
                    if ((entry.LegacyFileName ?? "").StartsWith("dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/", StringComparison.OrdinalIgnoreCase) && !expected.ContainsKey(entry.LegacyFileNameHash)) return false;
                    // A later mod replaces an earlier one's chunk for the same name hash.
                    if (expected.ContainsKey(entry.LegacyFileNameHash)) sources[entry.LegacyFileNameHash] = (mod, entry);
                }
            }
            // Because sources only ever holds contract keys, equal counts mean every contract file
            // has a source.
            if (sources.Count != expected.Count || manifests.Count == 0) return false;
            // The proof ties itself to the file-system head, the executable changelist and the
            // mods.json hash. A missing mods.json throws here, and the finally then cleans up.
            var proof = new Proof { GameHead = fs.Head, ExeChangelist = fs.ExeChangelist, ModsJsonSha256 = LegacyRuntimeProfileContract.Sha(File.ReadAllBytes(Path.Combine(root, "Patch", "mods.json"))), ManifestIds = new(PublicManifestIds) };
            // Each public collector must be declared with its exact id. Extra collectors are
            // allowed.
            if (PublicCollectors.Any(x => !manifests.TryGetValue(x.Key, out var id) || id != x.Value)) return false;
            foreach (var pair in expected) {
                var source = sources[pair.Key];
                var payload = ReadSource(source.Mod.FilePath, source.Entry.Common, sourceFactory);
                if (!LegacyRuntimeProfileContract.Matches(pair.Value, payload)) return false;
                proof.Files.Add(new FileProof { RelativeName = pair.Value.RelativeName, NameHash = pair.Key, ChunkId = source.Entry.Id });
            }
            // The source payloads already matched, so a mismatch on disk is reported as an
            // exception rather than as false.
            if (!VerifyFinal(fs, game, root, proof)) throw new InvalidDataException("Prepared public-v1 runtime data differs from its authenticated source.");
            // ok is set only after the write, so a failed write still deletes any leftover proof
            // and ticket.
            WriteAtomic(output, JsonSerializer.SerializeToUtf8Bytes(proof));
            ok = true;
            return true;
        }
        finally { if (!ok) { TryDelete(output); TryDelete(Path.Combine(root, "Patch", "fet27-runtime-launch-ticket-v1.bin")); } }
    }

    /// <summary>
    /// Returns false only when no proof file exists. Any other failure deletes the ticket and
    /// rethrows it wrapped in InvalidDataException. The 128 KiB cap is checked before
    /// deserializing.
    /// </summary>
    internal static bool VerifyExisting(FileSystem fs, Sdk.Games.GameInfo game, string root)
    {
        string proofPath = Path.Combine(root, "Patch", "fet27-runtime-profile-v1.json");
        if (!File.Exists(proofPath)) return false;
        try { if (new FileInfo(proofPath).Length > 128 * 1024) throw new InvalidDataException("Oversized runtime proof"); var proof = JsonSerializer.Deserialize<Proof>(File.ReadAllBytes(proofPath)); if (proof is null || !VerifyFinal(fs, game, root, proof)) throw new InvalidDataException("Runtime proof does not match final ModData"); return true; }
        catch (Exception ex) { TryDelete(Path.Combine(root, "Patch", "fet27-runtime-launch-ticket-v1.bin")); throw new InvalidDataException("Prepared v1 runtime proof is stale or incomplete. Rebuild the selected mods. " + ex.Message, ex); }
    }

    /// <summary>
    /// If a proof exists, this defers to VerifyExisting, which can throw. Otherwise it rebuilds the
    /// proof from the final manifests alone. Each contract file must appear in exactly one record,
    /// and IO, data or argument exceptions return false.
    /// </summary>
    internal static bool TryBootstrapFinal(FileSystem fs, Sdk.Games.GameInfo game, string root)
    {
        string proofPath = Path.Combine(root, "Patch", "fet27-runtime-profile-v1.json");
        if (File.Exists(proofPath)) return VerifyExisting(fs, game, root);
        if (game is not Sdk.Games.FC27GameInfo) return false;
        try {
            var proof = new Proof { GameHead = fs.Head, ExeChangelist = fs.ExeChangelist, ModsJsonSha256 = LegacyRuntimeProfileContract.Sha(File.ReadAllBytes(Path.Combine(root, "Patch", "mods.json"))), ManifestIds = new(PublicManifestIds) };
            var final = ReadFinalState(fs, game, root, proof.ManifestIds);
            foreach (var expected in LegacyRuntimeProfileContract.Files) {
                ulong hash = FnvHash.HashString64Lower("dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/" + expected.RelativeName);
                if (!final.Records.TryGetValue(hash, out var refs) || refs.Count != 1) return false;
                proof.Files.Add(new FileProof { RelativeName = expected.RelativeName, NameHash = hash, ChunkId = refs[0].ChunkId });
            }
            if (!VerifyFinal(fs, game, root, proof)) return false;
            WriteAtomic(proofPath, JsonSerializer.SerializeToUtf8Bytes(proof));
            return true;
        }
        catch (IOException) { return false; }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// The ticket binds the current UTC time to SHA-256 digests of the proof bytes and mods.json.
    /// It does not verify the proof, and it throws if either file is missing.
    /// </summary>
    internal static void WriteTicket(string root)
    {
        byte[] proof = File.ReadAllBytes(Path.Combine(root, "Patch", "fet27-runtime-profile-v1.json"));
        byte[] mods = File.ReadAllBytes(Path.Combine(root, "Patch", "mods.json"));
        WriteAtomic(Path.Combine(root, "Patch", "fet27-runtime-launch-ticket-v1.bin"), LegacyRuntimeProfileContract.Ticket(DateTime.UtcNow, SHA256.HashData(proof), SHA256.HashData(mods)));
    }
    internal static void RemoveTicket(string root) => TryDelete(Path.Combine(root, "Patch", "fet27-runtime-launch-ticket-v1.bin"));

    /// <summary>
    /// Cheap structural checks run first, then the mods.json hash, then per-file reads. Each file
    /// needs a contract name (compared case-sensitively), a recomputed hash, exactly one manifest
    /// record with the same chunk id, a TOC entry for that chunk, and a payload under 2 MiB that
    /// Matches the contract.
    /// </summary>
    private static bool VerifyFinal(FileSystem fs, Sdk.Games.GameInfo game, string root, Proof proof)
    {
        // The Distinct checks reject duplicate entries, such as two names that differ only in
        // case.
        if (game is not Sdk.Games.FC27GameInfo || proof.Version != 1 || proof.Identity != "public-v1-compdata-20261028" || proof.GameHead != fs.Head || proof.ExeChangelist != fs.ExeChangelist || proof.Files.Count != LegacyRuntimeProfileContract.Files.Length || proof.Files.Select(x => x.RelativeName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != proof.Files.Count || proof.Files.Select(x => x.NameHash).Distinct().Count() != proof.Files.Count
            || proof.ManifestIds.Count is < 1 or > 256 || proof.ManifestIds.Contains(Guid.Empty) || proof.ManifestIds.Distinct().Count() != proof.ManifestIds.Count
            || !proof.ManifestIds.ToHashSet().SetEquals(PublicManifestIds) || LegacyRuntimeProfileContract.Sha(File.ReadAllBytes(Path.Combine(root, "Patch", "mods.json"))) != proof.ModsJsonSha256) return false;
        var expected = LegacyRuntimeProfileContract.Files.ToDictionary(x => x.RelativeName, StringComparer.Ordinal);
        var final = ReadFinalState(fs, game, root, proof.ManifestIds);
        foreach (var item in proof.Files) {
            // Bundles maps a chunk id to the first TOC listing it, so the chunk's CAS location
            // comes from that TOC.
            if (!expected.TryGetValue(item.RelativeName, out var x) || item.NameHash != FnvHash.HashString64Lower("dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/" + x.RelativeName) || item.ChunkId == Guid.Empty || !final.Records.TryGetValue(item.NameHash, out var refs) || refs.Count != 1 || refs[0].ChunkId != item.ChunkId || !final.Bundles.TryGetValue(item.ChunkId, out var bundle) || !bundle.Chunks.TryGetValue(item.ChunkId, out var chunk)) return false;
            byte[] actual = ReadCas(fs, root, chunk.InstallChunkPersistentIndex, chunk.CasFileNumber, chunk.InPatch, chunk.Offset, chunk.Size, 2 * 1024 * 1024);
            if (!LegacyRuntimeProfileContract.Matches(x, actual)) return false;
        }
        // The collector scan runs last, after every file has passed.
        return VerifyActiveCollectors(fs, game, root);
    }

    /// <summary>
    /// Reads the bundle manifest of every inline bundle in every TOC, pairs each EBX name with the
    /// bundle entry at the same index, and for collector names reads Manifest.ChunkId from the
    /// partition's primary instance by reflection. Each collector must appear exactly once across
    /// all bundles, with its expected id.
    /// </summary>
    private static bool VerifyActiveCollectors(FileSystem fs, Sdk.Games.GameInfo game, string root)
    {
        var seen = PublicCollectors.Keys.ToDictionary(x => x, _ => 0, StringComparer.OrdinalIgnoreCase);
        foreach (string toc in Directory.EnumerateFiles(Path.Combine(root, "Patch", "Win32"), "*.toc", SearchOption.AllDirectories)) using (var tocStream = File.OpenRead(toc)) foreach (var bundle in Sdk.SuperBundles.Toc.MutableSuperBundleTocReader.Read(tocStream, game).InlineReadBundles.Values) {
            string path = CasPath(fs, root, bundle.InstallChunkPersistentIndex, bundle.CasFileNumber, bundle.InPatch);
            uint size = bundle.ManifestSize;
            // Bundles with a manifest size out of range or a missing CAS file are skipped, not
            // treated as failures.
            if (size < 4 || size > 16 * 1024 * 1024 || !File.Exists(path)) continue;
            byte[] whole = new byte[checked((int)bundle.ManifestSize)];
            // A manifest slice that runs past the end of the CAS file fails the check.
            using (var cas = File.OpenRead(path)) { if ((long)bundle.ManifestOffset + whole.Length > cas.Length) return false; cas.Position = (long)bundle.ManifestOffset; cas.ReadExactly(whole); }
            // The first 4 bytes of the manifest slice are skipped before parsing.
            string[] names = Sdk.BundleManifests.BundleManifestReader.Read(whole.AsSpan(4), false).EbxEntries.Select(x => ((AssetEntry)x).Name).ToArray();
            // Names are matched to entries by index, so having more names than entries fails.
            if (names.Length > bundle.Entries.Count) return false;
            for (int i = 0; i < names.Length; i++) {
                if (!PublicCollectors.TryGetValue(names[i], out var expected)) continue;
                var item = bundle.Entries[i];
                using var ms = new MemoryStream(ReadCas(fs, root, item.InstallChunkPersistentIndex, item.CasFileNumber, item.InPatch, item.Offset, item.Size, 2 * 1024 * 1024), false);
                using var reader = BaseEbxPartitionReader.CreateReader(ms, fs, game.FrostbiteVersion);
                var asset = reader.ReadPartition<EbxPartition>().PrimaryInstance;
                // If either property is missing, the value is null and the id check below fails.
                object? manifest = asset.GetType().GetProperty("Manifest")?.GetValue(asset);
                object? id = manifest?.GetType().GetProperty("ChunkId")?.GetValue(manifest);
                if (id is not Guid actual || actual != expected) return false;
                // A second copy of the same collector fails, even when its id is correct.
                if (++seen[names[i]] != 1) return false;
            }
        }
        return seen.Values.All(x => x == 1);
    }

    /// <summary>
    /// Returns manifest records for contract name hashes only, and maps each chunk id to the first
    /// TOC containing it (TryAdd keeps the first). Each manifest is read once, from the first TOC
    /// listing it, with a 16 MiB cap. A manifest found in no TOC adds no records, so the callers'
    /// lookups then fail.
    /// </summary>
    private static (Dictionary<ulong, List<Sdk.ChunkFile.ChunkFileRecord>> Records, Dictionary<Guid, Sdk.SuperBundles.Toc.MutableSuperBundleToc> Bundles) ReadFinalState(FileSystem fs, Sdk.Games.GameInfo game, string root, List<Guid> manifestIds)
    {
        var wanted = LegacyRuntimeProfileContract.Files.Select(x => FnvHash.HashString64Lower("dlc/dlc_FootballCompEng/dlc/FootballCompEng/data/compdata/" + x.RelativeName)).ToHashSet();
        var found = new Dictionary<ulong, List<Sdk.ChunkFile.ChunkFileRecord>>();
        var owners = new Dictionary<Guid, Sdk.SuperBundles.Toc.MutableSuperBundleToc>();
        var read = new HashSet<Guid>();
        foreach (string toc in Directory.EnumerateFiles(Path.Combine(root, "Patch", "Win32"), "*.toc", SearchOption.AllDirectories)) using (var tocStream = File.OpenRead(toc)) {
            var container = Sdk.SuperBundles.Toc.MutableSuperBundleTocReader.Read(tocStream, game);
            foreach (Guid id in container.Chunks.Keys) owners.TryAdd(id, container);
            foreach (Guid manifestId in manifestIds) if (container.Chunks.TryGetValue(manifestId, out var manifest) && read.Add(manifestId)) using (var mms = new MemoryStream(ReadCas(fs, root, manifest.InstallChunkPersistentIndex, manifest.CasFileNumber, manifest.InPatch, manifest.Offset, manifest.Size, 16 * 1024 * 1024), false)) foreach (var rec in Sdk.ChunkFile.ChunkFileManifestReader.Read(mms, game).Records) if (wanted.Contains(rec.NameHash)) { if (!found.TryGetValue(rec.NameHash, out var refs)) found[rec.NameHash] = refs = new(); refs.Add(rec); }
        }
        return (found, owners);
    }
    /// <summary>
    /// Checks that the offset is non-negative, the length is between 1 byte and 2 MiB, the stream
    /// can seek, and the slice fits inside it. The decoded payload is capped at 2 MiB too.
    /// </summary>
    private static byte[] ReadSource(string path, CommonIndex index, Func<string, Stream> factory) { if (index.FileOffset < 0 || index.Length <= 0 || index.Length > 2 * 1024 * 1024) throw new InvalidDataException("Runtime source bounds"); using var fs = factory(path); if (!fs.CanSeek || index.FileOffset > fs.Length - index.Length) throw new InvalidDataException("Truncated runtime source"); fs.Position = index.FileOffset; byte[] wire = new byte[index.Length]; fs.ReadExactly(wire); using var payload = ResourceManager.GetResourceData(wire); if (payload.Length > 2 * 1024 * 1024) throw new InvalidDataException("Oversized runtime source"); return payload.ToArray(); }
    /// <summary>
    /// Zero or oversized sizes throw, and the slice must lie inside the CAS file. The decoded
    /// output is held to the same maximum.
    /// </summary>
    internal static byte[] ReadCas(FileSystem fs, string root, uint catalog, byte cas, bool patch, uint offset, uint size, int maximum) { if (size == 0 || size > maximum) throw new InvalidDataException("Runtime CAS bounds"); string path = CasPath(fs, root, catalog, cas, patch); if (!File.Exists(path) || (long)offset + size > new FileInfo(path).Length) throw new InvalidDataException("Missing runtime CAS slice"); using var payload = ResourceManager.GetResourceData(path, offset, size, true, 0, (int)size); if (payload.Length > maximum) throw new InvalidDataException("Oversized runtime CAS output"); return payload.ToArray(); }
    /// <summary>
    /// Takes the catalog folder name from fs.Catalogs by index and formats the CAS number to two
    /// digits, so 5 becomes cas_05.cas. It throws if the full path resolves outside root, for
    /// example through a catalog name containing "..". The prefix comparison ignores case.
    /// </summary>
    internal static string CasPath(FileSystem fs, string root, uint catalog, byte cas, bool patch) { string baseRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string value = Path.GetFullPath(Path.Combine(root, patch ? "Patch" : "Data", "Win32", fs.Catalogs[catalog], $"cas_{cas:D2}.cas")); if (!value.StartsWith(baseRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Runtime CAS escapes ModData"); return value; }
    /// <summary>
    /// Writes to a uniquely named temp file, then moves it over the target. After a successful
    /// move, the delete in finally does nothing; after a failed move, it removes the temp file.
    /// </summary>
    private static void WriteAtomic(string path, byte[] data) { string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllBytes(temp, data); File.Move(temp, path, true); } finally { TryDelete(temp); } }
    /// <summary>
    /// Errors are swallowed so that cleanup never hides the original outcome.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    private sealed class FileProof { public string RelativeName { get; set; } = ""; public ulong NameHash { get; set; } public Guid ChunkId { get; set; } }
    /// <summary>
    /// The initializers supply the version and identity that VerifyFinal requires, and
    /// deserializing a proof that omits them keeps these defaults.
    /// </summary>
    private sealed class Proof { public int Version { get; set; } = 1; public string Identity { get; set; } = "public-v1-compdata-20261028"; public uint GameHead { get; set; } public uint ExeChangelist { get; set; } public string ModsJsonSha256 { get; set; } = ""; public List<Guid> ManifestIds { get; set; } = new(); public List<FileProof> Files { get; set; } = new(); }
}
