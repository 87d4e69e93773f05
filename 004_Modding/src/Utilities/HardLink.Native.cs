/*
 * The Windows call behind HardLink.Create.
 */
using System.Runtime.InteropServices;

namespace Modding.Utilities;

public static partial class HardLink
{
    [LibraryImport("kernel32.dll", EntryPoint = "CreateHardLinkW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateHardLink(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);
}
