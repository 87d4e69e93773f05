/*
 * Holds one process-wide Zstandard dictionary. While it is set, Compression uses it and marks each
 * block, and Decompression uses it for marked blocks.
 */
using System.IO.Compression;

namespace Sdk.Compression;

internal static class ZstdDictionaryStore
{
    public static ZstandardDictionary Current { get; private set; }

    public static bool HasDictionary => Current is not null;

    /// <summary>
    /// Disposes the previous dictionary first. Null or empty data clears the store; otherwise a new
    /// dictionary is created from data.
    /// </summary>
    public static void Set(byte[] data)
    {
        Current?.Dispose();
        Current = data is null || data.Length == 0
            ? null
            : ZstandardDictionary.Create(data, 22);
    }
}
