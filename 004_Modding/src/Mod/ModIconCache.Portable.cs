/*
 * The platform-free build's icon cache (ModIconCache.cs decodes images through WPF and is built
 * only where WPF is): mods read in one ModReaderSession that carry the same icon hash share one
 * icon buffer.
 */
using System.Collections.Concurrent;

namespace Modding;

internal sealed class ModIconCache
{
    private readonly ConcurrentDictionary<ulong, byte[]> _icons = new();

    internal byte[] GetOrAddBuffer(ulong key, byte[] buffer) => _icons.GetOrAdd(key, buffer);
}
