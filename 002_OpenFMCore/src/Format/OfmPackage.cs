/*
 * Parses the decrypted package plaintext in a single forward pass. ReadManifest checks the
 * four-byte magic, reads a 32-bit little-endian manifest length and deserializes that many JSON
 * bytes, leaving the stream at the first mod frame. Extract then reads one frame per manifest
 * entry, each a 64-bit little-endian length followed by that many bytes, and copies each frame to
 * its own file. Frames carry no names, so the manifest entry at the same index supplies the file
 * name, and the frames must be read in manifest order.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace OpenFM.Core.Format;

/// <summary>
/// Reads the decrypted OFM plaintext stream: magic "OFMP", manifest length + JSON, then a
/// sequence of [u64 LE length][fifamod bytes] frames in <see cref="OfmManifest.Mods"/> order.
/// </summary>
public static class OfmPackage
{
    private static readonly byte[] Magic = "OFMP"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>Parse the OFM header and its JSON manifest, leaving the stream at the first mod frame.</summary>
    public static OfmManifest ReadManifest(Stream package)
    {
        Span<byte> hdr = stackalloc byte[8];
        package.ReadExactly(hdr);
        // The 8-byte header is "OFMP" followed by the manifest length in bytes 4..7.
        if (!hdr[..4].SequenceEqual(Magic))
            throw new InvalidDataException("Not an OFM package.");
        var manifestLen = BinaryPrimitives.ReadUInt32LittleEndian(hdr[4..]);
        // Bounds the length before allocating. Above Array.MaxLength it cannot fit in an array,
        // and on a seekable stream it cannot exceed the bytes left. A non-seekable stream relies
        // on ReadExactly throwing at end of stream instead.
        if (manifestLen > (uint)Array.MaxLength ||
            (package.CanSeek && manifestLen > package.Length - package.Position))
            throw new InvalidDataException("Invalid OFM manifest length.");
        var json = new byte[(int)manifestLen];
        package.ReadExactly(json);
        // A JSON literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<OfmManifest>(json, JsonOpts)
               ?? throw new InvalidDataException("Empty OFM manifest.");
    }

    /// <summary>
    /// Materialise all mods to <paramref name="destDir"/> as individual .fifamod files, in
    /// manifest list order. Returns the manifest and the extracted file paths (in same order).
    /// </summary>
    public static (OfmManifest Manifest, List<string> Paths) Extract(Stream package, string destDir)
    {
        var manifest = ReadManifest(package);
        Directory.CreateDirectory(destDir);
        var paths = new List<string>(manifest.Mods.Count);

        Span<byte> lenBuf = stackalloc byte[8];
        var buffer = new byte[1 << 20];

        for (int i = 0; i < manifest.Mods.Count; i++)
        {
            package.ReadExactly(lenBuf);
            var frameLen = BinaryPrimitives.ReadUInt64LittleEndian(lenBuf);
            // The index prefix keeps the files ordered and distinct even when two mods share a
            // name. For example, index 3 with "a/b.fifamod" becomes "03_a_b.fifamod". From index
            // 100 on, D2 gives three digits.
            var name = $"{i:D2}_{Sanitize(manifest.Mods[i].File)}";
            var outPath = Path.Combine(destDir, name);
            using (var fs = File.Create(outPath))
            {
                // Copies in 1 MiB chunks, so a large mod never needs a buffer the size of the
                // whole frame.
                long remaining = (long)frameLen;
                while (remaining > 0)
                {
                    int chunk = (int)Math.Min(buffer.Length, remaining);
                    package.ReadExactly(buffer, 0, chunk);
                    fs.Write(buffer, 0, chunk);
                    remaining -= chunk;
                }
            }
            paths.Add(outPath);
        }
        return (manifest, paths);
    }

    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // Replacement runs first, so a name that is empty or only whitespace falls back to
        // "mod.fifamod".
        return string.IsNullOrWhiteSpace(name) ? "mod.fifamod" : name;
    }
}
