using System.Buffers.Binary;
using System.Text;
using OpenFM.Core.Assets;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Examples.Assets;
using OpenFM.Tests.Assets;

namespace OpenFM.Tests.Installer;

/// <summary>Mods made by the edit overlay and installed by ModInstaller.Install into a made-up game.</summary>
public class InstallerTests
{
    const string Brt = "new/thing_brt";

    /// <summary>
    /// The made-up game: bundle win32/characters holding a stadium EBX and an empty bundle
    /// reference table RES named <see cref="Brt"/>; with <paramref name="patch"/> its toc stands in
    /// Patch/ too, where the installer queues legacy files.
    /// </summary>
    static (string Game, string Out) Game(bool patch = false)
    {
        EmitTests.LoadOodle();
        string dir = Directory.CreateTempSubdirectory("openfm-install").FullName, game = Path.Combine(dir, "game");
        // An empty table: header, its name at 112, no refs or lookups.
        var brt = new byte[128];
        BinaryPrimitives.WriteUInt64LittleEndian(brt, 112);
        foreach (int at in new[] { 8, 16, 24 }) BinaryPrimitives.WriteUInt64LittleEndian(brt.AsSpan(at), 128);
        Encoding.UTF8.GetBytes(Brt).CopyTo(brt, 112);
        MadeUpGame.Build(game, "win32/characters", [("stadiums/park/stadium", MadeUpGame.StadiumEbx(100, 1f, "Park"))],
            [new MadeUpGame.Res(Brt, 9, 0x2345, new byte[16], brt)], []);
        if (patch)
        {
            Directory.CreateDirectory(Path.Combine(game, "Patch", "Win32"));
            File.Copy(Path.Combine(game, "Data", "Win32", "globals.toc"), Path.Combine(game, "Patch", "Win32", "globals.toc"));
        }
        return (game, Path.Combine(dir, "out"));
    }

    static string Mod(string game, string name, params PendingEdit[] edits)
    {
        // FC27: the data version on which the mod writer and FifaModReader agree on the width of a chunk's H32.
        var overlay = new EditOverlay { Info = new ModProjectInfo { GameName = "FC27" } };
        foreach (var e in edits) overlay.Stage(e);
        string path = Path.Combine(Path.GetDirectoryName(game)!, name + ".fifamod");
        File.WriteAllBytes(path, overlay.ExportBytes());
        return path;
    }

    static byte[] ReadCas(string root, CasEntry e) =>
        File.ReadAllBytes(Path.Combine(root, e.InPatch ? "Patch" : "Data", "Win32", "win32", "globals", $"cas_{e.CasIndex:D2}.cas"))
            .AsSpan((int)e.Offset, (int)e.Size).ToArray();

    [Fact]
    public void AModAddedBundleIsListedInTheRewrittenToc()
    {
        var (game, outDir) = Game();
        string mod = Mod(game, "added", new AddedAssetEdit { ResourceKind = AddedResourceKind.Ebx, EbxName = "new/thing", Data = [5, 6],
            Memberships = [new BundleMembership("new", DeclareNewBundle: true)] });
        Assert.Equal(1, ModInstaller.Install(game, [mod], outDir).BundlesAdded);

        var toc = SuperBundleToc.Load(Path.Combine(outDir, "Data", "Win32", "globals.toc"));
        Assert.Equal(["win32/characters", "win32/new"], toc.Bundles.Select(b => b.Name));
        // The added bundle's table points at its meta and its one member in the output CAS.
        CasBundleInfo added = toc.CasBundles.Single(b => b.Name == "win32/new");
        var meta = BundleMeta.Parse(ReadCas(outDir, added.Self)[4..]);
        Assert.Equal("new/thing", Assert.Single(meta.Ebx).Name);
        Assert.Equal([5, 6], Decompression.DecompressResource(ReadCas(outDir, Assert.Single(added.Entries))));
    }

    [Fact]
    public void ABundleRefTableAdditionIsWrittenIntoTheTable()
    {
        var (game, outDir) = Game();
        string mod = Mod(game, "brt", new AddedAssetEdit { ResourceKind = AddedResourceKind.Ebx, EbxName = "new/kits/thing", Data = [1],
            Memberships = [], Brt = new BrtTarget(Brt, "bundles/new/kits", ParentBundleRefPath: "bundles/new") });
        ModInstaller.Install(game, [mod], outDir);

        // The rebuilt bundle's RES points at the rewritten table, which reads back with the additions.
        var toc = SuperBundleToc.Load(Path.Combine(outDir, "Data", "Win32", "globals.toc"));
        CasBundleInfo bundle = Assert.Single(toc.CasBundles);
        var meta = BundleMeta.Parse(ReadCas(outDir, bundle.Self)[4..]);
        var table = BundleRefTable.Parse(Decompression.DecompressResource(ReadCas(outDir, bundle.Entries[meta.Ebx.Count])));
        Assert.Equal(Brt, table.BrtName);
        Assert.True(table.TryGetBundleRef("bundles/new/kits", out var kits));
        Assert.True(table.TryGetBundleRef("bundles/new", out var parent));
        Assert.Equal(parent.Index, kits.ParentIndex);
        Assert.True(table.TryGetAssetLookup(Hashing.Fnv1_64("thing"), out var lookup));
        Assert.Equal((kits.Index, "new/kits/thing"), (lookup.RefIndex, lookup.AssetPath));
        Assert.Equal(BinaryPrimitives.ReadUInt32LittleEndian(meta.Res[0].ResMeta) + 20u, meta.Res[0].OriginalSize);
    }

    [Fact]
    public void LuaTargetsAreMergedIntoTheShippedScript()
    {
        var (game, outDir) = Game(patch: true);
        var collector = new CollectorRef("core/chunkfiles/none", Guid.Empty, 0, true);
        string mod = Mod(game, "kits",
            new LegacyEdit { LegacyPath = "Data/FifaRNA/Lua/Assets/player_kit.lua", Data = "function AssignWarmupKit(t, k) end"u8.ToArray(), Collector = collector },
            LuaEdit.Kit("WarmupKits", "12, 3"));
        // A player target whose script no mod ships is left out; the install goes on.
        string faces = Mod(game, "faces", LuaEdit.Player("Faces", "1, 2"));
        Assert.Equal(1, ModInstaller.Install(game, [mod, faces], outDir).LegacyModified);

        // The script lands as a new chunk row of the Patch/ toc, with the call after the shipped text.
        var toc = SuperBundleToc.Load(Path.Combine(outDir, "Patch", "Win32", "globals.toc"));
        TocChunk row = Assert.Single(toc.Chunks);
        byte[] script = Decompression.DecompressResource(ReadCas(outDir, new CasEntry(row.CatalogId, row.CasIndex, row.Patch, row.DataOffset, row.Size)));
        Assert.Equal("function AssignWarmupKit(t, k) end\n-- kits\nAssignWarmupKit(12, 3)\n", Encoding.UTF8.GetString(script));
    }

    [Fact]
    public void AVersion2ModsKitKeyIsMergedIntoTheKitScript()
    {
        var (game, outDir) = Game(patch: true);
        string kits = Mod(game, "kits", new LegacyEdit { LegacyPath = "Data/FifaRNA/Lua/Assets/player_kit.lua",
            Data = "function AssignWarmupKit(t, k) end"u8.ToArray(), Collector = new CollectorRef("core/chunkfiles/none", Guid.Empty, 0, true) });
        // Version 2 keeps every target in the one player block.
        var doc = FifaModDocument.NewMod("FC27", 0, "Warmup", "me");
        doc.ModVersion = 2;
        var target = new LuaTarget { Key = "WarmupKits" };
        target.Scripts.Add("3, 4");
        doc.PlayerLua.Add(target);
        string warmup = Path.Combine(Path.GetDirectoryName(game)!, "warmup.fifamod");
        File.WriteAllBytes(warmup, FifaModWriter.ToBytes(doc));
        ModInstaller.Install(game, [kits, warmup], outDir);

        TocChunk row = Assert.Single(SuperBundleToc.Load(Path.Combine(outDir, "Patch", "Win32", "globals.toc")).Chunks);
        byte[] script = Decompression.DecompressResource(ReadCas(outDir, new CasEntry(row.CatalogId, row.CasIndex, row.Patch, row.DataOffset, row.Size)));
        Assert.Equal("function AssignWarmupKit(t, k) end\n-- warmup\nAssignWarmupKit(3, 4)\n", Encoding.UTF8.GetString(script));
    }
}
