using Microsoft.IO;
using Sdk;
using Sdk.Assets;
using Sdk.Games;
using Sdk.Hash;
using Sdk.Managers;
using Sdk.Reflection;

namespace OpenFM.Tests.Sdk;

public class SdkAssetManagerTests
{
    [Fact]
    public async Task AssetManager_loads_ebx_res_chunk_and_legacy_entries_from_a_game_folder_then_from_its_cache()
    {
        TypeRegistry.Register(typeof(ChunkFileCollector));
        TypeRegistry.Register(typeof(ChunkFileManifestRef));
        using var game = new TestGameFolder();
        string cache = Path.Combine(AppContext.BaseDirectory, TestGameFolder.Game.CacheName);
        File.Delete(cache);
        var names = new Dictionary<ulong, string> { [FnvHash.HashString64Lower(TestGameFolder.LegacyName)] = TestGameFolder.LegacyName };

        var fileSystem = new FileSystem(game.Root);
        var manager = new AssetManager(TestGameFolder.Game, new ResourceManager(), fileSystem, new RecyclableMemoryStreamManager());
        InitializationResult result = await manager.InitializeAsync(false, names);

        Assert.Equal(7u, result.Head);
        Assert.Equal("ui/menus", Assert.Single(manager.Bundles).Name);
        EbxAssetEntry collector = manager.GetEbxEntry(TestGameFolder.CollectorName);
        Assert.Equal("ChunkFileCollector", collector.Type);
        Assert.Equal(game.CollectorPartition, collector.PartitionGuid);
        Assert.Same(collector, manager.GetEbxEntry(game.CollectorPartition));
        var instance = Assert.IsType<ChunkFileCollector>(manager.GetEbxPartition(collector).PrimaryInstance);
        Assert.Equal(game.ManifestChunkId, instance.Manifest.ChunkId);

        ResAssetEntry res = manager.GetResEntry(TestGameFolder.ResName);
        Assert.Equal(0xABCDul, res.ResRid);
        Assert.Equal(TestGameFolder.ResData, manager.GetResStream(res).ToArray());
        Assert.Equal(TestGameFolder.BundleChunkData, manager.GetChunkStream(manager.GetChunkEntry(game.BundleChunkId)).ToArray());
        Assert.Equal(3, manager.ChunkCount);

        LegacyFileEntry legacy = manager.LegacyFileManager.GetAssetEntry(TestGameFolder.LegacyName);
        Assert.True(legacy.HasResolvedName);
        Assert.Equal(TestGameFolder.LegacyData, manager.LegacyFileManager.GetAsset(legacy).ToArray());
        Assert.Equal(Sha1Hash.Create(TestGameFolder.LegacyData), legacy.Sha1);
        Assert.Throws<ArgumentException>(() => manager.AddRes("ui/new", global::Sdk.Resources.ResourceType.Invalid, new byte[3], new MemoryStream()));
        Assert.Null(manager.GetResEntry("ui/new"));

        // A second start is served from the cache written by the first.
        Assert.True(File.Exists(cache));
        var cached = new AssetManager(TestGameFolder.Game, new ResourceManager(), fileSystem, new RecyclableMemoryStreamManager());
        await cached.InitializeAsync(false, names);
        Assert.Equal(manager.EbxCount, cached.EbxCount);
        Assert.Equal(game.CollectorPartition, cached.GetEbxEntry(TestGameFolder.CollectorName).PartitionGuid);
        Assert.Equal(TestGameFolder.ResData, cached.GetResStream(cached.GetResEntry(TestGameFolder.ResName)).ToArray());
        Assert.Equal(TestGameFolder.LegacyData, cached.LegacyFileManager.GetAsset(cached.LegacyFileManager.GetAssetEntry(TestGameFolder.LegacyName)).ToArray());
        File.Delete(cache);
    }
}
