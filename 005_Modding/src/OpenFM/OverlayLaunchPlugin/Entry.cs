/*
 * Launches the game process for FC27 games after checking prepared mod data, and logs each
 * decision. RegisterMods keeps each executor's mod list in a weak table, so Launch can rebuild
 * proofs from source when none verify. WrapPrepared runs after a successful prepare step and
 * creates the overlay and legacy profile data. Launch picks a root folder, verifies or recreates
 * both results, and writes a short-lived ticket when the overlay value passes
 * OverlayRangeContract. It then passes the same value to the child process through an environment
 * variable.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Modding;
using Sdk;
using Sdk.Games;

namespace OpenFM.OverlayLaunchPlugin;

public static class Entry
{
    /// <summary>
    /// The entry lives only as long as its executor; AddOrUpdate replaces any earlier list for the
    /// same executor.
    /// </summary>
    private static readonly ConditionalWeakTable<ModExecutor, SourceMods> Pending = new();
    private sealed class SourceMods(IReadOnlyList<Mod> mods) { public IReadOnlyList<Mod> Mods { get; } = mods; }

    public static void RegisterMods(ModExecutor executor, IReadOnlyList<Mod> mods)
    {
        // Other games store nothing, so Launch finds no pending mods for them.
        if (executor.GameInfo is FC27GameInfo) Pending.AddOrUpdate(executor, new SourceMods(mods));
    }

    public static async Task<int> WrapPrepared(Task<int> task, ModExecutor executor, IReadOnlyList<Mod> mods)
    {
        // Only a zero result triggers data creation; the result is returned unchanged either way.
        var result = await task.ConfigureAwait(false);
        if (result == 0 && executor.GameInfo is FC27GameInfo)
        {
            var fileSystem = FileSystem(executor);
            var preparedRoot = Path.Combine(fileSystem.BasePath, ModDataName(executor));
            // The return value is discarded here; Launch checks the written data again with
            // TryVerifyExisting.
            OverlayPreparedDataVerifier.TryCreate(
                fileSystem, executor.GameInfo, preparedRoot, mods, RouteProbe(executor), executor.SourceStreamFactory);
            var exactProfile = LegacyRuntimeProfileVerifier.TryCreate(
                fileSystem, executor.GameInfo, preparedRoot, mods, executor.SourceStreamFactory);
            Trace(executor, "runtime-prepared=" + (exactProfile ? "legacy-v1" : "expanded-v2"));
        }
        return result;
    }

    public static bool Launch(ModExecutor executor, string processName, string args)
    {
        // Returns false without starting anything for any game info other than FC27GameInfo.
        if (executor.GameInfo is not FC27GameInfo) return false;
        var fileSystem = FileSystem(executor);
        var preparedRoot = Path.Combine(fileSystem.BasePath, ModDataName(executor));
        var activePatch = Path.Combine(fileSystem.BasePath, "Patch", "mods.json");
        var preparedPatch = Path.Combine(preparedRoot, "Patch", "mods.json");
        // If <BasePath>/<mod data name>/Patch/mods.json exists, the prepared folder becomes root;
        // otherwise BasePath itself is used.
        var root = File.Exists(preparedPatch) ? preparedRoot : fileSystem.BasePath;
        var probe = RouteProbe(executor);
        Trace(executor, $"launch root={root} preparedMods={File.Exists(preparedPatch)} activeMods={File.Exists(activePatch)} probe={File.Exists(probe)}");
        var verified = OverlayPreparedDataVerifier.TryVerifyExisting(
            fileSystem, executor.GameInfo, root, probe);
        Trace(executor, "verified-existing=" + (verified ?? "none"));
        Trace(executor, "verified-cache=" + OverlayPreparedDataVerifier.LastCacheResult);
        // A proof file that does not verify is treated as stale, and launch stops instead of
        // rebuilding from source.
        if (verified == null && File.Exists(Path.Combine(
                root, "Patch", "fet27-overlay-slot31-proof.json")))
            throw new InvalidDataException(
                "Prepared scoreboard proof is stale or incomplete. Rebuild the selected mods.");
        if (verified == null && Pending.TryGetValue(executor, out var pending))
        {
            verified = OverlayPreparedDataVerifier.TryCreate(
                fileSystem, executor.GameInfo, root, pending.Mods, probe,
                executor.SourceStreamFactory);
            Trace(executor, "verified-source=" + (verified ?? "none"));
        }
        // The legacy profile is tried in order: existing data, then creation from pending mods,
        // then the final bootstrap.
        var exactLegacy = LegacyRuntimeProfileVerifier.VerifyExisting(
            fileSystem, executor.GameInfo, root);
        if (!exactLegacy && Pending.TryGetValue(executor, out var legacyPending))
            exactLegacy = LegacyRuntimeProfileVerifier.TryCreate(
                fileSystem, executor.GameInfo, root, legacyPending.Mods,
                executor.SourceStreamFactory);
        if (!exactLegacy)
            exactLegacy = LegacyRuntimeProfileVerifier.TryBootstrapFinal(
                fileSystem, executor.GameInfo, root);
        // Any old legacy ticket is removed first, so one exists only when this launch confirmed
        // the profile.
        LegacyRuntimeProfileVerifier.RemoveTicket(root);
        if (exactLegacy) LegacyRuntimeProfileVerifier.WriteTicket(root);
        Trace(executor, "runtime-profile=" + (exactLegacy ? "legacy-v1" : "expanded-v2"));
        var ticket = Path.Combine(root, "Patch", "fet27-overlay-launch-ticket-v1.bin");
        // For example, "45" passes and is written as the integer 45, while "7" or "100" fails and
        // any old ticket is deleted.
        if (OverlayRangeContract.IsSupported(verified))
        {
            // The SHA-256 of the proof file ties the ticket to that exact proof content.
            var proof = SHA256.HashData(File.ReadAllBytes(Path.Combine(
                root, "Patch", "fet27-overlay-slot31-proof.json")));
            // The ticket is written to a unique temp file and then moved over the ticket path, so
            // it is never written in place; finally removes any leftover temp file.
            var temp = ticket + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = File.Create(temp))
                using (var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, false))
                {
                    // Layout: 16 ASCII bytes, a 4-byte little-endian int, an 8-byte UTC FILETIME
                    // three minutes ahead, and the 32-byte hash, 60 bytes in all.
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("FET27-TICKET-001"));
                    writer.Write(int.Parse(verified));
                    writer.Write((DateTime.UtcNow + TimeSpan.FromMinutes(3)).ToFileTimeUtc());
                    writer.Write(proof);
                }
                File.Move(temp, ticket, true);
                Trace(executor, "ticket-written=" + verified);
            }
            finally { try { File.Delete(temp); } catch { } }
        }
        else
        {
            try { File.Delete(ticket); } catch { }
        }
        // Disposing the Process object in finally only releases the handle; the started child
        // keeps running.
        var process = new Process { StartInfo = CreateStartInfo(processName, args, verified) };
        try
        {
            Trace(executor, "child-maxset=" + (verified ?? "vanilla"));
            // If Start fails, both tickets are removed so no stale ticket remains, and the
            // exception is rethrown.
            try { process.Start(); }
            catch
            {
                try { File.Delete(ticket); } catch { }
                LegacyRuntimeProfileVerifier.RemoveTicket(root);
                throw;
            }
            return true;
        }
        finally { process?.Dispose(); }
    }

    public static ProcessStartInfo CreateStartInfo(string processName, string args, string verified)
    {
        var startInfo = new ProcessStartInfo(processName)
        { WorkingDirectory = Path.GetDirectoryName(processName) ?? "",
          Arguments = args ?? "", UseShellExecute = false, CreateNoWindow = true };
        // The environment starts as a copy of this process's own, so both variables are cleared;
        // FET27_COMPDATA_LAYOUT is never set here.
        startInfo.Environment.Remove("FET27_OVERLAY_MAXSET");
        startInfo.Environment.Remove("FET27_COMPDATA_LAYOUT");
        // A true result from IsSupported implies non-null through NotNullWhen, so the ! only
        // satisfies the compiler.
        if (OverlayRangeContract.IsSupported(verified)) startInfo.Environment["FET27_OVERLAY_MAXSET"] = verified!;
        return startInfo;
    }

    /// <summary>
    /// Reads ModExecutor's private _fs field by reflection and throws MissingFieldException if it
    /// is absent or null.
    /// </summary>
    private static FileSystem FileSystem(ModExecutor e)
        => (FileSystem)(typeof(ModExecutor).GetField("_fs", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(e)
            ?? throw new MissingFieldException("ModExecutor._fs"));

    private static string ModDataName(ModExecutor e)
        => (string)(typeof(ModExecutor).GetField("_modDataPath", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(e)
            ?? throw new MissingFieldException("ModExecutor._modDataPath"));

    /// <summary>
    /// Launch logs whether this file exists and hands the path to the overlay verifier.
    /// </summary>
    private static string RouteProbe(ModExecutor e)
        => Path.Combine(
            e.AppBaseDirectory, "Tools", "OverlayRouteProbe", "probe_fc27_clone.exe");

    private static void Trace(ModExecutor e, string message)
    {
        // Logging failures are swallowed so tracing cannot interrupt a launch; each line carries a
        // round-trip UTC timestamp.
        try
        {
            var dir = Path.Combine(e.AppBaseDirectory, "Logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "overlay-launch.txt"),
                $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
