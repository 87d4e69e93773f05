/*
 * Keeps one read handle open per CAS file so that many reads reuse it; handles are opened on
 * first use and closed together on Dispose.
 */
using System.Collections.Concurrent;
using Microsoft.Win32.SafeHandles;
using Sdk.Assets;

namespace Sdk.IO;

public sealed class CasHandlePool : IDisposable
{
    private readonly FileSystem _fileSystem;
    private readonly ConcurrentDictionary<(uint, byte, bool), Lazy<SafeFileHandle>> _handles = new();
    private readonly ConcurrentDictionary<string, Lazy<SafeFileHandle>> _pathHandles = new(StringComparer.OrdinalIgnoreCase);

    public CasHandlePool(FileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public SafeFileHandle GetHandle(AssetLocation location) =>
        GetHandle(location.InstallChunkPersistentIndex, location.CasFileNumber, location.InPatch);

    public SafeFileHandle GetHandle(uint installChunkPersistentIndex, byte casFileNumber, bool inPatch)
    {
        return _handles.GetOrAdd((installChunkPersistentIndex, casFileNumber, inPatch), key => new Lazy<SafeFileHandle>(() =>
            File.OpenHandle(_fileSystem.GetCasFilePath(key.Item1, key.Item2, key.Item3), FileMode.Open, FileAccess.Read, FileShare.Read))).Value;
    }

    /// <summary>A handle for a file named by its path, such as a superbundle's .sb file.</summary>
    public SafeFileHandle GetHandle(string path) =>
        _pathHandles.GetOrAdd(path, key => new Lazy<SafeFileHandle>(() => File.OpenHandle(key, FileMode.Open, FileAccess.Read, FileShare.Read))).Value;

    /// <summary>Orders items by catalog, base before patch, CAS number and offset, so reads move forward through each file.</summary>
    public static T[] SortByCasLocation<T>(IEnumerable<T> items, Func<T, AssetLocation> location)
    {
        return items.OrderBy(i => location(i).InstallChunkPersistentIndex)
            .ThenBy(i => location(i).InPatch)
            .ThenBy(i => location(i).CasFileNumber)
            .ThenBy(i => location(i).Offset)
            .ToArray();
    }

    public void Dispose()
    {
        foreach (Lazy<SafeFileHandle> handle in _handles.Values)
        {
            if (handle.IsValueCreated)
                handle.Value.Dispose();
        }

        _handles.Clear();
        foreach (Lazy<SafeFileHandle> handle in _pathHandles.Values)
        {
            if (handle.IsValueCreated)
                handle.Value.Dispose();
        }

        _pathHandles.Clear();
    }
}
