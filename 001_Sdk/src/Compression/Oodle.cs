/*
 * Binds the game's compression library (oo2core) at run time through its five C exports:
 * decompress, compress, compressed-buffer size, default options and options validation. Load is
 * idempotent; the other calls throw until it has run. Options are fetched once per compressor and
 * level and kept for the life of the process.
 */
using System.Runtime.InteropServices;

namespace Sdk.Compression;

public static class Oodle
{
    public enum OodleLZ_Compressor
    {
        Invalid = -1,
        Kraken = 8,
        Selkie = 11,
        Hydra = 12,
        Leviathan = 13,
    }

    public enum OodleLZ_CompressionLevel
    {
        HyperFast4 = -4,
        None = 0,
        SuperFast = 1,
        VeryFast = 2,
        Fast = 3,
        Normal = 4,
        Optimal1 = 5,
        Optimal2 = 6,
        Optimal3 = 7,
        Optimal4 = 8,
        Optimal5 = 9,
    }

    public const string LibraryName = "oo2core_9_win64.dll";

    private static DecompressFn? _decompress;
    private static CompressFn? _compress;
    private static CompressedBufferSizeNeededFn? _bufferSizeNeeded;
    private static CompressOptionsGetDefaultFn? _optionsGetDefault;
    private static CompressOptionsValidateFn? _optionsValidate;
    private static readonly Dictionary<(OodleLZ_Compressor, OodleLZ_CompressionLevel), nint> OptionsCache = new();
    private static readonly Lock Gate = new();

    public static bool IsLoaded => _decompress != null;

    public static void Load(string libraryPath)
    {
        lock (Gate)
        {
            if (_decompress != null)
                return;
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException($"Oodle library not found: {libraryPath}");
            nint handle = NativeLibrary.Load(libraryPath);
            _decompress = Marshal.GetDelegateForFunctionPointer<DecompressFn>(NativeLibrary.GetExport(handle, "OodleLZ_Decompress"));
            _compress = Marshal.GetDelegateForFunctionPointer<CompressFn>(NativeLibrary.GetExport(handle, "OodleLZ_Compress"));
            _bufferSizeNeeded = Marshal.GetDelegateForFunctionPointer<CompressedBufferSizeNeededFn>(NativeLibrary.GetExport(handle, "OodleLZ_GetCompressedBufferSizeNeeded"));
            _optionsGetDefault = Marshal.GetDelegateForFunctionPointer<CompressOptionsGetDefaultFn>(NativeLibrary.GetExport(handle, "OodleLZ_CompressOptions_GetDefault"));
            _optionsValidate = Marshal.GetDelegateForFunctionPointer<CompressOptionsValidateFn>(NativeLibrary.GetExport(handle, "OodleLZ_CompressOptions_Validate"));
        }
    }

    /// <summary>Loads the library from a game folder when it is there; false when it is not.</summary>
    public static bool TryLoadFromGame(string gameRoot)
    {
        string path = Path.Combine(gameRoot, LibraryName);
        if (!File.Exists(path))
            return false;
        Load(path);
        return true;
    }

    /// <summary>Default options for a compressor and level, validated once and cached; zero when the library has none.</summary>
    public static nint GetCachedOptions(OodleLZ_Compressor compressor, OodleLZ_CompressionLevel level)
    {
        lock (Gate)
        {
            if (OptionsCache.TryGetValue((compressor, level), out nint options))
                return options;
            CompressOptionsGetDefaultFn getDefault = _optionsGetDefault ?? throw new InvalidOperationException("Oodle not loaded; call Oodle.Load first.");
            options = getDefault((int)compressor, (int)level);
            if (options != 0 && _optionsValidate!(options) == 0)
                throw new InvalidOperationException("Oodle options failed validation.");
            OptionsCache[(compressor, level)] = options;
            return options;
        }
    }

    public static nuint GetCompressedBufferSizeNeeded(OodleLZ_Compressor compressor, nuint rawSize)
        => (_bufferSizeNeeded ?? throw new InvalidOperationException("Oodle not loaded; call Oodle.Load first."))((int)compressor, rawSize);

    public static unsafe int Compress(OodleLZ_Compressor compressor, OodleLZ_CompressionLevel level, nint options, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        CompressFn fn = _compress ?? throw new InvalidOperationException("Oodle not loaded; call Oodle.Load first.");
        fixed (byte* s = source)
        fixed (byte* d = destination)
        {
            nint written = (nint)fn((int)compressor, s, (nuint)source.Length, d, (int)level, options, 0, 0, 0, 0);
            if (written <= 0)
                throw new InvalidOperationException("Oodle compression failed.");
            return (int)written;
        }
    }

    public static unsafe int Decompress(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        DecompressFn fn = _decompress ?? throw new InvalidOperationException("Oodle not loaded; call Oodle.Load first.");
        fixed (byte* s = source)
        fixed (byte* d = destination)
        {
            nint written = (nint)fn(s, (nuint)source.Length, d, (nuint)destination.Length, 0, 0, 0, 0, 0, 0, 0, 0, 0, 3);
            if (written <= 0)
                throw new InvalidOperationException("Oodle decompression failed.");
            return (int)written;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nuint DecompressFn(byte* src, nuint srcLen, byte* dst, nuint dstLen, int fuzzSafe, int checkCrc, int verbosity, nuint decBufBase, nuint decBufSize,
        nuint fpCallback, nuint cbUserData, nuint decoderMem, nuint decoderMemSize, int threadPhase);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nuint CompressFn(int compressor, byte* raw, nuint rawLen, byte* comp, int level, nint options, nuint dictBase, nuint lrm, nuint scratchMem, nuint scratchSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CompressOptionsGetDefaultFn(int compressor, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CompressOptionsValidateFn(nint options);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint CompressedBufferSizeNeededFn(int compressor, nuint rawSize);
}
