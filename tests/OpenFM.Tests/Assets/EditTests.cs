using OpenFM.Core.Assets;
using OpenFM.Core.Format;

namespace OpenFM.Tests.Assets;

public class EditTests
{
    [Fact]
    public void OverlayUndoRedoSaveLoadAndExport()
    {
        var overlay = new EditOverlay { Info = new ModProjectInfo { Title = "Kits", Author = "me", GameVersion = 7 } };
        var changed = new List<string>();
        overlay.AssetChanged += changed.Add;

        overlay.Stage(LuaEdit.Player("Some Player", "print(1)"));
        overlay.Stage(new LocaleIniEdit { Description = "locale/en/x", Contents = "[a]\nk=v" });
        overlay.Stage(LuaEdit.Player("some player", "print(2)"));   // same asset: replaces
        Assert.Equal(2, overlay.Count);
        Assert.Equal("print(2)", ((LuaEdit)overlay.Get("playerlua:some player")!).Script);

        Assert.True(overlay.Undo());
        Assert.Equal("print(1)", ((LuaEdit)overlay.Get("playerlua:some player")!).Script);
        Assert.True(overlay.Redo());
        Assert.True(overlay.Revert("localeini:locale/en/x"));
        Assert.True(overlay.Undo());
        Assert.Equal((2, true, 7), (overlay.Count, overlay.CanRedo, changed.Count));

        overlay.Stage(new LuaEdit { TargetName = "TeamA", Script = "kit()", IsKit = true, DisplayName = "gk kit" });
        var saved = new MemoryStream();
        overlay.Save(saved);
        saved.Position = 0;
        var loaded = EditOverlay.Load(saved);
        Assert.Equal(overlay.Edits.Select(e => e.AssetId).Order(), loaded.Edits.Select(e => e.AssetId).Order());
        Assert.Equal("gk kit", loaded.Get("playerkitlua:teama")!.DisplayName);
        Assert.Equal(("Kits", 7u), (loaded.Info.Title, loaded.Info.GameVersion));

        // Export through the mod writer and read it back with the mod reader.
        var mod = FifaModReader.Read(new MemoryStream(loaded.ExportBytes()), 0);
        Assert.Equal(("Kits", "me"), (mod.Details.Title, mod.Details.Author));
        Assert.Equal("some player", Assert.Single(mod.PlayerLua).Key);
        Assert.Equal("kit()", Assert.Single(Assert.Single(mod.PlayerKitLua).Scripts));
    }

    internal static IEnumerable<PendingEdit> OneOfEachKind() =>
    [
        new EbxEdit { Name = "stadiums/park/stadium", Data = [1, 2, 3] },
        new ResReplaceEdit { Name = "kits/shirt", ResRid = 0x1A2B, ResType = 7, ResMeta = new byte[16], Data = [4, 5],
            LinkedChunkId = Guid.NewGuid(), ChunkData = [6, 7, 8], ChunkH32 = 9 },
        new ChunkEdit { Id = Guid.NewGuid(), Data = [9], LogicalOffset = 4, HasH32 = true, H32 = 77 },
        new LegacyEdit { LegacyPath = "Data/UI/x.dds", Data = [1], IsAdd = true, H32 = 5,
            Collector = new CollectorRef("core/chunkfiles/c", Guid.NewGuid(), 3, true) },
        new AddedAssetEdit { ResourceKind = AddedResourceKind.Ebx, EbxName = "new/thing", Data = [2, 2],
            Memberships = [new BundleMembership("win32/new", DeclareNewBundle: true)],
            Brt = new BrtTarget("new/thing_brt", "bundles/new", ParentBundleRefPath: "bundles/parent") },
        new LocaleIniEdit { Description = "locale/en", Contents = "[a]" },
        LuaEdit.Player("p", "x()"),
        LuaEdit.Kit("t", "y()"),
    ];

    [Fact]
    public void EveryEditKindSurvivesTheProjectFile()
    {
        var overlay = new EditOverlay();
        foreach (var e in OneOfEachKind()) overlay.Stage(e);
        var first = new MemoryStream();
        overlay.Save(first);
        var loaded = EditOverlay.Load(new MemoryStream(first.ToArray()));
        Assert.Equal(8, loaded.Count);
        Assert.Equal(overlay.Edits.Select(e => (e.AssetId, e.Kind)).Order(), loaded.Edits.Select(e => (e.AssetId, e.Kind)).Order());
        // Every field read back is written again the same way.
        var second = new MemoryStream();
        loaded.Save(second);
        Assert.Equal(first.ToArray(), second.ToArray());
        var res = (ResReplaceEdit)loaded.Get("res:0000000000001A2B")!;
        Assert.Equal([6, 7, 8], res.ChunkData!);
        Assert.Equal(9ul, res.ChunkH32);
        Assert.Equal("bundles/parent", ((AddedAssetEdit)loaded.Get("add:ebx:new/thing")!).Brt!.ParentBundleRefPath);
    }

    [Fact]
    public void CorruptProjectFilesAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => EditOverlay.Load(new MemoryStream(new byte[] { 1, 2, 3, 4, 1 })));
        var saved = new MemoryStream();
        new EditOverlay().Save(saved);
        byte[] bytes = saved.ToArray();
        bytes[4] = 9;   // version byte
        Assert.Throws<InvalidDataException>(() => EditOverlay.Load(new MemoryStream(bytes)));
    }
}
