using Microsoft.IO;
using Sdk;
using Sdk.Assets;
using Sdk.Games;
using Sdk.Hash;
using Sdk.Managers;
using OpenFM.Stubs.ModdingGame;
using static OpenFM.Stubs.ModdingGame.ModdingGameBuilder;

namespace OpenFM.Tests.Sdk;

public class SdkAssetManagerTests
{
    [Fact]
    public async Task AssetManager_loads_ebx_res_chunk_and_legacy_entries_from_a_game_folder_then_from_its_cache()
    {
        using var game = new TestGameFolder();
        string cache = Path.Combine(AppContext.BaseDirectory, TestGameFolder.Game.CacheName);
        File.Delete(cache);
        var names = new Dictionary<ulong, string> { [FnvHash.HashString64Lower(LegacyName)] = LegacyName };

        var fileSystem = new FileSystem(game.Root);
        var manager = new AssetManager(TestGameFolder.Game, new ResourceManager(), fileSystem, new RecyclableMemoryStreamManager());
        InitializationResult result = await manager.InitializeAsync(false, names);

        Assert.Equal((uint)Head, result.Head);
        Assert.Equal("ui/scoreboard", Assert.Single(manager.Bundles).Name);
        EbxAssetEntry collector = manager.GetEbxEntry(CollectorName);
        Assert.Equal(nameof(ChunkFileCollector), collector.Type);
        Assert.Equal(CollectorPartitionGuid, collector.PartitionGuid);
        Assert.Same(collector, manager.GetEbxEntry(CollectorPartitionGuid));
        var instance = Assert.IsType<ChunkFileCollector>(manager.GetEbxPartition(collector).PrimaryInstance);
        Assert.Equal(ManifestChunkId, instance.Manifest.ChunkId);

        ResAssetEntry res = manager.GetResEntry(ResName);
        Assert.Equal(42ul, res.ResRid);
        Assert.Equal(Original("res"), manager.GetResStream(res).ToArray());
        Assert.Equal(Original("chunk"), manager.GetChunkStream(manager.GetChunkEntry(ChunkId)).ToArray());
        Assert.Equal(3, manager.ChunkCount);

        LegacyFileEntry legacy = manager.LegacyFileManager.GetAssetEntry(LegacyName);
        Assert.True(legacy.HasResolvedName);
        Assert.Equal(Original("legacy"), manager.LegacyFileManager.GetAsset(legacy).ToArray());
        Assert.Equal(Sha1Hash.Create(Original("legacy")), legacy.Sha1);
        // An unmodified game chunk added under a new legacy name serves its own bytes.
        ChunkAssetEntry gameChunk = manager.GetChunkEntry(ChunkId);
        LegacyFileEntry linked = manager.LegacyFileManager.AddAsset("data/linked.bin", ChunkId, gameChunk.OriginalSize, gameChunk.Size, CollectorName);
        Assert.Equal(Original("chunk"), manager.LegacyFileManager.GetAsset(linked).ToArray());
        Assert.Throws<ArgumentException>(() => manager.AddRes("ui/new", global::Sdk.Resources.ResourceType.Invalid, new byte[3], new MemoryStream()));
        Assert.Null(manager.GetResEntry("ui/new"));

        // A second start is served from the cache written by the first.
        Assert.True(File.Exists(cache));
        var cached = new AssetManager(TestGameFolder.Game, new ResourceManager(), fileSystem, new RecyclableMemoryStreamManager());
        await cached.InitializeAsync(false, names);
        Assert.Equal(manager.EbxCount, cached.EbxCount);
        Assert.Equal(CollectorPartitionGuid, cached.GetEbxEntry(CollectorName).PartitionGuid);
        Assert.Equal(Original("res"), cached.GetResStream(cached.GetResEntry(ResName)).ToArray());
        Assert.Equal(Original("legacy"), cached.LegacyFileManager.GetAsset(cached.LegacyFileManager.GetAssetEntry(LegacyName)).ToArray());
        File.Delete(cache);
    }
}
