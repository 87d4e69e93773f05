/*
 * A launch token is the server's signed statement that one key id may be launched:
 * base64(key id) "." base64(ECDSA P-256 signature over the key id bytes).
 */
using System.Security.Cryptography;
using System.Text;

namespace OpenFM.Cli;

public static class LaunchToken
{
    public static bool VerifyAny(string? token, IReadOnlyList<byte[]> publicKeys, string keyId, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(token)) { why = "no launch token"; return false; }
        var parts = token.Split('.');
        byte[] payload, signature;
        try { if (parts.Length != 2) throw new FormatException(); payload = Convert.FromBase64String(parts[0]); signature = Convert.FromBase64String(parts[1]); }
        catch (FormatException) { why = "malformed launch token"; return false; }
        if (Encoding.UTF8.GetString(payload) != keyId) { why = "launch token is for another pack"; return false; }
        foreach (var spki in publicKeys)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            if (ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return true;
        }
        why = "launch token signature does not verify";
        return false;
    }
}

/// <summary>The accepted launch-token public keys. The check is in force in this build, and it holds no
/// key: the authorisation server's key cannot be had here, so no token verifies.</summary>
public static class LaunchTokenKey
{
    public static IReadOnlyList<byte[]> PublicKeys { get; } = [];
    public static bool Available => true;
}
