/*
 * Reads a content layout table from its object tree: head, base and execution values, plus
 * top-level super bundle names taken from objects with a name field. It also reads install chunks
 * from installManifest, each with a name, a persistent index and a plain-string super bundle list.
 */
namespace OpenFM.Core.Frostbite;

public sealed class InstallChunkInfo
{
    public required string Name { get; init; }
    public uint PersistentIndex { get; init; }
    public List<string> SuperBundles { get; } = [];
}

public sealed class LayoutToc
{
    public List<string> SuperBundles { get; } = [];
    public List<InstallChunkInfo> InstallChunks { get; } = [];
    public uint Head { get; init; }
    public int Base { get; init; }
    public bool Execution { get; init; }

    public static LayoutToc Load(string path) => Parse(DbObjectReader.ReadFile(File.ReadAllBytes(path)));

    public static LayoutToc Parse(DbObject root)
    {
        var toc = new LayoutToc
        {
            Head = (uint)root.GetLong("head"),
            Base = root.GetInt("base"),
            Execution = root.GetBool("execution")
        };

        foreach (var sbObj in root.GetArray("superBundles"))
        {
            var name = sbObj.GetString("name");
            if (name is not null)
                toc.SuperBundles.Add(name);
        }

        var manifest = root.Get("installManifest");
        // Without installManifest, InstallChunks stays empty.
        if (manifest is not null)
        {
            foreach (var ic in manifest.GetArray("installChunks"))
            {
                // A chunk without a name gets an empty string rather than being skipped, unlike
                // top-level super bundle entries.
                var chunk = new InstallChunkInfo
                {
                    Name = ic.GetString("name") ?? "",
                    PersistentIndex = (uint)ic.GetInt("persistentIndex")
                };
                foreach (var s in ic.GetArray("superBundles"))
                {
                    var bundle = s.AsString;
                    if (bundle is not null)
                        chunk.SuperBundles.Add(bundle);
                }

                toc.InstallChunks.Add(chunk);
            }
        }

        return toc;
    }

    /// <summary>
    /// Strips one leading "Win32/" in any case and lowercases the rest, so "WIN32/Data/Main"
    /// becomes "data/main". Other prefixes are kept.
    /// </summary>
    public static string NormalizeSuperBundleName(string layoutName)
    {
        var n = layoutName;
        if (n.StartsWith("Win32/", StringComparison.OrdinalIgnoreCase))
            n = n[6..];
        return n.ToLowerInvariant();
    }
}
