/*
 * Loads and saves JSON settings files. When the file is missing or cannot be read as T, LoadAsync
 * falls back to a fresh default and writes it to disk, first copying the bad file to .bak when
 * asked to. SaveAtomicallyAsync writes pre-serialized bytes, such as those from
 * SerializeToUtf8Bytes, to a temp file and then swaps it in, keeping the previous file as .bak.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Modding.Utilities;

public static class JsonConfigStore
{
    private static readonly JsonSerializerOptions _writeOptions = new() { WriteIndented = true };

    public static async Task<T> LoadAsync<T>(string filePath, Func<T> createDefault, bool tryBackupOnFailure = true)
    {
        if (!File.Exists(filePath))
        {
            var defaultConfiguration = createDefault();
            await SaveAsync(defaultConfiguration, filePath).ConfigureAwait(false);
            return defaultConfiguration;
        }

        try
        {
            // FileShare.None keeps other handles out while the file is parsed; a failure to open,
            // such as the file being in use, also leads to the default path below.
            await using var fileStream = new FileStream(filePath, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough
            });

            // A document that holds only JSON null deserializes to null and is treated like a
            // parse failure.
            return await JsonSerializer.DeserializeAsync<T>(fileStream).ConfigureAwait(false)
                ?? throw new InvalidDataException($"Deserialized {filePath} was null.");
        }
        catch (Exception ex)
        {
            // With backups disabled, the original exception reaches the caller and the file is
            // left as it was.
            if (!tryBackupOnFailure)
                throw;

            var backupPath = filePath + ".bak";

            try
            {
                File.Copy(filePath, backupPath, overwrite: true);
                Serilog.Log.Warning(ex, "Failed to parse '{SourceFilePath}'. Created backup at '{BackupFilePath}' and re-creating fresh '{SourceFilePath}'.", filePath, backupPath, filePath);
            }
            catch (Exception backupEx)
            {
                Serilog.Log.Warning(backupEx, "Failed to parse '{SourceFilePath}', and FAILED to create backup at '{BackupFilePath}'!", filePath, backupPath);
            }

            // The default overwrites the file even when the backup copy failed.
            var defaultConfiguration = createDefault();
            await SaveAsync(defaultConfiguration, filePath).ConfigureAwait(false);
            return defaultConfiguration;
        }
    }

    public static async Task SaveAsync<T>(T configuration, string filePath)
    {
        // FileMode.Create truncates an existing file before writing.
        await using var fileStream = new FileStream(filePath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.Asynchronous
        });

        await JsonSerializer.SerializeAsync(fileStream, configuration, _writeOptions).ConfigureAwait(false);
    }

    public static byte[] SerializeToUtf8Bytes<T>(T configuration)
    {
        return JsonSerializer.SerializeToUtf8Bytes(configuration, _writeOptions);
    }

    public static async Task SaveAtomicallyAsync(ReadOnlyMemory<byte> snapshot, string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        // Including the process id keeps two processes that save the same file from sharing one
        // temp file.
        var tempFilePath = $"{filePath}.{Environment.ProcessId}.tmp";
        try
        {
            await using (var fs = new FileStream(tempFilePath, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough | FileOptions.Asynchronous
            }))
            {
                await fs.WriteAsync(snapshot).ConfigureAwait(false);
                await fs.FlushAsync().ConfigureAwait(false);
            }

            var backupPath = filePath + ".bak";
            // Any old backup is removed first. File.Replace then moves the current file to the
            // backup path while the temp file takes its place; on a first save there is nothing to
            // replace, so the temp file is just moved.
            File.Delete(backupPath);
            if (File.Exists(filePath))
                File.Replace(tempFilePath, filePath, backupPath, ignoreMetadataErrors: true);
            else
                File.Move(tempFilePath, filePath);
        }
        finally
        {
            // After a successful swap the temp file is already gone and this does nothing; after a
            // failure it removes the partial temp file.
            try { File.Delete(tempFilePath); } catch { /* best-effort cleanup of orphaned temp file */ }
        }
    }

    public static void Save<T>(T configuration, string filePath)
    {
        using var fileStream = new FileStream(filePath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.None
        });

        JsonSerializer.Serialize(fileStream, configuration, _writeOptions);
    }
}
