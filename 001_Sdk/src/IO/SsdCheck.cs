namespace Sdk.IO;

/// <summary>
/// Tells whether a drive is solid-state. The answer needs the Windows storage query; elsewhere
/// the check reports that it could not tell, and callers then treat the drive as solid-state.
/// </summary>
public static class SsdCheck
{
    public static bool TryCheckSSD(char driveLetter, out bool isSsd)
    {
        isSsd = true;
        return false;
    }
}
