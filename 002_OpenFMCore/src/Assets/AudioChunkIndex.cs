/*
 * Builds a map from chunk GUID to the cas file, offset and size holding it, then reads chunks
 * through that map. Build first reads both layout tocs to learn each install chunk's folder name.
 * It then loads every superbundle toc under the Win32 folders and records each chunk whose catalog
 * id names a known install chunk. The map is filled only inside Build and is read afterwards by
 * TryLocate and ReadChunkBytes.
 */
using System.Buffers.Binary;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>
/// Precomputed GUID → (cas file, offset, size) index. It lets a chunk be located and read no matter
/// which install chunk's cas folder holds it. One scan of the superbundle tocs is done up front, so each
/// later lookup is a dictionary hit.
/// </summary>
public sealed class AudioChunkIndex
{
    /// <summary>The location of one chunk in the install. <c>CasPath</c> is the absolute path of the
    /// cas_NN.cas file holding the bytes. <c>Offset</c> and <c>Size</c> are the chunk's location within
    /// that cas. Size is the on-disk (possibly still-compressed) byte count.</summary>
    public readonly record struct ChunkLocation(string CasPath, uint Offset, uint Size);

    /// <summary>
    /// Filled only by Build through TryAdd, so the first location recorded for a GUID is the one
    /// kept.
    /// </summary>
    private readonly Dictionary<Guid, ChunkLocation> _byId = new();
    public int Count => _byId.Count;

    /// <summary>
    /// Reads the install chunks of Patch and Data layout.toc. It then walks every *.toc under Patch/Win32
    /// and Data/Win32 (including subfolders) and indexes every chunk whose catalog id maps to a known
    /// install chunk. The first location seen for each chunk is kept. Patch is walked first, so Patch
    /// wins over Data.
    /// </summary>
    public static AudioChunkIndex Build(string gameDir)
    {
        var idx = new AudioChunkIndex();

        // Map install-chunk persistent index → install-chunk name (its folder under Win32).
        var nameToId = new Dictionary<uint, string>();
        // The Patch layout is read first and TryAdd keeps the first name for each persistent
        // index, so Patch names win when both layouts list the same index.
        foreach (var tocPath in new[] { Path.Combine(gameDir,"Patch","layout.toc"), Path.Combine(gameDir,"Data","layout.toc") })
        {
            if (!File.Exists(tocPath)) continue;
            try
            {
                var toc = LayoutToc.Load(tocPath);
                foreach (var ic in toc.InstallChunks) nameToId.TryAdd(ic.PersistentIndex, ic.Name);
            } catch { /* layout unreadable — its install chunks are skipped */ }
        }

        foreach (var kind in new[] { "Patch", "Data" })
        {
            var dir = Path.Combine(gameDir, kind, "Win32");
            if (!Directory.Exists(dir)) continue;
            // AllDirectories so subdirs of Patch (e.g. Patch/Win32/<Language>) get indexed too; the Patch
            // override semantics still hold via TryAdd — first hit wins and Patch is iterated first.
            foreach (var sbPath in Directory.EnumerateFiles(dir, "*.toc", SearchOption.AllDirectories))
            {
                SuperBundleToc sb;
                // A toc that fails to load is skipped without stopping the scan.
                try { sb = SuperBundleToc.Load(sbPath, true, true); }
                catch { continue; }
                foreach (var c in sb.Chunks)
                {
                    // A chunk whose catalog id has no install-chunk name cannot be given a folder
                    // path, so it is left out.
                    if (!nameToId.TryGetValue(c.CatalogId, out var lname)) continue;
                    var rel  = lname.Replace('/', Path.DirectorySeparatorChar);
                    // The Patch or Data root comes from the chunk's own Patch flag, not from the
                    // folder being walked: name a/b with CasIndex 3 and the flag set gives
                    // Patch/Win32/a/b/cas_03.cas.
                    var path = Path.Combine(gameDir, c.Patch ? "Patch" : "Data", "Win32", rel,
                                            $"cas_{c.CasIndex:D2}.cas");
                    idx._byId.TryAdd(c.Id, new ChunkLocation(path, c.DataOffset, c.Size));
                }
            }
        }
        return idx;
    }

    /// <summary>True when the index has any record of <paramref name="chunkId"/>.</summary>
    public bool TryLocate(Guid chunkId, out ChunkLocation location) => _byId.TryGetValue(chunkId, out location);

    /// <summary>
    /// Reads a chunk's on-disk bytes and decompresses them. Returns null when the chunk isn't in the
    /// index or when its cas file is gone.
    /// </summary>
    public byte[]? ReadChunkBytes(Guid chunkId)
    {
        // A missing index entry or a missing cas file yields null rather than an exception.
        if (!_byId.TryGetValue(chunkId, out var loc) || !File.Exists(loc.CasPath)) return null;
        using var fs = new FileStream(loc.CasPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Offset and Size come straight from the toc; ReadExactly throws if the file ends before
        // Size bytes are read.
        fs.Position = loc.Offset;
        var buf = new byte[loc.Size];
        fs.ReadExactly(buf);
        // The on-disk bytes go to Decompression.DecompressResource, and its result is what the
        // caller receives.
        return Decompression.DecompressResource(buf);
    }
}
