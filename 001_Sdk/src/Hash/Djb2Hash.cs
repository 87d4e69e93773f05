/*
 * Computes DJB2-style hashes over bytes or chars. Each starts from 5381 and, per element,
 * multiplies by 33 and then XORs the element in. The 32- and 64-bit variants differ only in width,
 * and the Lower variants pass each char through ToLowerInvariant first.
 */
namespace Sdk.Hash;

public static class Djb2Hash
{
    const uint DJB2_SEED32 = 5381;
    const ulong DJB2_SEED64 = 5381;
    const uint DJB2_PRIME32 = 33;
    const ulong DJB2_PRIME64 = 33;

    public static uint Hash32(ReadOnlySpan<byte> data)
    {
        var hash = DJB2_SEED32;
        foreach (var b in data)
            hash = hash * DJB2_PRIME32 ^ b;
        return hash;
    }

    public static ulong Hash64(ReadOnlySpan<byte> data)
    {
        var hash = DJB2_SEED64;
        foreach (var b in data)
            hash = hash * DJB2_PRIME64 ^ b;
        return hash;
    }

    public static uint HashString32(string data)
    {
        var hash = DJB2_SEED32;
        foreach (var c in data)
            hash = hash * DJB2_PRIME32 ^ (byte)c;
        return hash;
    }

    public static uint HashString32(ReadOnlySpan<char> data)
    {
        var hash = DJB2_SEED32;
        foreach (var c in data)
            hash = hash * DJB2_PRIME32 ^ (byte)c;
        return hash;
    }

    public static ulong HashString64(string data)
    {
        var hash = DJB2_SEED64;
        foreach (var c in data)
            hash = hash * DJB2_PRIME64 ^ (byte)c;
        return hash;
    }

    public static uint HashStringLower32(ReadOnlySpan<char> data)
    {
        var hash = DJB2_SEED32;
        foreach (var c in data)
            hash = hash * DJB2_PRIME32 ^ (byte)char.ToLowerInvariant(c);
        return hash;
    }

    public static uint HashStringLower32(string data) => HashStringLower32(data.AsSpan());

    public static ulong HashStringLower64(ReadOnlySpan<char> data)
    {
        var hash = DJB2_SEED64;
        foreach (var c in data)
            hash = hash * DJB2_PRIME64 ^ (byte)char.ToLowerInvariant(c);
        return hash;
    }

    public static ulong HashStringLower64(string data) => HashStringLower64(data.AsSpan());
}
