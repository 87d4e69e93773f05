using OpenFM.Stubs.ModdingGame;
using Sdk;
using Sdk.ChunkFile;
using Sdk.Games;
using Sdk.SuperBundles.Toc;

namespace OpenFM.Tests.Sdk;

public class SdkGameFolderTests
{
    [Fact]
    public void Game_profile_is_picked_by_name_and_mounts_the_game_folder()
    {
        GameInfo game = GameInfo.FindGameInfos().Single(g => g.Name == "FC27");
        Assert.Equal("fc27.cache", game.CacheName);
        Assert.True(game.UsesHashedChunkFileManifestFormat);
        Assert.False(GameInfo.FindGameInfos().Single(g => g.Name == "FC24").UsesHashedChunkFileManifestFormat);

        using var folder = new TestGameFolder();
        File.WriteAllText(Path.Combine(folder.Root, "changelist.txt"), "123456");
        byte[] key = Enumerable.Repeat((byte)7, 16).ToArray();
        using (var initFs = File.Create(Path.Combine(folder.Root, "Data", "initfs_Win32")))
            global::Sdk.InitFs.InitFsWriter.WriteModifiedInitFs(new() { ["Scripts/boot.lua"] = [5] }, key, new Dictionary<string, byte[]>(), initFs);
        var fs = new FileSystem(folder.Root, key);
        Assert.Equal(new byte[] { 5 }, fs.GetInitFsFile("Scripts/boot.lua"));
        Assert.False(new FileSystem(folder.Root).HasInitFsFile("Scripts/boot.lua"));
        Assert.Equal((uint)ModdingGameBuilder.Head, fs.Head);
        Assert.Equal(123456u, game.GetSdkVersionKey(fs));
        Assert.Equal(["globals"], fs.SuperBundles.Select(s => s.Name));
        Assert.Equal(0, fs.GetSuperBundleIndex("GLOBALS"));
        Assert.Equal(Path.Combine(folder.Root, "Patch", "Win32", "basegame", "cas_03.cas"), fs.GetCasFilePath(0, 3, inPatch: true));

        Assert.Throws<KeyNotFoundException>(() => fs.GetSuperBundleIndex("missing"));
        Assert.Throws<KeyNotFoundException>(() => fs.GetCasFilePath(9, 1, false));
        Assert.Throws<FileNotFoundException>(() => new FileSystem(Path.Combine(folder.Root, "nowhere")));
        Assert.Throws<ArgumentNullException>(() => game.CanOpenAsset(null));
    }

    [Fact]
    public void SuperBundle_toc_is_read_and_mutated()
    {
        Guid chunkId = Guid.NewGuid();
        byte[] toc = TestGameFolder.BuildToc("Win32/ui/menus", (100, 40), [(0, 10), (10, 20)], [(chunkId, (200, 30))]);
        MutableSuperBundleToc mutable = MutableSuperBundleTocReader.Read(new MemoryStream(toc), TestGameFolder.Game);

        MutableSuperBundleToc.InlineReadBundle bundle = mutable.InlineReadBundles["Win32/ui/menus"];
        Assert.Equal(100u, bundle.ManifestOffset);
        Assert.Equal([0u, 10u], bundle.Entries.Select(e => e.Offset));
        Assert.Equal(1, bundle.Entries[1].CasFileNumber);
        Assert.Equal(200u, mutable.Chunks[chunkId].Offset);

        var added = new MutableSuperBundleToc.Chunk(Guid.NewGuid(), true, 0, 2, 0, 8) { LoadPlanFlags = 0 };
        mutable.AddChunk(added);
        mutable.AddBundle(new MutableSuperBundleToc.Bundle { Name = "Win32/ui/new", Offset = MutableSuperBundleToc.Bundle.RemovedBundleOffset });
        Assert.True(mutable.Bundles["Win32/ui/new"].IsRemovedBundle);
        Assert.Throws<ArgumentException>(() => mutable.AddChunk(added));
        Assert.Throws<ArgumentException>(() => mutable.AddInlineReadBundle(new() { Bundle = bundle.Bundle, Entries = [] }));

        SuperBundleToc read = SuperBundleTocReader.Read(new MemoryStream(toc), TestGameFolder.Game);
        Assert.Equal(2, Assert.Single(read.InlineReadBundles).Entries.Length);

        // Written back, the mutation reads again.
        var written = new MemoryStream();
        SuperBundleTocWriter.Write(written, mutable, TestGameFolder.Game, bundlesAdded: true);
        written.Position = 0;
        MutableSuperBundleToc again = MutableSuperBundleTocReader.Read(written, TestGameFolder.Game);
        Assert.True(again.Chunks[added.Guid].InPatch);
        Assert.Equal(2, again.Chunks[added.Guid].CasFileNumber);
        Assert.Equal([0u, 10u], again.InlineReadBundles["Win32/ui/menus"].Entries.Select(e => e.Offset));

        // Huffman-compressed bundle names decode to the same bundle.
        byte[] huffmanToc = TestGameFolder.BuildToc("Win32/ui/menus", (100, 40), [(0, 10)], [(chunkId, (200, 30))], huffmanNames: true);
        Assert.Equal("Win32/ui/menus", MutableSuperBundleTocReader.Read(new MemoryStream(huffmanToc), TestGameFolder.Game).InlineReadBundles.Keys.Single());

        // Both storage bits set on a bundle is refused.
        toc[0x22C + 64 + 4] |= 0xC0;
        Assert.Throws<InvalidDataException>(() => MutableSuperBundleTocReader.Read(new MemoryStream(toc), TestGameFolder.Game));
    }

    [Fact]
    public void Sb_bundle_written_by_Modding_is_read_with_its_locations()
    {
        var version = TestGameFolder.Game.FrostbiteVersion;
        Guid chunkId = Guid.NewGuid();
        var ebx = new global::Modding.EbxIndexEntry { Name = "ui/a", Common = new() { OriginalSize = 10 } };
        var res = new global::Modding.ResIndexEntry { Name = "ui/b", ResType = 3, ResRid = 77, ResMeta = new byte[16], Common = new() { OriginalSize = 20 } };
        var chunk = new global::Modding.ChunkIndexEntry { Id = chunkId, LogicalSize = 30, Common = new() { OriginalSize = 30 } };
        var stream = new MemoryStream();
        global::Modding.Bundles.SuperBundleWriter.Write(stream, version, [ebx], [res], [chunk], global::Sdk.DbObject.DbObject.CreateArray(),
            [new global::Sdk.SuperBundles.LoadPlanEntry(false, 0, 1, 100, 11)],
            [new global::Sdk.SuperBundles.LoadPlanEntry(false, 0, 1, 111, 22)],
            [new global::Sdk.SuperBundles.LoadPlanEntry(true, 0, 2, 5, 33)]);

        var manifest = global::Sdk.SuperBundles.SuperBundleReader.ReadBundle(stream.ToArray(), version);
        Assert.Equal("ui/a", manifest.EbxEntries[0].Name);
        Assert.Equal((100u, 11u), (manifest.EbxEntries[0].AssetLocation.Offset, manifest.EbxEntries[0].Size));
        Assert.Equal(77ul, manifest.ResEntries[0].ResRid);
        Assert.Equal(111u, manifest.ResEntries[0].AssetLocation.Offset);
        Assert.Equal(chunkId, manifest.ChunkEntries[0].Id);
        Assert.True(manifest.ChunkEntries[0].AssetLocation.InPatch);
        Assert.Equal(2, manifest.ChunkEntries[0].AssetLocation.CasFileNumber);
    }

    [Fact]
    public void ChunkFile_manifest_is_read_and_written_back()
    {
        var manifest = global::Modding.ChunkFile.MutableChunkFileManifest.Read(new MemoryStream(ModdingGameBuilder.ChunkFileManifest()), TestGameFolder.Game);
        Guid added = Guid.NewGuid();
        manifest.AddFileRecord(new() { NameHash = 42, Offset = 16, Size = 8, ChunkId = added });
        var written = new MemoryStream();
        manifest.Write(written, TestGameFolder.Game);
        written.Position = 0;

        ChunkFileManifest read = ChunkFileManifestReader.Read(written, TestGameFolder.Game);
        Assert.Equal(ModdingGameBuilder.LegacyChunkId, read.Records.Single(r => r.NameHash != 42).ChunkId);
        ChunkFileRecord record = read.Records.Single(r => r.NameHash == 42);
        Assert.Equal((16u, 8u, added), (record.Offset, record.Size, record.ChunkId));
        Assert.Contains(added, read.GuidPool);
    }

    [Fact]
    public void ChunkFile_manifest_with_more_records_than_bytes_is_refused()
    {
        var stream = new MemoryStream();
        var writer = new global::Sdk.IO.FileWriter(stream, leaveOpen: true);
        writer.WriteUInt32LittleEndian(0);
        writer.WriteInt64LittleEndian(0);
        writer.WriteUInt32LittleEndian(1000);
        writer.WriteInt64LittleEndian(48);
        writer.Write(new byte[24]);
        stream.Position = 0;
        Assert.Throws<InvalidDataException>(() => ChunkFileManifestReader.Read(stream, new FC24GameInfo()));
    }
}
