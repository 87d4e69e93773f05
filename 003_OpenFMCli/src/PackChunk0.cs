/*
 * A personalised pack needs this account's chunk 0 beside it, in "<pack>.chunk0". Its mark is the
 * hex HMAC-SHA256 of the chunk under the pack key, so a chunk for another account or pack does not
 * pass. Ensure keeps a current chunk, fetches a missing or stale one, and calls the pack dead when
 * no valid chunk can be had.
 */
using System.Security.Cryptography;
using System.Text;

namespace OpenFM.Cli;

public static class PackChunk0
{
    public enum Verdict { NotNeeded, Current, Written, Skipped, Dead }

    public sealed class PrepException(string message) : Exception(message);

    public static Verdict Ensure(string path, byte[] key, string mark, bool personalised, Func<string, byte[]?> fetch, out string detail)
    {
        detail = "";
        if (!personalised) return Verdict.NotNeeded;
        var target = path + ".chunk0";
        bool present = File.Exists(target);
        if (present && Matches(File.ReadAllBytes(target), key, mark)) return Verdict.Current;
        var chunk = fetch(mark);
        if (chunk is null)
        {
            detail = "the server sent no personal data";
            return present ? Verdict.Skipped : Verdict.Dead;
        }
        if (!Matches(chunk, key, mark)) { detail = "the personal data does not match this pack"; return Verdict.Dead; }
        try { File.WriteAllBytes(target, chunk); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { detail = ex.Message; return present ? Verdict.Skipped : Verdict.Dead; }
        detail = $"{chunk.Length:N0} bytes";
        return Verdict.Written;
    }

    static bool Matches(byte[] chunk, byte[] key, string mark)
        => mark.Length > 0 && Convert.ToHexString(HMACSHA256.HashData(key, chunk)).Equals(mark, StringComparison.OrdinalIgnoreCase);

    /// <summary>Printable ASCII only, cut to <paramref name="max"/> characters, so a reason fits one log field.</summary>
    public static string Ascii(string text, int max)
    {
        var sb = new StringBuilder(Math.Min(text.Length, max));
        foreach (var c in text) { if (sb.Length == max) break; sb.Append(c is >= ' ' and <= '~' ? c : '?'); }
        return sb.ToString();
    }
}
