/*
 * Computes FNV-1-style hashes: start from the offset basis, then for each element multiply by the
 * prime and XOR the element in. The 64-bit string hashes mix whole 16-bit chars, while the 32-bit
 * string hashes mix only each char's low byte.
 */
namespace Sdk.Hash;

public static class FnvHash
{
    const ulong KFNV64InitialValue = 14_695_981_039_346_656_037;
    const ulong FNV64_PRIME = 1099511628211;
    const uint KFNV32InitialValue = 2166136261;
    const uint FNV32_PRIME = 16777619;

    public static ulong Hash64(ReadOnlySpan<byte> data)
    {
        var hash = KFNV64InitialValue;

        for (var i = 0; i < data.Length; i++)
            hash = hash * FNV64_PRIME ^ data[i];
        return hash;
    }

    public static ulong HashString64(string data)
    {
        var hash = KFNV64InitialValue;

        foreach (var c in data)
            hash = hash * FNV64_PRIME ^ c;

        return hash;
    }

    public static ulong HashString64Lower(ReadOnlySpan<char> data)
    {
        var hash = KFNV64InitialValue;

        foreach (var c in data)
            hash = hash * FNV64_PRIME ^ char.ToLowerInvariant(c);

        return hash;
    }

    public static ulong HashString64Lower(string data) => HashString64Lower(data.AsSpan());

    public static uint HashString32(string data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var hash = KFNV32InitialValue;

        foreach (var c in data)
        {
            hash = unchecked(hash * FNV32_PRIME);

            hash = unchecked(hash ^ (byte)c);
        }

        return hash;
    }

    public static uint HashString32Lower(ReadOnlySpan<char> data)
    {
        var hash = KFNV32InitialValue;

        foreach (var c in data)
        {
            hash = unchecked(hash * FNV32_PRIME);

            hash = unchecked(hash ^ (byte)char.ToLowerInvariant(c));
        }

        return hash;
    }

    public static uint HashString32Lower(string data) => HashString32Lower(data.AsSpan());
    /// <summary>
    /// Multiplying once more by the prime equals one further FNV-1 step with a zero byte, since XOR
    /// with 0 changes nothing, so this hashes the string as if a trailing null char were appended.
    /// </summary>
    public static uint HashString32WithNull(string data) => HashString32(data) * FNV32_PRIME;
}
