/*
 * Adds or removes an XOR keystream layer keyed per key id. Subkey fetches the master key for a
 * generation and derives a 32-byte subkey with HKDF; SubkeyFrom performs the derivation alone.
 * Keystream encrypts one counter block per 16-byte position with AES in ECB mode and slices out
 * the requested range, so any byte range can be processed on its own given its global offset.
 * Because XOR undoes itself, XorInPlace both applies and removes the layer. Buffers holding key
 * material or keystream are zeroed after use.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace OpenFM.Core.Format;

/// <summary>
/// OFMX — a second encryption layer over the plaintext:
///
///   subkey = HKDF-SHA256(ikm = master key, salt = key-id, info = "ofm-xform-v1", 32)
///   byte[p] ^= AES-256-ECB(subkey)( big-endian(p/16) in the low 8 bytes of a zero block )[p % 16]
///
/// i.e. a CTR-style keystream: 16-byte block k = AES(subkey, (0⁶⁴ ‖ BE64(k))) XOR. Offsets are global
/// byte offsets into the stream.
/// </summary>
public static class OfmXform
{
    private const int Block = 16;
    private static readonly byte[] Info = "ofm-xform-v1"u8.ToArray();

    /// <summary>Whether an OFMX key exists for the given generation.</summary>
    public static bool Available(int gen = 1) => OfmXformKeys.TryGet(gen, out _);

    /// <summary>
    /// HKDF-SHA256 subkey for a key-id. <paramref name="gen"/> selects the master-key generation
    /// (see <see cref="OfmXformKeys"/>). The derivation itself is identical for every generation.
    /// </summary>
    public static byte[] Subkey(string keyId, int gen = 1)
    {
        // TryGet returns a copy, so zeroing it here does not erase the stored master key.
        if (!OfmXformKeys.TryGet(gen, out var ikm))
            throw new InvalidOperationException($"No OFMX key configured for generation {gen}.");
        try { return SubkeyFrom(ikm, keyId); }
        finally { CryptographicOperations.ZeroMemory(ikm); }
    }

    /// <summary>
    /// HKDF-SHA256 subkey from an explicit master key (no configuration lookup); <see cref="Subkey(string,int)"/> is
    /// this plus the <see cref="OfmXformKeys"/> lookup.
    /// </summary>
    public static byte[] SubkeyFrom(ReadOnlySpan<byte> masterKey, string keyId)
    {
        var key = new byte[32];
        // The key id's UTF-8 bytes are the salt and Info is the context. The 32-byte destination
        // fixes the output length.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, key,
            Encoding.UTF8.GetBytes(keyId), Info);
        return key;
    }

    /// <summary>XOR <paramref name="data"/> in place with the keystream starting at global byte offset <paramref name="plaintextOffset"/>.</summary>
    public static void XorInPlace(Span<byte> data, ReadOnlySpan<byte> subkey, long plaintextOffset)
    {
        if (data.Length == 0) return;
        var ks = new byte[data.Length];
        try
        {
            Keystream(subkey, plaintextOffset, ks);
            for (int i = 0; i < data.Length; i++) data[i] ^= ks[i];
        }
        finally { CryptographicOperations.ZeroMemory(ks); }
    }

    /// <summary>Fill <paramref name="destination"/> with the keystream starting at global byte offset <paramref name="offset"/>.</summary>
    public static void Keystream(ReadOnlySpan<byte> subkey, long offset, Span<byte> destination)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        int total = destination.Length;
        if (total == 0) return;

        // Example: offset 37 and length 20 give firstBlock 2, start 5, and blocksNeeded
        // (5+20+15)/16 = 2. That encrypts counters 2 and 3 and takes bytes 5..24 of the 32
        // keystream bytes.
        long firstBlock = offset / Block;
        int start = (int)(offset % Block);
        int blocksNeeded = (start + total + Block - 1) / Block;

        // ECB has no chaining, so every counter block in the range is an independent AES input:
        // build the whole counter stream first and encrypt it in one call.
        var counters = new byte[blocksNeeded * Block];
        for (int b = 0; b < blocksNeeded; b++)
            BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(b * Block + 8), (ulong)firstBlock + (ulong)b);

        var ks = new byte[blocksNeeded * Block];
        using (var aes = Aes.Create())
        {
            // The subkey's length sets the AES key size; subkeys from Subkey and SubkeyFrom are 32
            // bytes, which means AES-256.
            aes.Key = subkey.ToArray();
            aes.EncryptEcb(counters, ks, PaddingMode.None);    // counters is a whole number of blocks ⇒ no padding emitted
        }

        // Skips the first start bytes of the first block so the keystream lines up with the
        // offset.
        ks.AsSpan(start, total).CopyTo(destination);
        CryptographicOperations.ZeroMemory(ks);
    }

    /// <summary>XOR in place using the keystream for a key-id; generation-selectable.</summary>
    public static void XorInPlace(Span<byte> data, string keyId, long plaintextOffset, int gen = 1)
    {
        // Returns before deriving a subkey when there is nothing to XOR.
        if (data.Length == 0) return;
        var subkey = Subkey(keyId, gen);
        try
        {
            XorInPlace(data, subkey, plaintextOffset);
        }
        finally { CryptographicOperations.ZeroMemory(subkey); }
    }
}
