/*
 * Finds the root drive of the game path and reports its file system name. It returns true whenever
 * the drive could be read, and the flag is true only for NTFS in any letter case; for example, a
 * path on a FAT32 drive gives true with (false, "FAT32"). A path with no root, or any exception,
 * gives false and a default result.
 */
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Modding.Utilities;

public static class ModdingSupportHelper
{
    [SuppressMessage("Bug", "S2589:Boolean expressions should not be gratuitous", Justification = "Its not <3")]
    public static bool TryCheckIsModdingSupported(string gamePath, out (bool isModdingSupported, string diskFormat) result)
    {
        try
        {
            var driveName = Path.GetPathRoot(new FileInfo(gamePath).FullName);
            if (!string.IsNullOrEmpty(driveName))
            {
                var driveInfo = new DriveInfo(driveName);

                var driveFormat = driveInfo.DriveFormat;
                if (driveFormat != null && driveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    result = (true, driveFormat);
                    return true;
                }

                result = (false, driveInfo.DriveFormat);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Warning(ex, "Failed to check if game directory is on a supported drive.");
        }

        result = default;
        return false;
    }

}
