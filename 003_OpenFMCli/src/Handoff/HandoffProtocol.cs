/*
 * Parses and checks a one-line JSON handoff announcement, then brings it to acceptance through a
 * locked session and a Windows-specific I/O layer. HandoffProtocol.TryParse turns the line into a
 * HandoffOffer after strict checks on shape, identity and time. HandoffSession.ProcessLine
 * re-verifies the live processes around each I/O step, opens the host's existing event and takes a
 * verified lease on the support file, then signals the event. Accepted leases stay open in the
 * session until CleanupAfterQuiescence deletes the exact file object through its own handle. All
 * session state is guarded by one lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace OpenFM.Cli.Handoff;
/// <summary>
/// CreatedFileTime is a Windows FILETIME, as TryParse compares it with ToFileTimeUtc values, so a
/// pid paired with its creation time tells a reused pid apart.
/// </summary>
public sealed record ProcessIdentity(int Pid, long CreatedFileTime);
/// <summary>
/// IdentityKey holds both pids and both creation times, so a later process that reuses a pid but
/// has a different start time gets a new key; EventName adds the nonce to the two pids.
/// </summary>
public sealed record HandoffOffer(ProcessIdentity Game, ProcessIdentity Host, string SupportName, string Nonce, DateTimeOffset OfferedUtc)
{ public string EventName => $@"Local\OpenFM27.Handoff.{Host.Pid}.{Game.Pid}.{Nonce}"; public string IdentityKey => $"{Host.Pid}:{Host.CreatedFileTime}:{Game.Pid}:{Game.CreatedFileTime}"; }
public static class HandoffProtocol
{
    /// <summary>
    /// Verify compares against these values: the hex is matched ordinally against
    /// Convert.ToHexString output, so it must stay upper case.
    /// </summary>
    public const string SupportSha256 = "5DD0CE50E45587EB86187DECEFFFF630F83C3D6D912EA16E8287C9DC76149BBA"; public const long SupportLength = 336896;
    /// <summary>
    /// Returns false on any rejection, leaving offer null; malformed JSON, missing properties and
    /// wrong value kinds surface as the caught exception types rather than as checks of their own.
    /// </summary>
    public static bool TryParse(string line, DateTimeOffset startedUtc, DateTimeOffset now, out HandoffOffer offer)
    {
        offer = null!;
        // The character check runs first so a huge string is rejected before its UTF-8 size is
        // counted; either limit over 8192 rejects.
        if (line.Length > 8192 || Encoding.UTF8.GetByteCount(line) > 8192) return false;
        try { using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 4 }); var root = document.RootElement; if (root.ValueKind != JsonValueKind.Object) return false;
            // JsonDocument keeps repeated names, so any duplicate rejects the whole line and no
            // field can carry two competing values; unknown extra properties are still allowed.
            var seen = new HashSet<string>(StringComparer.Ordinal); foreach (var property in root.EnumerateObject()) if (!seen.Add(property.Name)) return false;
            if (root.GetProperty("phase").GetString() != "openfm-host-handoff") return false;
            var pid = root.GetProperty("pid").GetInt32(); var hostPid = root.GetProperty("hostPid").GetInt32(); if (pid <= 0 || hostPid <= 0 || pid == hostPid) return false;
            if (!ReadTime(root.GetProperty("hostCreated"), out var hostCreated) || !ReadTime(root.GetProperty("gameCreated"), out var gameCreated)) return false;
            // Both processes must have started after this session and no later than one second
            // past now; the game must not predate the host.
            var minimum = startedUtc.UtcDateTime.ToFileTimeUtc(); var maximum = now.AddSeconds(1).UtcDateTime.ToFileTimeUtc();
            if (hostCreated < minimum || gameCreated < hostCreated || gameCreated > maximum) return false;
            var support = root.GetProperty("support").GetString(); var nonce = root.GetProperty("nonce").GetString();
            // The nonce must be exactly 32 hex digits in either case, and the support name must
            // embed the same hostPid.
            if (support is null || !ValidSupportName(support, hostPid) || nonce is null || nonce.Length != 32 || !nonce.All(Uri.IsHexDigit)) return false;
            // Accepts exactly three or seven fractional digits with a literal Z and reads them as
            // UTC.
            if (!DateTimeOffset.TryParseExact(root.GetProperty("utc").GetString(), new[] { "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)) return false;
            // The offer must fall between one millisecond before session start and one second into
            // the future, and be at most five seconds old.
            if (utc < startedUtc.AddMilliseconds(-1) || utc > now.AddSeconds(1) || now - utc > TimeSpan.FromSeconds(5)) return false;
            offer = new(new(pid, gameCreated), new(hostPid, hostCreated), support, nonce, utc); return true;
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException or ArgumentOutOfRangeException) { return false; }
    }
    /// <summary>
    /// Accepts only a JSON string of 1 to 18 ASCII digits, so the value always fits in a long, and
    /// it must be positive.
    /// </summary>
    static bool ReadTime(JsonElement value, out long filetime)
    {
        filetime = 0;
        if (value.ValueKind != JsonValueKind.String) return false;
        string? s = value.GetString();
        if (s is null || s.Length is 0 or > 18 || !s.All(char.IsAsciiDigit) || !long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out filetime)) return false;
        // The round trip rejects non-canonical forms: "007" parses to 7, but "7" differs from
        // "007", so it fails.
        return filetime > 0 && filetime.ToString(CultureInfo.InvariantCulture) == s;
    }
    /// <summary>
    /// Accepts the hostPid prefix, then a decimal token, then ".dll". For host 4120,
    /// "….4120.42.dll" passes, while a leading zero ("042") or a value above ulong's range fails
    /// the round trip.
    /// </summary>
    public static bool ValidSupportName(string name, int hostPid)
    {
        string prefix = $"Fet27.Support.{hostPid}.";
        if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(".dll", StringComparison.Ordinal)) return false;
        string token = name[prefix.Length..^4];
        return token.Length is > 0 and <= 20 && token.All(char.IsAsciiDigit) && ulong.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value.ToString(CultureInfo.InvariantCulture) == token;
    }
}
public enum HandoffResult { Invalid, NotReady, AlreadyHandled, IdentityMismatch, IoRejected, Accepted, AckRejected, AckUncertain, Expired }
/// <summary>
/// Signal returns whether the event was set. The Windows lease returns true or throws.
/// </summary>
public interface IAckLease : IDisposable { bool Signal(); }
/// <summary>
/// TryDeleteExactObject reports refusal through the diagnostic and return value, and Dispose
/// releases the held handles.
/// </summary>
public interface IOwnedSupport : IDisposable { bool TryDeleteExactObject(out string diagnostic); }
public interface IHandoffIo
{
    IAckLease OpenExistingAck(string eventName);
    IOwnedSupport AcquireVerifiedSupport(HandoffOffer offer);
}
/// <summary>
/// Each offer identity is handled at most once. Accepted leases are kept open, keyed by
/// IdentityKey, until cleanup or Dispose. The clock, process check and quiescence check are
/// injected.
/// </summary>
public sealed class HandoffSession : IDisposable
{
    readonly DateTimeOffset _started; readonly Func<DateTimeOffset> _now; readonly Func<HandoffOffer, bool> _verify; readonly Func<bool> _quiescent; readonly IHandoffIo _io;
    /// <summary>
    /// _owned holds live leases, while _handled keeps every identity that reached acceptance, even
    /// after its lease is dropped.
    /// </summary>
    readonly Dictionary<string, IOwnedSupport> _owned = new(); readonly HashSet<string> _handled = new(StringComparer.Ordinal); readonly object _gate = new();
    bool _disposed; public string LastDiagnostic { get; private set; } = "";
    public int OwnedCount { get { lock (_gate) return _owned.Count; } }
    public HandoffSession(DateTimeOffset startedUtc, Func<DateTimeOffset> now, Func<HandoffOffer, bool> verifyCurrentProcesses, Func<bool> isQuiescent, IHandoffIo io)
    { _started = startedUtc; _now = now; _verify = verifyCurrentProcesses; _quiescent = isQuiescent; _io = io; }

    public HandoffResult ProcessLine(string line, bool confirmedReady) => ProcessLineCore(line, confirmedReady).Result;
    (HandoffResult Result, HandoffOffer? Offer) ProcessLineCore(string line, bool confirmedReady)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            LastDiagnostic = "";
            if (!HandoffProtocol.TryParse(line, _started, _now(), out var offer)) return (HandoffResult.Invalid, null);
            // A valid offer that arrives before readiness is confirmed is returned but not
            // recorded, so it can be sent again later.
            if (!confirmedReady) return (HandoffResult.NotReady, offer);
            // Once 64 identities are recorded, every further offer is reported as AlreadyHandled.
            if (_handled.Contains(offer.IdentityKey) || _owned.ContainsKey(offer.IdentityKey) || _handled.Count >= 64) return (HandoffResult.AlreadyHandled, offer);
            // accepted marks the point after which the lease belongs to _owned, so an I/O error
            // then yields AckUncertain and the file stays held for cleanup.
            IAckLease? ack = null; IOwnedSupport? support = null; bool accepted = false;
            try
            {
                // Processes are re-verified before and after each I/O step, so a process swapped
                // out while the event or file is opened stops acceptance.
                if (!_verify(offer)) return (HandoffResult.IdentityMismatch, offer);
                ack = _io.OpenExistingAck(offer.EventName);
                if (!_verify(offer)) return (HandoffResult.IdentityMismatch, offer);
                support = _io.AcquireVerifiedSupport(offer);
                if (!_verify(offer)) return (HandoffResult.IdentityMismatch, offer);
                // The five-second window is checked again after the I/O, because opening and
                // hashing take time.
                if (_now() - offer.OfferedUtc > TimeSpan.FromSeconds(5)) return (HandoffResult.Expired, offer);
                // Clearing support moves ownership to _owned, so the finally block does not close
                // the handles of an accepted lease.
                _owned.Add(offer.IdentityKey, support); support = null; _handled.Add(offer.IdentityKey); accepted = true;
                if (ack.Signal()) return (HandoffResult.Accepted, offer);
                // The identity stays in _handled, so the same offer cannot be retried after a
                // rejected signal.
                _owned.Remove(offer.IdentityKey, out var rejected); rejected!.Dispose(); return (HandoffResult.AckRejected, offer);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { LastDiagnostic = ex.Message; return (accepted ? HandoffResult.AckUncertain : HandoffResult.IoRejected, offer); }
            finally { support?.Dispose(); ack?.Dispose(); }
        }
    }
    /// <summary>
    /// Returns an empty list when every owned file was deleted. Entries that fail stay in _owned
    /// for a later call.
    /// </summary>
    public IReadOnlyList<string> CleanupAfterQuiescence()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this); var problems = new List<string>();
            if (!_quiescent()) return new[] { "cleanup retained: session is not quiescent" };
            foreach (var pair in _owned.ToArray())
            {
                // Quiescence is checked again before each deletion and stops the loop at the first
                // sign of activity.
                if (!_quiescent()) { problems.Add("cleanup retained: session became active"); break; }
                // Disposing after the delete mark closes the file handle, and the marked file is
                // then removed. Entries are removed from _owned only after both succeed.
                try { if (!pair.Value.TryDeleteExactObject(out var withheld)) { problems.Add($"cleanup retained: {withheld}"); continue; } pair.Value.Dispose(); _owned.Remove(pair.Key); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { problems.Add($"cleanup retained: {ex.Message}"); }
            }
            return problems;
        }
    }
    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose closes every held handle without marking any file for deletion.
            if (_disposed) return; _disposed = true; foreach (var support in _owned.Values) support.Dispose(); _owned.Clear();
        }
    }
}
public sealed class WindowsHandoffIo : IHandoffIo
{
    readonly string _root, _sha256; readonly long _length;
    public WindowsHandoffIo() : this(Path.Combine(Path.GetTempPath(), "FET27"), HandoffProtocol.SupportSha256, HandoffProtocol.SupportLength) { }
    /// <summary>
    /// Only drive-letter paths such as "C:\x" pass. A drive root trims to "C:" and fails the length
    /// check.
    /// </summary>
    internal WindowsHandoffIo(string root, string sha256, long length) { _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); if (_root.Length < 3 || _root[1] != ':' || _root[2] != '\\') throw new IOException("Support root must be an absolute local directory."); _sha256 = sha256; _length = length; }
    public IAckLease OpenExistingAck(string eventName)
    {
        // OpenEvent only opens an existing event, so the host must already have created it;
        // failures throw with the Windows error code.
        if (!eventName.StartsWith(@"Local\OpenFM27.Handoff.", StringComparison.Ordinal)) throw new IOException("Unexpected ACK event namespace.");
        var handle = Native.OpenEvent(2, false, eventName); if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error); }
        return new AckLease(handle);
    }
    public IOwnedSupport AcquireVerifiedSupport(HandoffOffer offer)
    {
        if (!HandoffProtocol.ValidSupportName(offer.SupportName, offer.Host.Pid)) throw new IOException("Unexpected support basename.");
        var directories = new List<SafeFileHandle>(); SafeFileHandle? file = null;
        try
        {
            // Pushing from _root upward makes the pop order run from the drive root down to _root.
            var chain = new Stack<string>(); for (var d = new DirectoryInfo(_root); d is not null; d = d.Parent) chain.Push(d.FullName);
            // Each ancestor stays open with sharing that leaves out delete, so none can be renamed
            // or removed while the lease holds it; a reparse point or a non-directory aborts.
            while (chain.TryPop(out var path)) { var handle = Native.CreateFile(path, 0x80, FileShare.Read | FileShare.Write, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero); if (handle.IsInvalid) { int e=Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(e);} directories.Add(handle); var info = Native.Information(handle); if ((info.Attributes & 0x400) != 0 || (info.Attributes & 0x10) == 0) throw new IOException("Support directory/ancestor is not a plain directory."); }
            // The file is opened read plus delete with full sharing, so its exact object can later
            // be marked for deletion through this handle.
            file = Native.CreateFile(Path.Combine(_root, offer.SupportName), 0x80000000u | 0x00010000u, FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
            if (file.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Verify runs before the handles are handed over. If it throws, the finally block
            // closes the file and all directory handles.
            var lease = new SupportLease(file, directories, _sha256, _length); lease.Verify(); file = null; directories = new();
            return lease;
        }
        finally { file?.Dispose(); foreach (var handle in directories) handle.Dispose(); }
    }
    /// <summary>
    /// Dispose closes the event handle but does not reset the event.
    /// </summary>
    sealed class AckLease : IAckLease { SafeWaitHandle handle; public AckLease(SafeWaitHandle handle) { this.handle = handle; } public bool Signal() { if (!Native.SetEvent(handle)) throw new Win32Exception(Marshal.GetLastWin32Error()); return true; } public void Dispose() => handle.Dispose(); }
    sealed class SupportLease : IOwnedSupport
    {
        SafeFileHandle file; List<SafeFileHandle> directories; bool _deleted; string _sha256; long _length;
        public SupportLease(SafeFileHandle file, List<SafeFileHandle> directories, string sha256, long length) { this.file = file; this.directories = directories; _sha256 = sha256; _length = length; }
        public void Verify()
        {
            // Rejects reparse points, directories and files with more than one hard link before
            // any byte is read.
            var before = Native.Information(file); if ((before.Attributes & 0x410) != 0 || before.LinkCount != 1) throw new IOException("Support object is a reparse point, directory or hardlinked file."); if (before.Length != _length) throw new IOException("Support length mismatch.");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); byte[] buffer = new byte[65536]; long offset = 0;
            // Reads at explicit offsets in 64 KiB chunks: 336896 bytes is five full chunks
            // (327680) plus 9216. A zero-byte read before the end means the file shrank.
            while (offset < _length) { int n = RandomAccess.Read(file, buffer.AsSpan(0, (int)Math.Min(buffer.Length, _length - offset)), offset); if (n == 0) throw new IOException("Support object changed while hashing."); hash.AppendData(buffer, 0, n); offset += n; }
            // Comparing size, write time, file index and volume from before and after hashing
            // catches a file that was swapped or rewritten during the read.
            var after = Native.Information(file); if (after.Length != before.Length || after.WriteTime.Low != before.WriteTime.Low || after.WriteTime.High != before.WriteTime.High || after.IndexHigh != before.IndexHigh || after.IndexLow != before.IndexLow || after.Volume != before.Volume || !Convert.ToHexString(hash.GetHashAndReset()).Equals(_sha256, StringComparison.Ordinal)) throw new IOException("Support hash/identity changed.");
        }
        public bool TryDeleteExactObject(out string diagnostic)
        {
            // Repeated calls after success return true at once. The file is verified again before
            // the delete disposition is set on this handle.
            diagnostic = ""; if (_deleted) return true; Verify(); var info = new Native.Disposition { DeleteFile = 1 }; if (!Native.SetFileInformationByHandle(file, 4, ref info, (uint)Marshal.SizeOf<Native.Disposition>())) { diagnostic = $"exact-object disposition refused, Windows code {Marshal.GetLastWin32Error()}"; return false; } _deleted = true; return true;
        }
        public void Dispose()
        {
            // Closing the file handle here is what completes a pending delete disposition.
            file.Dispose(); foreach (var directory in directories) directory.Dispose();
        }
    }
    static class Native
    {
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern SafeFileHandle CreateFile(string name, uint access, FileShare sharing, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)] static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
        [DllImport("kernel32.dll", SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)] internal static extern bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, ref Disposition info, uint bufferSize);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern SafeWaitHandle OpenEvent(uint access, bool inherit, string name);
        [DllImport("kernel32.dll", SetLastError=true)][return: MarshalAs(UnmanagedType.Bool)] internal static extern bool SetEvent(SafeWaitHandle handle);
        internal static FileInformation Information(SafeFileHandle handle) { if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error()); return info; }
        /// <summary>
        /// Field order follows the Win32 by-handle file information layout; Length joins the high
        /// and low size words.
        /// </summary>
        internal struct FileInformation { internal uint Attributes; internal FileTime CreationTime; internal FileTime AccessTime; internal FileTime WriteTime; internal uint Volume; internal uint SizeHigh; internal uint SizeLow; internal uint LinkCount; internal uint IndexHigh; internal uint IndexLow; internal long Length => ((long)SizeHigh << 32) | SizeLow; }
        /// <summary>
        /// A single byte matches the Win32 disposition structure, where a nonzero DeleteFile
        /// requests deletion.
        /// </summary>
        internal struct Disposition { internal byte DeleteFile; }
        internal struct FileTime { internal uint Low, High; }
    }
}
