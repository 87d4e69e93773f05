/*
 * Loads master keys once into a static dictionary keyed by generation, on first use of the type,
 * and hands out copies. Load fills in the built-in keys first and returns them directly if there
 * are any. Only otherwise does it read the environment variables.
 */
namespace OpenFM.Core.Format;

/// <summary>
/// OFMX master-key material by generation. Built-in keys take precedence; when there are none, keys are read
/// from the OFMX_KEYS ("gen:hex,gen:hex") and OFMX_KEY (generation 1) environment variables.
/// </summary>
public static class OfmXformKeys
{
    private static readonly Dictionary<int, byte[]> Keys = Load();

    private static void AddGenerated(Dictionary<int, byte[]> keys)
    {
        keys[1] = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    }

    private static Dictionary<int, byte[]> Load()
    {
        var keys = new Dictionary<int, byte[]>();
        AddGenerated(keys);
        if (keys.Count > 0) return keys;

        var multi = Environment.GetEnvironmentVariable("OFMX_KEYS");
        if (!string.IsNullOrWhiteSpace(multi))
        {
            foreach (var part in multi.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var sep = part.IndexOf(':');
                if (sep <= 0) continue;
                // Skips an entry silently if it has no colon, has an empty or non-integer
                // generation, or has a key that is not exactly 64 hex digits (32 bytes). A later
                // entry for the same generation overwrites an earlier one.
                if (!int.TryParse(part[..sep].Trim(), out var gen)) continue;
                var hex = part[(sep + 1)..].Trim();
                if (IsHex64(hex)) keys[gen] = Convert.FromHexString(hex);
            }
        }

        var single = Environment.GetEnvironmentVariable("OFMX_KEY")?.Trim();
        // OFMX_KEY fills generation 1 only when OFMX_KEYS did not already supply it.
        if (IsHex64(single) && !keys.ContainsKey(1))
            keys[1] = Convert.FromHexString(single);

        return keys;
    }

    private static bool IsHex64(string? s) =>
        s is { Length: 64 } && s.All(Uri.IsHexDigit);

    public static bool TryGet(int gen, out byte[] key)
    {
        if (Keys.TryGetValue(gen, out var bytes))
        {
            // Returns a clone so callers can zero their key without altering the cached one.
            key = (byte[])bytes.Clone();
            return true;
        }
        // On a miss the out key is an empty array, never null.
        key = [];
        return false;
    }
}
