/*
 * Name hashes used to match names across the game's files and the mod container: FNV-1 (64- and
 * 32-bit) over the lower-cased name for legacy file paths and superbundle names, and XXH3 over the
 * lower-cased UTF-16 name without its "win32/" prefix for bundle names (as Modding's cache does).
 */
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace OpenFM.Core.Frostbite;

public static class Hashing
{
    public static ulong Fnv1_64(string s)
    {
        ulong h = 0xCBF29CE484222325;
        foreach (char c in s.ToLowerInvariant()) { h *= 0x100000001B3; h ^= (byte)c; }
        return h;
    }

    public static uint SuperBundleHash(string name)
    {
        uint h = 0x811C9DC5;
        foreach (char c in name.ToLowerInvariant()) { h *= 0x01000193; h ^= (byte)c; }
        return h;
    }

    /// <summary>XXH32 (seed 0), as the bundle reference table keys its names.</summary>
    public static uint XxHash32(ReadOnlySpan<byte> data) => System.IO.Hashing.XxHash32.HashToUInt32(data);

    public static ulong BundleNameHash(string name)
    {
        if (name.StartsWith("win32/", StringComparison.OrdinalIgnoreCase)) name = name["win32/".Length..];
        return XxHash3.HashToUInt64(MemoryMarshal.AsBytes(name.ToLowerInvariant().AsSpan()));
    }
}
