using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Serilog;

namespace Sdk.Games;

/// <summary>
/// Finds the Live Editor install under HKLM. Autorun folders are cached per registry name for the
/// process lifetime, and a first value is never replaced.
/// </summary>
public static class LiveEditorLocator
{
    private static readonly ConcurrentDictionary<string, string> _autorunFolderCache = new ConcurrentDictionary<string, string>();

    public static string FindInstallation(GameInfo gameInfo)
    {
        ArgumentNullException.ThrowIfNull(gameInfo);

        // DataVersion values are compared as integers. Editions at or above 20240920 keep their
        // values directly on the editor key, while older ones use a "Dir" subkey.
        string registryKeyName = (int)gameInfo.DataVersion >= 20240920
             ? $@"SOFTWARE\Live Editor\{gameInfo.LiveEditorRegistryName}"
             : $@"SOFTWARE\Live Editor\{gameInfo.LiveEditorRegistryName}\Dir";

        using RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyName);

        // A missing key returns an empty string rather than null. Callers such as IsRunning test
        // for emptiness.
        if (key == null)
        {
            Log.Information($"Live Editor Registry path does not exist: {registryKeyName}");
            return string.Empty;
        }
        else if (gameInfo.LiveEditorHasAutorun)
        {
            // TryAdd keeps any earlier entry, so a folder already cached by FindAutorunFolder is
            // not overwritten.
            _autorunFolderCache.TryAdd(gameInfo.LiveEditorRegistryName, ResolveAutorunFolder(gameInfo, key));
        }

        // The value name follows the same cutoff. Older versions read "Dir" inside the "Dir"
        // subkey, and newer ones read "Install Dir".
        string valueName = (int)gameInfo.DataVersion < 20240920
            ? "Dir"
            : "Install Dir";

        // A non-string registry value would throw on this cast instead of returning empty.
        string path = (string)key.GetValue(valueName);
        if (path == null)
        {
            Log.Information($"Live Editor Registry path exists but has no {valueName} value.");
            return string.Empty;
        }

        // This returns the launcher executable path, not the folder. IsRunning takes its directory
        // back.
        return Path.Combine(path, "Launcher.exe");
    }

    public static string FindAutorunFolder(GameInfo gameInfo)
    {
        ArgumentNullException.ThrowIfNull(gameInfo);

        // The factory may run more than once under concurrent calls, but only one result is
        // stored. Registry errors fall back to the default folder instead of throwing.
        return _autorunFolderCache.GetOrAdd(gameInfo.LiveEditorRegistryName, _ =>
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Live Editor\{gameInfo.LiveEditorRegistryName}");
                // OpenSubKey can return null, and ResolveAutorunFolder accepts a null key and uses
                // the fallback.
                return ResolveAutorunFolder(gameInfo, key);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Failed to read Live Editor 'Mods Dir' from the registry; using fallback autorun path.");
                return FallbackAutorunFolder(gameInfo);
            }
        });
    }

    private static string ResolveAutorunFolder(GameInfo gameInfo, RegistryKey key)
    {
        // A missing, non-string, empty or whitespace "Mods Dir" all lead to the fallback.
        if (key?.GetValue("Mods Dir") is string modsDir && !string.IsNullOrWhiteSpace(modsDir))
        {
            return Path.Combine(modsDir, "autorun");
        }

        Log.Information($"Live Editor 'Mods Dir' not found for {gameInfo.LiveEditorRegistryName}; using fallback autorun path.");
        return FallbackAutorunFolder(gameInfo);
    }

    private static string FallbackAutorunFolder(GameInfo gameInfo)
    {
        // For example, "FC 25" gives C:\FC 25 Live Editor\lua\autorun.
        return $@"C:\{gameInfo.LiveEditorRegistryName} Live Editor\lua\autorun";
    }

    public static bool IsRunning(GameInfo gameInfo)
    {
        string installPath = FindInstallation(gameInfo);
        // With no install found there is no directory to match, so the editor is reported as not
        // running.
        if (string.IsNullOrEmpty(installPath)) { return false; }

        string dir = Path.GetDirectoryName(installPath)!;
        // This matches any process named Launcher, then filters by executable path prefix.
        var processes = Process.GetProcessesByName("Launcher");
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    // Reading MainModule can throw, for example on other-bitness or protected
                    // processes. Such processes are logged and skipped rather than failing the
                    // check.
                    if (process.MainModule?.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase) == true) { return true; }
                }
                catch (Exception ex)
                {
                    Log.Information(ex, $"Could not read MainModule for process {process.Id}; skipping.");
                }
            }

            return false;
        }
        finally
        {
            // Every Process from GetProcessesByName is disposed, including on an early return.
            foreach (var process in processes) { process.Dispose(); }
        }
    }
}
