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
