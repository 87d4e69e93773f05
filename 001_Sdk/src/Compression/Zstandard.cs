/*
 * Zstandard encode/decode with an optional shared dictionary, over the ZstdSharp.Port package.
 */
using ZstdSharp;

namespace Sdk.Compression;

public sealed class ZstandardDictionary : IDisposable
{
    private ZstandardDictionary(byte[] data, int level)
    {
        Data = data;
        Level = level;
    }

    public byte[] Data { get; }

    public int Level { get; }

    public static ZstandardDictionary Create(byte[] data, int level) => new ZstandardDictionary(data.ToArray(), level);

    public void Dispose()
    {
    }
}

public static class ZstandardEncoder
{
    public static long GetMaxCompressedLength(int inputLength) => Compressor.GetCompressBound(inputLength);

    public static bool TryCompress(ReadOnlySpan<byte> source, Span<byte> destination, out int written, int level, int window)
    {
        using var compressor = new Compressor(level);
        return compressor.TryWrap(source, destination, out written);
    }

    public static bool TryCompress(ReadOnlySpan<byte> source, Span<byte> destination, out int written, ZstandardDictionary dictionary, int window)
    {
        using var compressor = new Compressor(dictionary.Level);
        compressor.LoadDictionary(dictionary.Data);
        return compressor.TryWrap(source, destination, out written);
    }
}

public static class ZstandardDecoder
{
    public static bool TryDecompress(ReadOnlySpan<byte> source, Span<byte> destination, out int written)
    {
        using var decompressor = new Decompressor();
        return decompressor.TryUnwrap(source, destination, out written);
    }

    public static bool TryDecompress(ReadOnlySpan<byte> source, Span<byte> destination, out int written, ZstandardDictionary dictionary)
    {
        using var decompressor = new Decompressor();
        decompressor.LoadDictionary(dictionary.Data);
        return decompressor.TryUnwrap(source, destination, out written);
    }
}
