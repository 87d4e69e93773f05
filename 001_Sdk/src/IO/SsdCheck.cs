using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Sdk.IO;

/// <summary>
/// Tells whether a drive is solid-state. On Windows the drive is asked through the storage
/// property query whether it incurs a seek penalty; elsewhere, or when the drive does not answer,
/// the check reports that it could not tell, and callers then treat the drive as solid-state.
/// </summary>
public static class SsdCheck
{
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const int StorageDeviceSeekPenaltyProperty = 7;
    private const int PropertyStandardQuery = 0;

    public static bool TryCheckSSD(char driveLetter, out bool isSsd)
    {
        isSsd = true;
        if (!OperatingSystem.IsWindows())
            return false;
        // No access rights are asked: the query needs none, and so it needs no elevation.
        using var drive = CreateFile($@"\\.\{driveLetter}:", 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
        if (drive.IsInvalid)
            return false;
        var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
        if (!DeviceIoControl(drive, IoctlStorageQueryProperty, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                out var descriptor, Marshal.SizeOf<SeekPenaltyDescriptor>(), out _, IntPtr.Zero))
            return false;
        isSsd = descriptor.IncursSeekPenalty == 0;
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        public byte IncursSeekPenalty;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
        FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, ref StoragePropertyQuery inBuffer, int inBufferSize,
        out SeekPenaltyDescriptor outBuffer, int outBufferSize, out uint bytesReturned, IntPtr overlapped);
}
