using System.Security.Cryptography;
using System.Text;
using Modding;
using Modding.ChunkFile;
using OpenFM.Core.Format;
using OpenFM.Stubs.ModdingGame;
using Sdk;
using Sdk.BundleRefTable;
using Sdk.Compression;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Hash;
using Sdk.SuperBundles.Toc;
using static OpenFM.Stubs.ModdingGame.ModdingGameBuilder;

namespace OpenFM.Tests.Modding;

public sealed class ModdingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("modding-").FullName;
    private string GameDir => Path.Combine(_dir, "game");

    public void Dispose() => Directory.Delete(_dir, true);

    private string Mod(string name, params ModAsset[] assets)
    {
        var path = Path.Combine(_dir, name);
        WriteMod(path, name, assets);
        return path;
    }

    private static byte[] Payload(Stream source, long offset, int length)
    {
        var block = new byte[length];
        source.Position = offset;
        source.ReadExactly(block);
        return Decompression.Decompress(new MemoryStream(block)).ToArray();
    }

    [Fact]
    public void Reads_a_mod_with_ebx_res_chunk_and_legacy_entries()
    {
        var legacyId = Guid.NewGuid();
        var doc = NewMod("several",
            new("ebx", EbxName, "ebx data"u8.ToArray()),
            new("res", ResName, "res data"u8.ToArray()),
            new("chunk", "", "chunk data"u8.ToArray(), ChunkId),
            new("chunk", "", "legacy data"u8.ToArray(), legacyId, "data/compdata/teams.txt"));
        // A version 2 Res added to another bundle carries its type and rid; one that only
        // replaces the game's does not.
        var block = Block("added res"u8.ToArray());
        doc.Res.Insert(0, new DocRes { Name = "ui/scoreboard/added_res", Sha1 = SHA1.HashData(block), Payload = block, ResType = 0x1234, ResRid = 42, AddedBundleHashes = [7] });
        var path = Path.Combine(_dir, "several.fifamod");
        WriteMod(path, doc);

        var mod = ModReader.Read(path, Game, "FC27");

        Assert.Equal(("FC27", 27001u), (mod.GameName, mod.ExeChangelist));
        Assert.Equal(EbxName, Assert.Single(mod.Ebx).Name);
        Assert.Equal([("ui/scoreboard/added_res", 0x1234u, 42ul, 1), (ResName, 0u, 0ul, 0)],
            mod.Res.Select(res => (res.Name, res.ResType, res.ResRid, res.Common.AddBundleNameHashes64.Length)));
        Assert.Equal(2, mod.Chunks.Length);
        var legacy = mod.Chunks[1];
        Assert.Equal(("data/compdata/teams.txt", FnvHash.HashString64Lower("data/compdata/teams.txt"), legacyId),
            (legacy.LegacyFileName, legacy.LegacyFileNameHash, legacy.Id));
        Assert.Null(mod.Chunks[0].LegacyFileName);
        using var file = File.OpenRead(path);
        Assert.Equal("ebx data", Encoding.UTF8.GetString(Payload(file, mod.Ebx[0].Common.FileOffset, mod.Ebx[0].Common.Length)));
        Assert.Equal("legacy data", Encoding.UTF8.GetString(Payload(file, legacy.Common.FileOffset, legacy.Common.Length)));
    }

    [Fact]
    public void Reading_rejects_another_game_a_wrong_length_and_a_non_mod()
    {
        var path = Mod("a.fifamod", new ModAsset("ebx", EbxName, "x"u8.ToArray()));
        Assert.Contains("game mismatch", Assert.Throws<InvalidDataException>(() => ModReader.Read(path, Game, "FC26")).Message);

        File.AppendAllText(path, "!");
        Assert.Contains("invalid length", Assert.Throws<InvalidDataException>(() => ModReader.Read(path, Game, "FC27")).Message);

        var notAMod = Path.Combine(_dir, "not.fifamod");
        File.WriteAllText(notAMod, "definitely not a mod file");
        Assert.Throws<InvalidDataException>(() => ModReader.Read(notAMod, Game, "FC27"));
        Assert.False(ModReader.TryReadGameName(notAMod, out _));
    }

    [Fact]
    public void A_table_count_larger_than_the_file_is_refused()
    {
        var path = Mod("empty.fifamod");
        var bytes = File.ReadAllBytes(path);
        // No assets: the file ends with the added-bundle, Ebx, Res and chunk counts (3 bytes each)
        // and the manifest and bundle reference table counts (1 byte each).
        bytes.AsSpan(bytes.Length - 11, 3).Fill(0xFF);
        File.WriteAllBytes(path, bytes);

        Assert.Contains("truncated or corrupt", Assert.Throws<InvalidDataException>(() => ModReader.Read(path, Game, "FC27")).Message);
    }

    [Fact]
    public async Task Two_mods_changing_one_asset_apply_with_the_later_mod_winning()
    {
        Build(GameDir);
        var a = Mod("a.fifamod", new("ebx", EbxName, "layout from A"u8.ToArray()), new("res", ResName, "res from A"u8.ToArray()));
        var b = Mod("b.fifamod", new("ebx", EbxName, "layout from B"u8.ToArray()), new("chunk", "", "chunk from B"u8.ToArray(), ChunkId));
        var fs = new FileSystem(GameDir);
        var mods = new[] { a, b }.Select(p => ModReader.Read(p, Game, "FC27")).ToList();
        using var executor = new ModExecutor(fs, Game) { OfflineQaSkipBaseFileLinks = true };

        Assert.Equal(0, await executor.ExecuteAsync(mods));

        var modData = Path.Combine(GameDir, "ModData");
        MutableSuperBundleToc toc;
        using (var stream = File.OpenRead(Path.Combine(modData, "Data", "Win32", SuperBundleName + ".toc")))
            toc = MutableSuperBundleTocReader.Read(stream, Game);
        var bundle = toc.InlineReadBundles[BundleName];
        // Entries: the layout, collector and registry Ebx, the Res and the bundle reference table,
        // the chunk; only the layout, the Res and the chunk changed.
        Assert.Equal([true, false, false, true, false, true], bundle.Entries.Select(e => e.InPatch));
        using var cas = File.OpenRead(Path.Combine(modData, "Patch", "Win32", "basegame", "cas_01.cas"));
        string Read(int index) => Encoding.UTF8.GetString(Payload(cas, bundle.Entries[index].Offset, (int)bundle.Entries[index].Size));
        Assert.Equal(("layout from B", "res from A", "chunk from B"), (Read(0), Read(3), Read(5)));
        Assert.True(File.Exists(Path.Combine(modData, "Patch", "mods.json")));
    }

    /// <summary>
    /// FC27's formats with every codec storing blocks raw, for the steps that compress what they
    /// generate, where FC27 itself needs the compression library.
    /// </summary>
    private sealed class StoredFc27 : FIFAGameInfo
    {
        public override string Name => "FC27";
        public override Version FrostbiteVersion => FrostbiteVersions.V2025_1_2;
        public override CodecMethod EbxCodecMethod => CodecMethod.None;
        public override CodecMethod ResCodecMethod => CodecMethod.None;
        public override CodecMethod ChunkCodecMethod => CodecMethod.None;
        public override CodecMethod LegacyCodecMethod => CodecMethod.None;
    }

    [Fact]
    public async Task A_legacy_file_is_added_to_its_chunk_file_manifest_and_the_collector_follows()
    {
        Build(GameDir);
        var legacyId = Guid.NewGuid();
        var path = Path.Combine(_dir, "legacy.fifamod");
        var doc = NewMod("legacy", new ModAsset("chunk", "", "teams data"u8.ToArray(), legacyId, "data/compdata/teams.txt", Added: true, SuperBundleHash: SuperBundleHash));
        doc.Collectors.Add(new DocCollector { Key = CollectorName, ManifestChunkId = ManifestChunkId, SuperBundleHash = SuperBundleHash });
        WriteMod(path, doc);
        var fs = new FileSystem(GameDir);
        using var executor = new ModExecutor(fs, new StoredFc27()) { OfflineQaSkipBaseFileLinks = true };

        await executor.ExecuteAsync([ModReader.Read(path, Game, "FC27")]);

        var (toc, cas) = OpenModData();
        using var _ = cas;
        var legacy = toc.Chunks[legacyId];
        Assert.Equal("teams data", Encoding.UTF8.GetString(Payload(cas, legacy.Offset, (int)legacy.Size)));
        var manifestChunk = toc.Chunks[ManifestChunkId];
        var manifestData = Payload(cas, manifestChunk.Offset, (int)manifestChunk.Size);
        var record = MutableChunkFileManifest.Read(new MemoryStream(manifestData), Game).FileRecords.Single(r => r.ChunkId == legacyId);
        Assert.Equal((FnvHash.HashString64Lower("data/compdata/teams.txt"), legacyId), (record.NameHash, record.ChunkId));
        var collectorEntry = toc.InlineReadBundles[BundleName].Entries[1];
        Assert.True(collectorEntry.InPatch);
        using var reader = BaseEbxPartitionReader.CreateReader(new MemoryStream(Payload(cas, collectorEntry.Offset, (int)collectorEntry.Size)), fs, Game.FrostbiteVersion);
        var collector = Assert.IsType<ChunkFileCollector>(reader.ReadPartition<EbxPartition>().PrimaryInstance);
        Assert.Equal((ManifestChunkId, (uint)manifestData.Length), (collector.Manifest.ChunkId, collector.Manifest.DataSize));
    }

    [Fact]
    public async Task Lua_changes_are_appended_to_the_player_script_a_mod_ships()
    {
        Build(GameDir);
        var (scriptId, kitScriptId) = (Guid.NewGuid(), Guid.NewGuid());
        const string script = "data/fifarna/lua/assets/player.lua";
        var a = NewMod("a", new ModAsset("chunk", "", "Base()\n"u8.ToArray(), scriptId, script, Added: true, SuperBundleHash: SuperBundleHash),
            new ModAsset("chunk", "", "Kit()\n"u8.ToArray(), kitScriptId, "data/fifarna/lua/assets/player_kit.lua", Added: true, SuperBundleHash: SuperBundleHash));
        a.Collectors.Add(new DocCollector { Key = CollectorName, ManifestChunkId = ManifestChunkId, SuperBundleHash = SuperBundleHash });
        a.PlayerLua.Add(new LuaTarget { Key = "Faces", Scripts = { "AssignFace" }, Args = { new() { "1", "2" } } });
        var b = NewMod("b");
        b.PlayerLua.Add(new LuaTarget { Key = "Kits", Scripts = { "AssignKit(3)" }, Args = { new() } });
        b.PlayerLua.Add(new LuaTarget { Key = PlayerKitLuaModification.Keys.WarmupKits, Scripts = { "VcWarmup" }, Args = { new() { "4" } } });
        WriteMod(Path.Combine(_dir, "a.fifamod"), a);
        WriteMod(Path.Combine(_dir, "b.fifamod"), b);
        using var executor = new ModExecutor(new FileSystem(GameDir), new StoredFc27()) { OfflineQaSkipBaseFileLinks = true };

        await executor.ExecuteAsync([ModReader.Read(Path.Combine(_dir, "a.fifamod"), Game, "FC27"), ModReader.Read(Path.Combine(_dir, "b.fifamod"), Game, "FC27")]);

        var (toc, cas) = OpenModData();
        using var _ = cas;
        var chunk = toc.Chunks[scriptId];
        const string merged = "Base()\n-- a.fifamod\nAssignFace(1, 2)\n-- b.fifamod\nAssignKit(3)\n";
        Assert.Equal(merged, Encoding.UTF8.GetString(Payload(cas, chunk.Offset, (int)chunk.Size)));
        var kit = toc.Chunks[kitScriptId];
        Assert.Equal("Kit()\n-- b.fifamod\nVcWarmup(4)\n", Encoding.UTF8.GetString(Payload(cas, kit.Offset, (int)kit.Size)));
        var manifestChunk = toc.Chunks[ManifestChunkId];
        var record = MutableChunkFileManifest.Read(new MemoryStream(Payload(cas, manifestChunk.Offset, (int)manifestChunk.Size)), Game).FileRecords.Single(r => r.ChunkId == scriptId);
        Assert.Equal((ModExecutorHelperData.PlayerLuaHash, (uint)merged.Length), (record.NameHash, record.Size));
    }

    [Fact]
    public async Task An_added_ebx_is_listed_in_the_bundle_reference_table_it_asks_for()
    {
        Build(GameDir);
        var path = Path.Combine(_dir, "brt.fifamod");
        var doc = NewMod("brt", new ModAsset("ebx", "ui/scoreboard/extra", "extra"u8.ToArray(), Added: true, BundleRefTableId: 7, BundleRefPath: BundleName));
        doc.BundleRefTables.Add(new DocBrt { Key = 7, Value = BundleRefTableName });
        WriteMod(path, doc);
        using var executor = new ModExecutor(new FileSystem(GameDir), new StoredFc27()) { OfflineQaSkipBaseFileLinks = true };

        await executor.ExecuteAsync([ModReader.Read(path, Game, "FC27")]);

        var modData = Path.Combine(GameDir, "ModData");
        MutableSuperBundleToc toc;
        using (var stream = File.OpenRead(Path.Combine(modData, "Data", "Win32", SuperBundleName + ".toc")))
            toc = MutableSuperBundleTocReader.Read(stream, Game);
        var entry = toc.InlineReadBundles[BundleName].Entries[4];
        Assert.True(entry.InPatch);
        using var cas = File.OpenRead(Path.Combine(modData, "Patch", "Win32", "basegame", "cas_01.cas"));
        var table = BundleRefTableReader.Read(new MemoryStream(Payload(cas, entry.Offset, (int)entry.Size)), Game.FrostbiteVersion);
        var bundleRef = table.BundleRefs[BundleName];
        var lookup = table.AssetLookups[FnvHash.HashString64("extra")];
        Assert.Equal(("ui/scoreboard/extra", bundleRef.Index), (lookup.AssetPath, lookup.BundleRefIndex));
    }

    [Fact]
    public async Task Registries_routing_one_key_to_different_overlays_stop_the_apply()
    {
        Build(GameDir);
        var a = Mod("a.fifamod", Scoreboard("tournament_a", 31, "a"));
        var b = Mod("b.fifamod", Scoreboard("tournament_a", 32, "b"));
        using var executor = new ModExecutor(new FileSystem(GameDir), Game) { OfflineQaSkipBaseFileLinks = true };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => executor.ExecuteAsync([ModReader.Read(a, Game, "FC27"), ModReader.Read(b, Game, "FC27")]));
        Assert.Contains("Conflicting private scoreboard registry key", error.Message);
    }

    [Fact]
    public async Task Registries_of_two_mods_are_merged_so_both_routes_stay_reachable()
    {
        var library = Path.Combine(AppContext.BaseDirectory, "oo2core_9_win64.dll");
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null && !File.Exists(library); dir = dir.Parent)
            library = Path.Combine(dir.FullName, "stubs", "out", "oo2core_9_win64.dll");
        Build(GameDir, library);
        var a = Mod("a.fifamod", Scoreboard("tournament_a", 31, "a"));
        var b = Mod("b.fifamod", Scoreboard("tournament_b", 32, "b"));
        var fs = new FileSystem(GameDir);
        using var executor = new ModExecutor(fs, Game) { OfflineQaSkipBaseFileLinks = true };

        Assert.Equal(0, await executor.ExecuteAsync([ModReader.Read(a, Game, "FC27"), ModReader.Read(b, Game, "FC27")]));

        var modData = Path.Combine(GameDir, "ModData");
        MutableSuperBundleToc toc;
        using (var stream = File.OpenRead(Path.Combine(modData, "Data", "Win32", SuperBundleName + ".toc")))
            toc = MutableSuperBundleTocReader.Read(stream, Game);
        var entry = toc.InlineReadBundles[BundleName].Entries[2];
        using var cas = File.OpenRead(Path.Combine(modData, "Patch", "Win32", "basegame", "cas_01.cas"));
        var routes = OverlayRegistryMerger.ReadRoutes(Payload(cas, entry.Offset, (int)entry.Size), fs, Game);
        Assert.Equal(["tournament_a", "tournament_b"], routes.Keys.Order());
    }

    [Fact]
    public async Task Revert_swaps_the_mod_data_folders_in_and_keeps_the_originals()
    {
        Build(GameDir);
        var fs = new FileSystem(GameDir);
        var mods = new List<Mod> { ModReader.Read(Mod("a.fifamod", new ModAsset("ebx", EbxName, "A"u8.ToArray())), Game, "FC27") };
        using var executor = new ModExecutor(fs, Game) { OfflineQaSkipBaseFileLinks = true };
        await executor.ExecuteAsync(mods);

        await executor.RevertInstallation("ModData");

        Assert.True(File.Exists(Path.Combine(GameDir, "Data", "Modding.FET")));
        Assert.True(File.Exists(Path.Combine(GameDir, "Patch", "mods.json")));
        Assert.True(File.Exists(Path.Combine(GameDir, "original_Data", "layout.toc")));
        Assert.False(Directory.Exists(Path.Combine(GameDir, "ModData", "Data")));
    }

    [Fact]
    public async Task Revert_without_mod_data_fails_before_touching_the_game()
    {
        Build(GameDir);
        using var executor = new ModExecutor(new FileSystem(GameDir), Game);

        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => executor.RevertInstallation("ModData"));
        Assert.True(File.Exists(Path.Combine(GameDir, "Data", "layout.toc")));
        Assert.False(Directory.Exists(Path.Combine(GameDir, "original_Data")));
    }

    private (MutableSuperBundleToc Toc, FileStream Cas) OpenModData()
    {
        var modData = Path.Combine(GameDir, "ModData");
        using var stream = File.OpenRead(Path.Combine(modData, "Data", "Win32", SuperBundleName + ".toc"));
        return (MutableSuperBundleTocReader.Read(stream, Game), File.OpenRead(Path.Combine(modData, "Patch", "Win32", "basegame", "cas_01.cas")));
    }
}
