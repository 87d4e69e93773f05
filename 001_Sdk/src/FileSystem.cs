/*
 * Mounts a game folder: reads Data/layout.toc and, when present, Patch/layout.toc (DbObject files
 * with the TOC header). The super bundle list comes from the base layout, the install chunks
 * (catalogs) and their super bundles from installManifest, and the head from the patch layout
 * when there is one. CAS files live at {Data|Patch}/Win32/{install chunk}/cas_NN.cas. With the
 * game's initfs key, the files of {Data|Patch}/initfs_Win32 are loaded too (patch over base).
 */
using Sdk.Compression;
using Sdk.DbObject;
using Sdk.Hash;
using Sdk.InitFs;

namespace Sdk;

public sealed class FileSystem
{
    /// <summary>The folders under a game root that hold layered data, base first.</summary>
    public static IReadOnlyList<string> BuildLayerRootDirectories { get; } = ["Data", "Patch"];

    private readonly List<SuperBundleInfo> _superBundles = [];
    private readonly Dictionary<string, byte> _superBundleIndexByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _initFsFiles = new(StringComparer.OrdinalIgnoreCase);

    public string BasePath { get; }

    public uint Head { get; }

    public uint Base { get; }

    /// <summary>The executable's changelist, from the game's changelist file when present; 0 when unknown.</summary>
    public uint ExeChangelist { get; }

    public IReadOnlyList<SuperBundleInfo> SuperBundles => _superBundles;

    /// <summary>Install chunk persistent index to its folder under Win32.</summary>
    public Dictionary<uint, string> Catalogs { get; } = new();

    public FileSystem(string basePath, byte[]? initFsKey = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(basePath);
        BasePath = basePath.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;

        string dataLayoutPath = Path.Combine(BasePath, "Data", "layout.toc");
        if (!File.Exists(dataLayoutPath))
            throw new FileNotFoundException($"No Data/layout.toc in game folder {basePath}", dataLayoutPath);

        DbObject.DbObject dataLayout = DbObjectReader.ReadFile(dataLayoutPath);
        string patchLayoutPath = Path.Combine(BasePath, "Patch", "layout.toc");
        DbObject.DbObject patchLayout = File.Exists(patchLayoutPath) ? DbObjectReader.ReadFile(patchLayoutPath) : null;
        DbObject.DbObject layout = patchLayout ?? dataLayout;

        Head = (uint)layout.GetValue("head", 0);
        Base = (uint)layout.GetValue("base", 0);

        var superBundleCatalog = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        DbObject.DbObject manifest = layout.GetValue<DbObject.DbObject>("installManifest");
        if (manifest?.GetValue<DbObject.DbObject>("installChunks") is { } installChunks)
        {
            foreach (DbObject.DbObject installChunk in installChunks.Items.Cast<DbObject.DbObject>())
            {
                uint index = (uint)installChunk.GetValue("persistentIndex", Catalogs.Count);
                Catalogs[index] = installChunk.GetValue("name", string.Empty);
                if (installChunk.GetValue<DbObject.DbObject>("superBundles") is { } chunkSuperBundles)
                {
                    foreach (object name in chunkSuperBundles.Items)
                        superBundleCatalog.TryAdd((string)name, index);
                }
            }
        }

        foreach (DbObject.DbObject superBundle in dataLayout.GetValue<DbObject.DbObject>("superBundles")?.Items.Cast<DbObject.DbObject>() ?? [])
        {
            string name = superBundle.GetValue<string>("name");
            if (string.IsNullOrEmpty(name) || _superBundleIndexByName.ContainsKey(name))
                continue;
            superBundleCatalog.TryGetValue(name, out uint catalog);
            _superBundleIndexByName[name] = checked((byte)_superBundles.Count);
            _superBundles.Add(new SuperBundleInfo(name, FnvHash.HashString32Lower(name), catalog));
        }

        string changelistPath = Path.Combine(BasePath, "changelist.txt");
        if (File.Exists(changelistPath) && uint.TryParse(File.ReadAllText(changelistPath).Trim(), out uint changelist))
            ExeChangelist = changelist;

        if (initFsKey != null)
        {
            foreach (string layer in new[] { "Patch", "Data" })
            {
                string initFsPath = Path.Combine(BasePath, layer, "initfs_Win32");
                if (!File.Exists(initFsPath))
                    continue;
                using FileStream initFs = File.OpenRead(initFsPath);
                var files = new Dictionary<string, byte[]>();
                InitFsReader.Read(initFs, files, initFsKey);
                foreach (var (name, payload) in files)
                    _initFsFiles.TryAdd(name, payload);
            }
        }

        Oodle.TryLoadFromGame(BasePath);
    }

    public bool HasInitFsFile(string name) => _initFsFiles.ContainsKey(name);

    public byte[]? GetInitFsFile(string name) => _initFsFiles.GetValueOrDefault(name);

    public string GetCasFilePath(uint installChunkPersistentIndex, byte casFileNumber, bool inPatch)
    {
        if (!Catalogs.TryGetValue(installChunkPersistentIndex, out string catalog))
            throw new KeyNotFoundException($"Unknown install chunk {installChunkPersistentIndex}.");
        return Path.Combine(BasePath, inPatch ? "Patch" : "Data", "Win32", catalog, $"cas_{casFileNumber:D2}.cas");
    }

    /// <summary>The super bundle's index; an unknown name throws.</summary>
    public byte GetSuperBundleIndex(string name)
    {
        if (!_superBundleIndexByName.TryGetValue(name, out byte index))
            throw new KeyNotFoundException($"Unknown super bundle \"{name}\".");
        return index;
    }

    public string GetSuperBundleName(byte index) => _superBundles[index].Name;

    public SuperBundleInfo GetSuperBundle(byte index) => _superBundles[index];

    public SuperBundleInfo GetSuperBundle(string name) => _superBundles[GetSuperBundleIndex(name)];
}

/// <summary>A super bundle of the mounted layout: its name, 32-bit FNV name hash and install chunk.</summary>
public sealed record SuperBundleInfo(string Name, uint NameHash, uint InstallChunkPersistentIndex);
