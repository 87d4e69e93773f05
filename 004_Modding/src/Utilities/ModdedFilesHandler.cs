/*
 * At launch, puts original game folders back in place of folders that a previous launch left
 * modded. It first looks for a named mutex held by ModDataHelper for this game and path; if one
 * exists, the user must confirm, and then every ModDataHelper process is killed. Each layer root
 * in Sdk.FileSystem.BuildLayerRootDirectories is then checked for the Modding.FET marker, and a
 * modded folder is moved into FIFAModData while its original_ folder takes its place. The method
 * returns true if it swaps at least one layer, and false if none is modded.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Modding.Utilities;

public static class ModdedFilesHandler
{
    /// <summary>
    /// Called at app launch. If a game layer folder holds modded data, swaps it
    /// with its <c>original_</c> backup folder.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S125:Sections of code should not be commented out", Justification = "Prolly flagging its own words")]
    public static bool HandleModdedGameFiles(string baseGamePath, string gameName)
    {
        if (IsModDataHelperOpen(gameName, baseGamePath))
        {
            Log.Information("Moddata helper is open");
            // Dispatcher.Invoke shows the box on the UI thread and waits for the answer, so this
            // method can be called from a worker thread.
            var result = Application.Current.Dispatcher.Invoke(() => MessageBox.Show(Application.Current.MainWindow,
                "ModDataHelper is open, indicating a launch is already taking place (like another instance of the tool). If this is the only current launch attempt, press Yes to continue",
                "Is this the only launch attempt?", MessageBoxButton.YesNo, MessageBoxImage.Question));

            if (result != MessageBoxResult.Yes)
                throw new InvalidOperationException("Another launch is taking place, cannot continue.");

            foreach (var process in Process.GetProcessesByName("ModDataHelper"))
            {
                try { process.Kill(); }
                catch (Exception ex) { Log.Warning(ex, "Failed to kill ModDataHelper process {ProcessId}.", process.Id); }
                finally { process.Dispose(); }
            }
        }

        var swapped = false;
        foreach (var layerRoot in Sdk.FileSystem.BuildLayerRootDirectories)
        {
            var originalInstall = Path.Combine(baseGamePath, "original_" + layerRoot);
            var gameInstall = Path.Combine(baseGamePath, layerRoot);

            // Heal an interrupted swap (live folder missing, backup present)
            if (!Directory.Exists(gameInstall) && Directory.Exists(originalInstall))
            {
                Log.Warning("Detected an interrupted {Layer} swap (live folder missing, backup present); restoring the backup.", layerRoot);
                // After this restore the layer is checked like any other; the backup is now gone,
                // so a modded live folder fails the original_ check below.
                Directory.Move(originalInstall, gameInstall);
            }

            if (!DoesFolderContainModdedData(gameInstall))
                continue;

            if (!Directory.Exists(originalInstall))
                throw new InvalidDataException($"Game is missing the original_{layerRoot} folder and main folder contains modded data. Please repair your game.");

            if (DoesFolderContainModdedData(originalInstall))
                throw new InvalidDataException($"Game's original_{layerRoot} contains modded data, as well as the main one. Please repair your game.");

            var modLayerAside = Path.Combine(baseGamePath, "FIFAModData", layerRoot);

            try
            {
                // Directory.Move fails if the target exists, so a mod folder left from an earlier
                // swap is deleted first.
                if (Directory.Exists(modLayerAside))
                    Directory.Delete(modLayerAside, recursive: true);

                Directory.Move(gameInstall, modLayerAside);
                try
                {
                    Directory.Move(originalInstall, gameInstall);
                }
                catch
                {
                    // If the original cannot be moved in, the modded folder is moved back, leaving
                    // the layer as it was before the swap.
                    Directory.Move(modLayerAside, gameInstall);
                    throw;
                }

                Log.Information("Successfully swapped {Layer} folder with its backup.", layerRoot);
                swapped = true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to swap {layerRoot} folder with its backup. Repair your game. Error: {ex.Message}", ex);
            }
        }

        return swapped;
    }

    private static bool IsModDataHelperOpen(string gameName, string gameDir)
    {
        // Backslashes in the path become dots because a mutex name may not contain them; for
        // example, game "Game" in C:\Games gives Global\ModDataHelper_Game.exe_C:.Games.
        var mutexCheck = gameName + ".exe_" + gameDir.Replace("\\", ".", StringComparison.Ordinal);
        var mutexName = $"Global\\ModDataHelper_{mutexCheck}";

        bool mutexExists;
        Mutex mutex;

        try
        {
            mutexExists = Mutex.TryOpenExisting(mutexName, out mutex);
        }
        catch (UnauthorizedAccessException ex)
        {
            // The mutex exists but cannot be opened, so a helper is running.
            Log.Warning(ex, $"Mutex {mutexName} exists but access was denied.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"Failed to check if mutex {mutexName} exists.");
            // Any other failed check counts as no helper running.
            return false;
        }

        if (mutexExists)
        {
            // Only the mutex's existence matters, so the opened handle is released at once.
            mutex.Dispose();
            return true;
        }

        return false;
    }

    static bool DoesFolderContainModdedData(string folderPath) => File.Exists(Path.Combine(folderPath, "Modding.FET"));
}
