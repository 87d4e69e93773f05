/*
 * Proves which scoreboard overlay range a prepared FC27 folder may start with. TryCreate merges the
 * overlay registries of the source mods (OverlayRegistryMerger), takes the highest claimed slot as
 * the range, and writes Patch/fet27-overlay-slot31-proof.json binding that range and its routes to
 * the game head, the exe changelist, Patch/mods.json, the merged registry and the route probe
 * build. TryVerifyExisting accepts a proof only while all of these still match. Results are kept
 * per proof so a repeated launch skips the re-read; LastCacheResult tells what the last lookup did.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Sdk;
using Sdk.Assets;
using Sdk.Games;

namespace Modding;

internal static class OverlayPreparedDataVerifier
{
    internal const string ProofName = "fet27-overlay-slot31-proof.json";
    private const string Identity = "overlay-slot31-v1";

    private static readonly ConcurrentDictionary<string, string> Verified = new(StringComparer.Ordinal);

    /// <summary>"hit", "miss", "stale" or "none" (no proof), for the last TryVerifyExisting.</summary>
    internal static string LastCacheResult { get; private set; } = "none";

    /// <summary>
    /// Builds and writes the proof from the source mods; returns the range, or null (with no proof
    /// left behind) when the mods claim no supported range or their registries do not merge.
    /// </summary>
    internal static string? TryCreate(FileSystem fs, GameInfo game, string root, IReadOnlyList<Mod> mods, string probePath, Func<string, Stream>? sourceFactory)
    {
        var output = ProofPath(root);
        string? range = null;
        try
        {
            if (game is not FC27GameInfo || mods.Count == 0)
                return null;
            var merged = OverlayRegistryMerger.Build(fs, game, mods, sourceFactory);
            if (merged is null || merged.Routes.Count == 0)
                return null;
            var candidate = merged.Routes.Max(route => route.Slot).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!OverlayRangeContract.IsSupported(candidate))
                return null;
            var proof = new Proof
            {
                GameHead = fs.Head,
                ExeChangelist = fs.ExeChangelist,
                ModsJsonSha256 = LegacyRuntimeProfileContract.Sha(File.ReadAllBytes(Path.Combine(root, "Patch", "mods.json"))),
                RegistrySha256 = LegacyRuntimeProfileContract.Sha(merged.Bytes),
                ProbeSha256 = ProbeSha(probePath),
                MaxSet = candidate,
                Routes = merged.Routes.Select(route => new RouteProof { Key = route.Key, Partition = route.Partition, Instance = route.Instance, Slot = route.Slot }).ToList(),
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(proof);
            var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, output, true);
            }
            finally { TryDelete(temp); }
            Verified[CacheKey(root, bytes)] = candidate;
            range = candidate;
            return range;
        }
        catch (InvalidDataException) { return null; }
        catch (IOException) { return null; }
        finally { if (range is null) TryDelete(output); }
    }

    /// <summary>
    /// Returns the proven range, or null when there is no proof or it no longer matches the folder.
    /// </summary>
    internal static string? TryVerifyExisting(FileSystem fs, GameInfo game, string root, string probePath)
    {
        var path = ProofPath(root);
        if (game is not FC27GameInfo || !File.Exists(path))
        {
            LastCacheResult = "none";
            return null;
        }
        try
        {
            if (new FileInfo(path).Length > 128 * 1024)
            {
                LastCacheResult = "stale";
                return null;
            }
            var bytes = File.ReadAllBytes(path);
            var proof = JsonSerializer.Deserialize<Proof>(bytes);
            if (proof is null || proof.Version != 1 || proof.Identity != Identity || proof.GameHead != fs.Head || proof.ExeChangelist != fs.ExeChangelist
                || proof.ModsJsonSha256 != LegacyRuntimeProfileContract.Sha(File.ReadAllBytes(Path.Combine(root, "Patch", "mods.json")))
                || proof.ProbeSha256 != ProbeSha(probePath)
                || proof.RegistrySha256 != PreparedRegistrySha(fs, game, root)
                || !OverlayRangeContract.IsSupported(proof.MaxSet) || proof.Routes.Count == 0
                || proof.Routes.Any(route => route.Slot is < 30 or > 99)
                || proof.Routes.Max(route => route.Slot).ToString(System.Globalization.CultureInfo.InvariantCulture) != proof.MaxSet)
            {
                LastCacheResult = "stale";
                return null;
            }
            var key = CacheKey(root, bytes);
            LastCacheResult = Verified.ContainsKey(key) ? "hit" : "miss";
            Verified[key] = proof.MaxSet;
            return proof.MaxSet;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            LastCacheResult = "stale";
            return null;
        }
    }

    /// <summary>
    /// SHA-256 of the registry EBX the prepared folder serves: patch TOCs are read before data TOCs,
    /// as the game loads them, and the first bundle listing the registry gives it; "" when none does.
    /// </summary>
    private static string PreparedRegistrySha(FileSystem fs, GameInfo game, string root)
    {
        foreach (var toc in new[] { "Patch", "Data" }.Select(part => Path.Combine(root, part, "Win32")).Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.toc", SearchOption.AllDirectories)))
        {
            using var tocStream = File.OpenRead(toc);
            foreach (var bundle in Sdk.SuperBundles.Toc.MutableSuperBundleTocReader.Read(tocStream, game).InlineReadBundles.Values)
            {
                var path = LegacyRuntimeProfileVerifier.CasPath(fs, root, bundle.InstallChunkPersistentIndex, bundle.CasFileNumber, bundle.InPatch);
                if (bundle.ManifestSize is < 4 or > 16 * 1024 * 1024 || !File.Exists(path))
                    continue;
                var manifest = new byte[bundle.ManifestSize];
                using (var cas = File.OpenRead(path))
                {
                    cas.Position = bundle.ManifestOffset;
                    cas.ReadExactly(manifest);
                }
                var names = Sdk.BundleManifests.BundleManifestReader.Read(manifest.AsSpan(4), false).EbxEntries.Select(entry => ((AssetEntry)entry).Name).ToList();
                var index = names.FindIndex(name => name.Equals(OverlayRegistryMerger.RegistryName, StringComparison.OrdinalIgnoreCase));
                if (index < 0 || index >= bundle.Entries.Count)
                    continue;
                var item = bundle.Entries[index];
                return LegacyRuntimeProfileContract.Sha(LegacyRuntimeProfileVerifier.ReadCas(fs, root, item.InstallChunkPersistentIndex, item.CasFileNumber, item.InPatch, item.Offset, item.Size, 16 * 1024 * 1024));
            }
        }
        return "";
    }

    private static string ProofPath(string root) => Path.Combine(root, "Patch", ProofName);

    private static string CacheKey(string root, byte[] proof) => Path.GetFullPath(root) + "|" + LegacyRuntimeProfileContract.Sha(proof);

    private static string ProbeSha(string probePath) => File.Exists(probePath) ? LegacyRuntimeProfileContract.Sha(File.ReadAllBytes(probePath)) : "";

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    private sealed class RouteProof { public string Key { get; set; } = ""; public Guid Partition { get; set; } public Guid Instance { get; set; } public int Slot { get; set; } }
    private sealed class Proof
    {
        public int Version { get; set; } = 1;
        public string Identity { get; set; } = OverlayPreparedDataVerifier.Identity;
        public uint GameHead { get; set; }
        public uint ExeChangelist { get; set; }
        public string ModsJsonSha256 { get; set; } = "";
        public string RegistrySha256 { get; set; } = "";
        public string ProbeSha256 { get; set; } = "";
        public string MaxSet { get; set; } = "";
        public List<RouteProof> Routes { get; set; } = new();
    }
}
