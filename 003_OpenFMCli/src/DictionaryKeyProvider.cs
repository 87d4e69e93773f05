/*
 * The key provider PlayCommand builds from the keys read on stdin or granted by the engine. It
 * hands out copies, because OfmSession zeroes the key it gets, and Wipe zeroes the held keys once
 * the sessions are open.
 */
using System.Security.Cryptography;
using OpenFM.Core;

namespace OpenFM.Cli;

public sealed class DictionaryKeyProvider(Dictionary<string, byte[]> keys) : IOfmKeyProvider
{
    public byte[] GetKey(string keyId)
        => keys.TryGetValue(keyId, out var key) ? (byte[])key.Clone() : throw new KeyNotFoundException($"No key for pack '{keyId}'.");

    public void Wipe()
    {
        foreach (var key in keys.Values) CryptographicOperations.ZeroMemory(key);
        keys.Clear();
    }
}
