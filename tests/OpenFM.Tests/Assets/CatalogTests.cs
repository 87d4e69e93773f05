using System.Buffers.Binary;
using OpenFM.Core.Assets;
using OpenFM.Core.Frostbite;
using OpenFM.Examples.Assets;
using static OpenFM.Tests.Assets.AssetsTestData;

namespace OpenFM.Tests.Assets;

public class CatalogTests
{
    internal static readonly string[] TextureNames =
    [
        "content/character/kit/kit_80/kit_80/home_0_0/jersey_80_color",
        "content/character/player/player_47/face_47_color",
        "content/character/shoe/shoe_12/shoe_12_color",
        "content/character/wardrobe/top/set/outfit_5/male/top_5_color",
    ];

    /// <summary>Writes the made-up game with one stadium EBX and the four 8x8 BC1 textures above.</summary>
    internal static string BuildGame()
    {
        string dir = Directory.CreateTempSubdirectory("openfm-assets-").FullName;
        var res = new List<MadeUpGame.Res>();
        var chunks = new List<(Guid, byte[])>();
        for (int i = 0; i < TextureNames.Length; i++)
        {
            var id = Guid.NewGuid();
            res.Add(new(TextureNames[i], (ulong)(i + 1), MadeUpGame.TextureResType, new byte[16], MadeUpGame.TextureHeader(8, 8, id)));
            chunks.Add((id, BcnEncoder.EncodeBc1(TextureTests.Gradient(8, 8), 8, 8)));
        }
        MadeUpGame.Build(dir, "win32/characters", [("stadiums/park/stadium", MadeUpGame.StadiumEbx(100, 1f, "Stadiums/Park/Stadium"))], res, chunks);
        return dir;
    }

    [Fact]
    public void CatalogueTreesBundleMapAndReferences()
    {
        string dir = BuildGame();
        var (cat, stats) = AssetCatalog.Build(dir);
        Assert.Equal((1, 1, 4, 4), (stats.Bundles, stats.Ebx, stats.Res, stats.Chunks));
        var ebx = Assert.Single(cat.Ebx);
        Assert.Equal(MadeUpGame.StadiumEbx(100, 1f, "Stadiums/Park/Stadium"), cat.ReadBytes(ebx));
        var shirt = cat.Res.Single(r => r.Name == TextureNames[0]);
        Assert.True(shirt.IsTexture);
        var info = TextureResource.ReadInfo(shirt.ResType, shirt.ResMeta, cat.ReadBytes(shirt));
        Assert.Equal(32, cat.ReadBytes(cat.FindChunk(info.ChunkId)!).Length);

        var tree = LazyAssetTree.ForDataExplorer(cat);
        Assert.Equal(5, tree.Root.TotalAssetCount);   // EBX and RES; chunks stay out of the explorer
        Assert.Equal([TextureNames[0]], tree.Search("jersey").Root.AllAssets().Select(a => a.Name));
        var eager = AssetTree.Build(cat.Res);
        Assert.Equal(["content"], eager.Root.ChildNodes.Select(n => n.Name));
        Assert.Equal(4, eager.Root.TotalAssetCount);

        var map = BundleMap.Build(cat);
        var bundle = Assert.Single(Assert.Single(map.SuperBundles).Bundles);
        Assert.Equal(("win32/characters", 9), (bundle.Name, bundle.LoadAssets().Count));

        var refs = ReferenceIndex.Build(cat, TypeSdk);
        Assert.True(refs.Complete);
        Assert.Equal("stadiums/park/stadium", refs.NameOf(MadeUpGame.PartitionGuid));

        // A raw import becomes the staged edit that the explorer filters then show.
        var overlay = new EditOverlay();
        overlay.Stage(AssetImport.ImportRaw(cat, shirt, cat.ReadBytes(shirt)));
        ExplorerFilters.SyncModifiedFlags(cat, overlay);
        Assert.True(shirt.Modified);
        Assert.Equal([shirt], ExplorerFilters.OnlyModified(tree, overlay).Root.AllAssets());

        var newGuid = Guid.NewGuid();
        var clone = Assert.Single(StadiumClone.CloneGraph(cat, "stadiums/", _ => newGuid).Assets);
        Assert.Equal((MadeUpGame.PartitionGuid, newGuid), (clone.OldPartitionGuid, EbxFixup.Parse(clone.Bytes).PartitionGuid));

        // The cased name stored inside the EBX is recovered, cached and replayed.
        var sweep = CaseSweep.Sweep(cat);
        Assert.Equal(["Stadiums/Park/Stadium"], sweep.Names);
        string cache = Path.Combine(dir, "case.txt");
        CaseSweep.SaveCache(sweep.Names, cache);
        Assert.Equal("Stadiums/Park/Stadium", CaseSweep.LoadCache(cache).Apply("stadiums/park/stadium"));
        Directory.Delete(dir, true);
    }

    /// <summary>A collector manifest with one file entry (name hash, offset 0, size) in chunk table slot 0.</summary>
    static byte[] CollectorManifest(ulong nameHash, uint size, Guid chunk)
    {
        var m = new byte[152];
        BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(4), 80);           // roots (none)
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(12), 1);           // one entry, at 80
        BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(16), 80);
        BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(28), 112);          // cache indices (none)
        BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(40), 112);          // cache records (none)
        BinaryPrimitives.WriteInt64LittleEndian(m.AsSpan(48), 112);          // chunk table
        BinaryPrimitives.WriteUInt64LittleEndian(m.AsSpan(80), nameHash);
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(80 + 20), size);
        chunk.TryWriteBytes(m.AsSpan(112));
        return m;
    }

    [Fact]
    public void LegacyFilesResolveThroughTheCollectorManifest()
    {
        const string path = "data/ui/imgAssets/heads/p1.dds";
        byte[] file = BcnEncoder.ToDds("BC1_UNORM", TextureTests.Gradient(8, 8), 8, 8);
        Guid manifest = Guid.NewGuid(), data = Guid.NewGuid();
        byte[] collector = [.. manifest.ToByteArray(), 16, 0, 0, 0, 1, 0, 0, 0];
        string game = Directory.CreateTempSubdirectory("openfm-legacy-").FullName;
        MadeUpGame.Build(game, "win32/chunkfiles", [("core/chunkfiles/filecollector", collector)], [], [],
            [(manifest, CollectorManifest(Hashing.Fnv1_64(path.ToLowerInvariant()), (uint)file.Length, data)), (data, file)]);

        var names = new LegacyNameDictionary();
        names.AddPlayerHead(1);
        var result = LegacyCatalog.BuildDetailed(AssetCatalog.Build(game).Catalog, LegacyChunkIndex.Build(game), names);
        var legacy = Assert.Single(result.Files);
        Assert.Equal((path, true, "dds"), (legacy.Path, legacy.Resolved, legacy.Extension));
        Assert.Equal(file, LegacyCatalog.ReadBytes(result.Reader, legacy));
        Assert.Equal(("core/chunkfiles/filecollector", 1), (result.Collectors[0].EbxName, result.Collectors[0].EntryCount));
        Assert.Equal([path], LazyAssetTree.Build(LegacyCatalog.ToTreeAssets(result.Files)).Root.AllAssets().Select(a => a.Name));

        // Without the name the file stays listed under its hash.
        var unnamed = LegacyCatalog.BuildDetailed(AssetCatalog.Build(game).Catalog, result.Reader, new LegacyNameDictionary());
        Assert.StartsWith(LegacyCatalog.UnresolvedRoot + "/", Assert.Single(unnamed.Files).Path);
        Directory.Delete(game, true);
    }

    [Fact]
    public void MissingOrBrokenGameFolders()
    {
        string dir = Directory.CreateTempSubdirectory("openfm-assets-").FullName;
        Assert.Throws<FileNotFoundException>(() => AssetCatalog.Build(dir));
        // A toc that does not parse is skipped like a missing one.
        string game = BuildGame();
        File.WriteAllBytes(Path.Combine(game, "Data", "Win32", "globals.toc"), new byte[600]);
        Assert.Equal(0, AssetCatalog.Build(game).Catalog.Total);
        Directory.Delete(dir, true);
        Directory.Delete(game, true);
    }
}
