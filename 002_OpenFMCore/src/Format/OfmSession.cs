/*
 * Opens an encrypted package once and exposes each mod as a byte window over one decrypting
 * stream, instead of extracting files to disk. Open reads the key id, obtains a 32-byte key from
 * the provider, wraps the file in a decrypting stream, then walks the frames after the manifest to
 * record each mod's offset and length under an index-prefixed name. Those names form PriorityOrder
 * in manifest order and, reversed, InstallOrder. OfmModSource serves containers, indexes and
 * payloads by opening windows over that shared stream, so they depend on it staying open until
 * Dispose closes it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using OpenFM.Core.Frostbite;
using OpenFM.Core.IO;

namespace OpenFM.Core.Format;

/// <summary>
/// An open OFM package used directly as a writer input: per-mod .fifamod byte windows over one
/// decrypting stream (nothing copied to disk). Dispose closes the package.
/// </summary>
public sealed class OfmSession : IDisposable
{
    private readonly Stream _decrypting;
    private bool _disposed;

    public OfmManifest Manifest { get; }
    public IReadOnlyList<string> PriorityOrder { get; }   // highest priority first (mod list order)
    /// <summary>
    /// For example, priority [00_a, 01_b] gives install [01_b, 00_a], so the highest-priority mod
    /// is applied last.
    /// </summary>
    public IReadOnlyList<string> InstallOrder { get; }    // reverse: lowest first, last writer wins
    public ModSource Source { get; }

    private OfmSession(Stream decrypting, OfmManifest manifest, List<string> priorityOrder,
        Dictionary<string, (long, long, string)> windows)
    {
        _decrypting = decrypting;
        Manifest = manifest;
        PriorityOrder = priorityOrder;
        // Reverses a copy so that PriorityOrder keeps manifest order.
        var install = new List<string>(priorityOrder);
        install.Reverse();
        InstallOrder = install;
        Source = new OfmModSource(decrypting, windows);
    }

    /// <summary>
    /// Open an .ofm directly as a mod source (no on-disk extraction). <paramref name="keyProvider"/> supplies the package key
    /// for the package's key id. PriorityOrder lists the mods in manifest order, so ordering and conflict precedence
    /// match the manifest exactly.
    /// </summary>
    public static OfmSession Open(string ofmPath, IOfmKeyProvider keyProvider)
    {
        ArgumentNullException.ThrowIfNull(ofmPath);
        ArgumentNullException.ThrowIfNull(keyProvider);
        var keyId = OfmContainer.ReadKeyId(ofmPath);
        var key = keyProvider.GetKey(keyId);
        // The size is checked before the file is opened, so a wrong-size key fails without leaving
        // a stream behind.
        if (key.Length != 32)
            throw new InvalidOperationException($"Key for '{keyId}' is {key.Length} bytes, expected 32.");
        var fs = new FileStream(ofmPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        Stream decrypting;
        // If wrapping fails, the raw file stream is closed here. Once wrapped, later failures
        // dispose the decrypting stream instead. The key is zeroed whether or not the call
        // succeeds.
        try { decrypting = OfmContainer.OpenDecryptingStream(fs, key); }
        catch { fs.Dispose(); throw; }
        finally { CryptographicOperations.ZeroMemory(key); }

        try
        {
            // Needs a seekable decrypting stream: it rewinds to the plaintext start, and each
            // frame header is reached by setting Position.
            decrypting.Position = 0;
            var manifest = OfmPackage.ReadManifest(decrypting);
            long pos = decrypting.Position;
            var windows = new Dictionary<string, (long Offset, long Length, string Folder)>(StringComparer.Ordinal);
            var priority = new List<string>(manifest.Mods.Count);
            var lenBuf = new byte[8];
            for (int i = 0; i < manifest.Mods.Count; i++)
            {
                decrypting.Position = pos;
                decrypting.ReadExactly(lenBuf, 0, 8);
                long len = (long)BinaryPrimitives.ReadUInt64LittleEndian(lenBuf);
                long dataOff = pos + 8;
                // Rejects three cases: a u64 length above long.MaxValue (which becomes negative
                // after the cast), a frame running past the stream end, and a length that differs
                // from the manifest's Length. The end check is written as dataOff > Length - len
                // so the addition cannot overflow.
                if (len < 0 || dataOff > decrypting.Length - len || len != manifest.Mods[i].Length)
                    throw new InvalidDataException("Invalid mod frame length in OFM package.");
                // Uses the same naming as OfmPackage.Extract. The index prefix keeps keys unique
                // in the ordinal dictionary even when two mods share a file name.
                var key2 = $"{i:D2}_{Sanitize(manifest.Mods[i].File)}";
                windows[key2] = (dataOff, len, key2);
                priority.Add(key2);          // list order, highest priority first (matches mod list)
                // The next frame header starts directly after this frame's data.
                pos = dataOff + len;
            }
            return new OfmSession(decrypting, manifest, priority, windows);
        }
        catch { decrypting.Dispose(); throw; }
    }

    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "mod.fifamod" : name;
    }

    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (_disposed) return;
        _disposed = true;
        _decrypting.Dispose();
    }

    private sealed class OfmModSource : ModSource
    {
        private Stream _stream;
        private IReadOnlyDictionary<string, (long Offset, long Length, string Folder)> _windows;

        public OfmModSource(Stream stream, IReadOnlyDictionary<string, (long Offset, long Length, string Folder)> windows)
        {
            _stream = stream;
            _windows = windows;
        }

        public override Stream OpenContainer(string key)
        {
            // An unknown key throws KeyNotFoundException from the dictionary indexer.
            var w = _windows[key];
            // Each call returns a new view covering only this mod's bytes of the shared stream.
            return new LockedWindowStream(_stream, w.Offset, w.Length);
        }

        public override FifaMod ReadIndex(string key)
        {
            var w = _windows[key];
            using var view = OpenContainer(key);
            // The index is read from offset 0 of the window, which is the start of the mod. The
            // index-prefixed key is passed as the mod's folder.
            return FifaModReader.Read(view, 0, w.Folder, DataVersion.Unknown, false, null);
        }

        public override byte[] ReadPayload(string key, ResourceData data)
        {
            // The lookup only validates the key, so an unknown key throws before a view is opened.
            _ = _windows[key];
            using var view = OpenContainer(key);
            return FifaModReader.ReadPayload(view, 0, data);
        }
    }
}
