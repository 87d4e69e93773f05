/*
 * Binds the game's compression library at run time and offers decompress, compress and buffer-size
 * calls over it. Load resolves five exports into static delegates once, and the other calls throw
 * until then. Compress first fetches options for its compressor and level through
 * GetPatchedOptions. That method copies and patches the library defaults into unmanaged memory and
 * keeps them in a dictionary, guarded by the same lock that serialises Load.
 */
using System.Runtime.InteropServices;

namespace OpenFM.Core.Frostbite;

// Oodle compression and decompression via the game's oo2core_9_win64.dll, called through its C ABI.
public static class Oodle
{
    /// <summary>
    /// Delegates over the library exports, set by Load and never cleared afterwards.
    /// </summary>
    private static DecompressFn? _decompress;
    private static CompressFn? _compress;
    private static CompressedBufferSizeNeededFn? _bufferSizeNeeded;
    private static CompressOptionsGetDefaultFn? _optionsGetDefault;
    private static CompressOptionsValidateFn? _optionsValidate;

    public static bool IsLoaded => _decompress != null;

    /// <summary>
    /// Obtains a patched Oodle options pointer for the given compressor and level: copies the library's
    /// default options from OodleLZ_CompressOptions_GetDefault, patches the seventh 32-bit field from 256
    /// to 128, validates the patched copy with OodleLZ_CompressOptions_Validate, and caches the result per
    /// (compressor, level).
    /// </summary>
    private static nint GetPatchedOptions(int compressor, int level)
    {
        lock (Gate)
        {
            if (OptionsCache.TryGetValue((compressor, level), out nint ptr))
                return ptr;

            nint defaultPtr = _optionsGetDefault!(compressor, level);
            // A null default is returned without caching, so the next call asks the library again,
            // and Compress passes a zero options pointer to the native call.
            if (defaultPtr == 0)
                return 0;

            // Allocate our own buffer, copy the library's defaults, patch, validate - all once.
            nint patchedPtr = Marshal.AllocHGlobal(128);
            unsafe
            {
                Buffer.MemoryCopy((void*)defaultPtr, (void*)patchedPtr, 128, 128);
                var patched = (int*)patchedPtr;
                // Only a default of exactly 256 is changed and validated; any other value is
                // cached as copied, without validation.
                if (patched[6] == 256)
                {
                    patched[6] = 128;
                    // Validate the patched copy once before caching; an invalid result throws instead
                    // of being stored and then reused on every subsequent compress call.
                    if (_optionsValidate!(patchedPtr) == 0)
                    {
                        Marshal.FreeHGlobal(patchedPtr);
                        throw new InvalidOperationException("Patched Oodle options failed validation.");
                    }
                }
            }

            OptionsCache[(compressor, level)] = patchedPtr;
            return patchedPtr;
        }
    }

    /// <summary>
    /// Values the caller passes as compressor and level to Compress and
    /// GetCompressedBufferSizeNeeded.
    /// </summary>
    public const int CompressorLeviathan = 13;
    public const int LevelHyperFast4 = -4;

    private static readonly Dictionary<(int Compressor, int Level), nint> OptionsCache = new();
    private static readonly Lock Gate = new();

    /// <summary>
    /// Idempotent under Gate: once loaded, later calls return at once, even with a different path,
    /// and a missing file throws before any native load.
    /// </summary>
    public static void Load(string dllPath)
    {
        using Lock.Scope _ = Gate.EnterScope();
        if (_decompress != null)
            return;
        if (!File.Exists(dllPath))
            throw new FileNotFoundException($"Oodle DLL not found: {dllPath}");
        // The handle is not freed, so the delegates obtained from it stay callable for the life of
        // the process.
        nint handle = NativeLibrary.Load(dllPath);
        _decompress = Marshal.GetDelegateForFunctionPointer<DecompressFn>(NativeLibrary.GetExport(handle, "OodleLZ_Decompress"));
        _compress = Marshal.GetDelegateForFunctionPointer<CompressFn>(NativeLibrary.GetExport(handle, "OodleLZ_Compress"));
        _bufferSizeNeeded = Marshal.GetDelegateForFunctionPointer<CompressedBufferSizeNeededFn>(NativeLibrary.GetExport(handle, "OodleLZ_GetCompressedBufferSizeNeeded"));
        _optionsGetDefault = Marshal.GetDelegateForFunctionPointer<CompressOptionsGetDefaultFn>(NativeLibrary.GetExport(handle, "OodleLZ_CompressOptions_GetDefault"));
        _optionsValidate = Marshal.GetDelegateForFunctionPointer<CompressOptionsValidateFn>(NativeLibrary.GetExport(handle, "OodleLZ_CompressOptions_Validate"));
    }

    /// <summary>Loads oo2core_9_win64.dll out of a game root, if it is there. Returns false when it isn't.</summary>
    public static bool TryLoadFromGame(string gameRoot)
    {
        // Looks only in the root folder itself. A missing file is a soft failure that returns
        // false, but a file that fails to load still throws from Load.
        string dll = Path.Combine(gameRoot, "oo2core_9_win64.dll");
        if (!File.Exists(dll))
            return false;
        Load(dll);
        return true;
    }

    /// <summary>Decompresses raw Oodle bytes into <paramref name="dst"/>; returns the byte count written.</summary>
    public static unsafe int Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        // The caller sizes dst to the expected decompressed length, which is passed as dstLen.
        // Fuzz-safety, CRC checking and verbosity are passed as 0, and every buffer and callback
        // argument as zero. A zero return is treated as failure, so an empty output also throws.
        DecompressFn fn = _decompress ?? throw new InvalidOperationException("Oodle not loaded; call Oodle.Load first.");
        fixed (byte* s = src)
        fixed (byte* d = dst)
        {
            nuint n = fn(s, (nuint)src.Length, d, (nuint)dst.Length, 0, 0, 0, nuint.Zero, nuint.Zero, nuint.Zero, nuint.Zero, nuint.Zero, nuint.Zero, 3);
            if ((nint)n == 0)
                throw new InvalidOperationException("Oodle decompression failed.");
            return (int)n;
        }
    }

    /// <summary>
    /// Used to size dst before Compress; throws if Load has not run.
    /// </summary>
    public static int GetCompressedBufferSizeNeeded(int compressor, int rawSize)
        => (int)(_bufferSizeNeeded ?? throw new InvalidOperationException("Oodle not loaded."))(compressor, (nuint)rawSize);

    /// <summary>
    /// Returns the compressed byte count written to dst; the options pointer may be zero when the
    /// library gave no default.
    /// </summary>
    public static unsafe int Compress(int compressor, int level, ReadOnlySpan<byte> src, Span<byte> dst)
    {
        CompressFn fn = _compress ?? throw new InvalidOperationException("Oodle not loaded.");
        // Obtain patched options (copy + patch + validate) once per (compressor, level), then pass the
        // patched pointer to the compress call.
        nint patchedPtr = GetPatchedOptions(compressor, level);
        fixed (byte* s = src)
        fixed (byte* d = dst)
        {
            // Dictionary, long-range matcher and scratch arguments are all passed as zero.
            nuint n = fn(compressor, s, (nuint)src.Length, d, level, patchedPtr, nuint.Zero, nuint.Zero, nuint.Zero, nuint.Zero);
            if ((nint)n == 0)
                throw new InvalidOperationException("Oodle compression failed.");
            return (int)n;
        }
    }

    /// <summary>
    /// Cdecl delegates matching the native signatures; pointer-sized arguments the code never uses
    /// are typed nuint and passed as zero.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nuint DecompressFn(byte* src, nuint srcLen, byte* dst, nuint dstLen, int fuzzSafe, int checkCrc, int verbosity, nuint decBufBase, nuint decBufSize,
        nuint fpCallback, nuint cbUserData, nuint decoderMem, nuint decoderMemSize, int threadPhase);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nuint CompressFn(int compressor, byte* raw, nuint rawLen, byte* comp, int level, nint pOptions, nuint dictBase, nuint lrm, nuint scratchMem, nuint scratchSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CompressOptionsGetDefaultFn(int compressor, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CompressOptionsValidateFn(nint pOptions);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint CompressedBufferSizeNeededFn(int compressor, nuint rawSize);
}
