/*
 * The FC27 side of play and playset: checks that a pack is made for FC27, installs its mods into
 * the data folder through ModInstaller, and starts the game. While the game runs its output is fed
 * to a HandoffSession, which answers the host's handoff announcement; the session cleans up the
 * support file once the game has gone quiet.
 */
using System.Diagnostics;
using OpenFM.Cli.Handoff;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Core.LegacyDb;

namespace OpenFM.Cli;

public static class Fc27Backend
{
    public const string GameName = "FC27";

    public static void ValidatePack(OfmManifest manifest, ModSource source, IReadOnlyList<string> installOrder)
    {
        if (!manifest.GameName.Equals(GameName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{manifest.Name}' is a {manifest.GameName} pack, not an {GameName} pack.");
        foreach (var mod in installOrder)
            if (source.ReadIndex(mod) is { } index && !index.GameName.Equals(GameName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{Path.GetFileName(mod)} is a {index.GameName} mod, not an {GameName} mod.");
    }

    /// <summary>Mods whose install key is in <paramref name="tuFreeKeys"/> are left out of the game-version check.</summary>
    public static void Install(string gameDir, IReadOnlyList<string> installOrder, string outDir, Action<string> progress,
        ModSource source, bool ignoreVersion, DbMergeOptions dbMerge, IReadOnlySet<string>? tuFreeKeys = null)
    {
        if (tuFreeKeys is { Count: > 0 } && !ignoreVersion)
        {
            var bad = ModInstaller.FindVersionMismatches(gameDir, installOrder.Where(k => !tuFreeKeys.Contains(k)).ToList(), source);
            if (bad.Count > 0)
                throw new ModInstaller.ModVersionException(ModInstaller.GetGameVersion(gameDir), bad,
                    $"These mods were built for a different version than the installed game: {string.Join(", ", bad.Select(m => m.ModName))}");
            ignoreVersion = true;
        }
        ModInstaller.Install(gameDir, installOrder, outDir, progress, source, ignoreVersion, dbMerge);
    }

    public static int Launch(string gameDir, string data, string exe)
        => Launch(gameDir, data, exe, OperatingSystem.IsWindows() ? new WindowsHandoffIo() : null, VerifyProcesses);

    /// <summary>Starts the game with the data folder and returns its exit code. Without an
    /// <paramref name="io"/> the game's output is only passed through.</summary>
    internal static int Launch(string gameDir, string data, string exe, IHandoffIo? io, Func<HandoffOffer, bool> verify)
    {
        var path = Path.Combine(gameDir, exe);
        if (!File.Exists(path)) { Console.Error.WriteLine($"✗ game not found: {path}"); return 1; }
        var info = new ProcessStartInfo(path) { WorkingDirectory = gameDir, UseShellExecute = false, RedirectStandardOutput = true };
        info.ArgumentList.Add("-dataPath"); info.ArgumentList.Add(data);
        var started = DateTimeOffset.UtcNow;
        using var game = Process.Start(info)!;
        using var session = io is null ? null : new HandoffSession(started, () => DateTimeOffset.UtcNow, verify, () => game.HasExited, io);
        Console.WriteLine($"✓ {exe} started (pid {game.Id}).");
        for (string? line; (line = game.StandardOutput.ReadLine()) is not null;)
        {
            var result = session?.ProcessLine(line, confirmedReady: true) ?? HandoffResult.Invalid;
            if (result == HandoffResult.Invalid) Console.WriteLine(line);
            else Console.WriteLine($"  host handoff: {result} {session!.LastDiagnostic}".TrimEnd());
        }
        game.WaitForExit();
        foreach (var problem in session?.CleanupAfterQuiescence() ?? []) Console.Error.WriteLine($"  host handoff {problem}");
        return game.ExitCode;
    }

    /// <summary>Both processes named by the offer must still be the ones that started at the offered times.</summary>
    static bool VerifyProcesses(HandoffOffer offer)
    {
        foreach (var who in new[] { offer.Game, offer.Host })
            try { using var p = Process.GetProcessById(who.Pid); if (p.HasExited || p.StartTime.ToUniversalTime().ToFileTimeUtc() != who.CreatedFileTime) return false; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
        return true;
    }
}
