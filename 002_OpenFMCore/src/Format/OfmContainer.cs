/*
 * The on-disk .ofm file. An encrypted pack starts with the magic "OFMC", a version byte and the
 * key id (one length byte, then ASCII); the rest of the file is the package plaintext XORed with
 * the OfmXform keystream of the pack key, counted from the first byte after the header. A file
 * that starts with the package magic "OFMP" is an unencrypted pack and has an empty key id.
 */
using System.Text;
using OpenFM.Core.Crypto;

namespace OpenFM.Core.Format;

public static class OfmContainer
{
    public static readonly byte[] Magic = "OFMC"u8.ToArray();
    public const byte Version = 1;

    /// <summary>The pack's key id; empty for an unencrypted pack.</summary>
    public static string ReadKeyId(string ofmPath)
    {
        using var fs = new FileStream(ofmPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadHeader(fs, out _);
    }

    /// <summary>
    /// Reads the header of <paramref name="file"/> and returns a seekable stream of the plaintext
    /// (position 0 = the first plaintext byte). The stream owns <paramref name="file"/> and keeps
    /// its own copy of <paramref name="key"/>; an unencrypted pack is <paramref name="file"/> itself.
    /// </summary>
    public static Stream OpenDecryptingStream(Stream file, byte[] key)
    {
        file.Position = 0;
        ReadHeader(file, out long dataStart);
        if (dataStart == 0) { file.Position = 0; return file; }
        return new OfmDecryptingStream(file, dataStart, key);
    }

    private static string ReadHeader(Stream s, out long dataStart)
    {
        Span<byte> head = stackalloc byte[6];
        s.ReadExactly(head[..4]);
        if (head[..4].SequenceEqual("OFMP"u8)) { dataStart = 0; return ""; }
        if (!head[..4].SequenceEqual(Magic)) throw new InvalidDataException("Not an OFM container.");
        s.ReadExactly(head.Slice(4, 2));
        if (head[4] != Version) throw new InvalidDataException($"Unsupported OFM container version {head[4]}.");
        var id = new byte[head[5]];
        s.ReadExactly(id);
        dataStart = 6 + id.Length;
        return Encoding.ASCII.GetString(id);
    }
}
