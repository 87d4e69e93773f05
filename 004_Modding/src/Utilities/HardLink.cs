/*
 * Makes a hard link at the destination path to the source file's data. Both paths are first made
 * absolute and given the extended-length \\?\ prefix, and when the call reports failure the method
 * throws Win32Exception with the last system error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Modding.Utilities;

public static partial class HardLink
{
    public static void Create(string sourceFilePath, string destinationFilePath)
    {
        ArgumentNullException.ThrowIfNull(sourceFilePath);
        ArgumentNullException.ThrowIfNull(destinationFilePath);

        sourceFilePath = Path.GetFullPath(sourceFilePath);
        destinationFilePath = Path.GetFullPath(destinationFilePath);

        // A path already in \\?\ form keeps it, so the prefix is never doubled.
        if (!sourceFilePath.StartsWith(@"\\?\", StringComparison.Ordinal))
            sourceFilePath = @"\\?\" + sourceFilePath;

        if (!destinationFilePath.StartsWith(@"\\?\", StringComparison.Ordinal))
            destinationFilePath = @"\\?\" + destinationFilePath;

        if (!CreateHardLink(destinationFilePath, sourceFilePath, nint.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Hard-link failed: source={sourceFilePath}; destination={destinationFilePath}");
    }
}
