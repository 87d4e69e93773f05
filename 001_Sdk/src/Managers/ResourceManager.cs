/*
 * Reads stored asset bytes out of CAS files (by path or open handle) or out of a project's
 * modification, and decompresses them block by block. The expected uncompressed size, when known,
 * sizes the output; otherwise countBytesToCopy does.
 */
using Microsoft.IO;
using Microsoft.Win32.SafeHandles;
using Sdk.Compression;

namespace Sdk.Managers;

public sealed class ResourceManager
{
    public static MemoryStream GetResourceData(byte[] data, int copyBufferSize = 0, int countBytesToCopy = 0)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var input = new MemoryStream(data, writable: false);
        return Decompress(input, copyBufferSize > 0 ? copyBufferSize : countBytesToCopy);
    }

    public static MemoryStream GetResourceData(string filePath, long offset, uint size, bool decompress, int copyBufferSize, int countBytesToCopy)
    {
        using SafeFileHandle handle = File.OpenHandle(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return GetResourceData(handle, offset, size, decompress, copyBufferSize, countBytesToCopy);
    }

    public static MemoryStream GetResourceData(SafeFileHandle handle, long offset, uint size, bool decompress, int copyBufferSize, int countBytesToCopy)
    {
        byte[] stored = ReadStored(handle, offset, size);
        if (!decompress)
            return new MemoryStream(stored);
        return GetResourceData(stored, copyBufferSize, countBytesToCopy);
    }

    /// <summary>Decompresses into a pooled stream, sized to the asset's uncompressed length.</summary>
    public static MemoryStream GetResourceData(SafeFileHandle handle, long offset, uint size, RecyclableMemoryStreamManager streamManager, int originalSize)
    {
        byte[] stored = ReadStored(handle, offset, size);
        using var input = new MemoryStream(stored, writable: false);
        MemoryStream output = streamManager.GetStream("resource", Math.Max(originalSize, 0));
        Decompression.Decompress(input, output);
        output.Position = 0;
        return output;
    }

    public static void DecompressResourceData(SafeFileHandle handle, long offset, uint size, Stream output)
    {
        using var input = new MemoryStream(ReadStored(handle, offset, size), writable: false);
        Decompression.Decompress(input, output);
    }

    public static void DecompressResourceData(string filePath, long offset, uint size, Stream output)
    {
        using SafeFileHandle handle = File.OpenHandle(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        DecompressResourceData(handle, offset, size, output);
    }

    public static byte[] GetCompressedResourceData(string filePath, long offset, uint size)
    {
        using SafeFileHandle handle = File.OpenHandle(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadStored(handle, offset, size);
    }

    private static byte[] ReadStored(SafeFileHandle handle, long offset, uint size)
    {
        byte[] buffer = GC.AllocateUninitializedArray<byte>(checked((int)size));
        if (RandomAccess.Read(handle, buffer, offset) != buffer.Length)
            throw new EndOfStreamException($"The CAS file ends before {size} bytes at offset {offset}.");
        return buffer;
    }

    private static MemoryStream Decompress(Stream input, int capacity)
    {
        var output = new MemoryStream(Math.Max(capacity, 0));
        Decompression.Decompress(input, output);
        output.Position = 0;
        return output;
    }
}
