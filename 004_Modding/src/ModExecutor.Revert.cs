/*
 * Swaps game folders for mod data and logs a helper process's output. RevertInstallation makes
 * three passes over FileSystem.BuildLayerRootDirectories, and each pass finishes for every folder
 * before the next starts. The first writes a marker file into each mod folder, the second renames
 * each game folder under the base path to an original_ backup, and the third moves each mod folder
 * into the name that was freed. Renames and moves retry on IOException, while any other failure
 * ends the method at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Sdk;
using Serilog;

namespace Modding;

public sealed partial class ModExecutor : IDisposable
{
    /// <summary>
    /// Logs each non-empty line at Error when it came from standard error and at Information
    /// otherwise; a failure while reading is logged as a warning rather than rethrown.
    /// </summary>
    private static async Task WaitForProcess(Process process)
    {
        try
        {
            await foreach (var line in process.ReadAllLinesAsync().ConfigureAwait(false))
            {
                if (string.IsNullOrEmpty(line.Content))
                    continue;

                if (line.StandardError)
                    Log.Error("[ModDataHelper Error]: " + line.Content);
                else
                    Log.Information("[ModDataHelper Output]: " + line.Content);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "Error reading ModDataHelper output; disposing its handle anyway.");
        }
        finally
        {
            // Disposal runs on success and on failure alike, so callers must not use the Process
            // after awaiting this method.
            process.Dispose();
        }

    }

    public async Task RevertInstallation(string modDataPath)
    {
        // Five attempts with four 3000 ms waits between them, so one folder can stall for up to 12
        // seconds before its IOException is rethrown.
        const int maxRetries = 5;
        const int waitTime = 3000;

        var basePath = _fs.BasePath;
        foreach (var folder in FileSystem.BuildLayerRootDirectories)
        {
            // Every marker file is written before any folder is renamed, so a missing mod folder
            // makes this write throw before any game folder is touched.
            await File.WriteAllTextAsync(Path.Combine(basePath, modDataPath, folder, "Modding.FET"), "1");
        }

        Log.Information("Backing up original game folders");

        // Begin the revert phase
        foreach (var folder in FileSystem.BuildLayerRootDirectories)
        {
            var originalFolderPath = Path.Combine(basePath, folder);
            var backupFolderPath = Path.Combine(basePath, $"original_{folder}");
            var attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    // A missing game folder throws a plain Exception, which skips the IOException
                    // retry and is logged and rethrown by the general handler below.
                    if (Directory.Exists(originalFolderPath))
                    {
                        Log.Information($"Renaming {originalFolderPath} to {backupFolderPath}");
                        // Directory.Move also raises IOException when the backup name already
                        // exists, so a leftover original_ folder is retried like a locked one and
                        // fails on the fifth attempt.
                        Directory.Move(originalFolderPath, backupFolderPath);
                        break;
                    }

                    throw new Exception($"Base folder {originalFolderPath} does not exist. Please repair your game.");
                }
                catch (IOException ioEx)
                {
                    attempts++;
                    if (attempts < maxRetries)
                    {
                        Log.Warning(
                            "IOException occurred while renaming {OriginalFolderPath}, retrying in {WaitTime} ms... ({Attempts}/{MaxRetries})",
                            originalFolderPath, waitTime, attempts, maxRetries);
                        await Task.Delay(waitTime).ConfigureAwait(false);
                    }
                    else
                    {
                        Log.Error(ioEx, "Failed to rename {OriginalFolderPath} after {MaxRetries} attempts.",
                            originalFolderPath, maxRetries);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error renaming {OriginalFolderPath} to {BackupFolderPath}", originalFolderPath,
                        backupFolderPath);
                    throw;
                }
            }
        }

        // Begin the install phase
        foreach (var folder in FileSystem.BuildLayerRootDirectories)
        {
            var modFolderPath = Path.Combine(basePath, modDataPath, folder);
            var originalFolderPath = Path.Combine(basePath, folder);
            var attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    if (Directory.Exists(modFolderPath))
                    {
                        Log.Information("Moving {ModFolderPath} to {NewFolderPath}", modFolderPath,
                            originalFolderPath);
                        // Each move fills a name freed in the rename pass; if a move fails, the
                        // renames and moves already done stay as they are, since nothing here
                        // restores them.
                        Directory.Move(modFolderPath, originalFolderPath);
                        break;
                    }

                    throw new Exception($"Moddata folder {modFolderPath} does not exist.");
                }
                catch (IOException ioEx)
                {
                    attempts++;
                    if (attempts < maxRetries)
                    {
                        Log.Warning(
                            "IOException occurred while moving {ModFolderPath}, retrying in {WaitTime} ms... ({Attempts}/{MaxRetries})",
                            modFolderPath, waitTime, attempts, maxRetries);
                        await Task.Delay(waitTime).ConfigureAwait(false);
                    }
                    else
                    {
                        Log.Error(ioEx, "Failed to move {ModFolderPath} after {MaxRetries} attempts.",
                            modFolderPath, maxRetries);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error moving {ModFolderPath} to {NewFolderPath}", modFolderPath,
                        originalFolderPath);
                    throw;
                }
            }
        }
    }
}
