/*
 * The check PlayCommand runs on its parent process before any key line is read. The caller must
 * still be a live process other than this one; a shell, a launcher or a test host all pass.
 */
using System.Diagnostics;

namespace OpenFM.Cli;

public static class ParentGate
{
    public static bool Trusted(out string reason)
    {
        reason = "";
        // The parent pid is field 4 of /proc/self/stat; where /proc is absent the caller is not
        // known and is let through.
        const string stat = "/proc/self/stat";
        if (!File.Exists(stat)) return true;
        var text = File.ReadAllText(stat);
        var fields = text[(text.LastIndexOf(')') + 2)..].Split(' ');
        if (!int.TryParse(fields[1], out var ppid) || ppid <= 1 || ppid == Environment.ProcessId)
        { reason = $"no parent process (pid {fields[1]})"; return false; }
        try { using var parent = Process.GetProcessById(ppid); if (!parent.HasExited) return true; }
        catch (ArgumentException) { }
        reason = $"parent process {ppid} has exited";
        return false;
    }
}
