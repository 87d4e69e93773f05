/*
 * Folder removal that retries while files are briefly held by another process.
 */
namespace Modding.Utilities;

public static class IOUtil
{
    /// <summary>
    /// Deletes a folder and all it holds, retrying after an IO or access error up to
    /// <paramref name="maxAttempts"/> times in all; a missing folder counts as deleted.
    /// </summary>
    public static void DeleteDirectoryRecursiveWithRetry(string path, int maxAttempts)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts && ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(15 * (1 << attempt));
            }
        }
    }
}
