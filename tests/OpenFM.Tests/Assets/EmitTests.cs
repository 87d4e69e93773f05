using OpenFM.Core.Assets;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;

namespace OpenFM.Tests.Assets;

public class EmitTests
{
    /// <summary>Loads the Oodle stand-in that stubs/build.sh builds (stubs/out), found from the test folder upwards.</summary>
    internal static void LoadOodle()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string lib = Path.Combine(dir.FullName, "stubs", "out", "oo2core_9_win64.dll");
            if (File.Exists(lib)) { Oodle.Load(lib); return; }
        }
        Assert.Fail("Oodle stand-in missing: run bash stubs/build.sh");
    }

    [Fact]
    public void StagedEditsBecomeModEntries()
    {
        LoadOodle();
        var overlay = new EditOverlay { Info = new ModProjectInfo { Title = "All kinds" } };
        foreach (var e in EditTests.OneOfEachKind()) overlay.Stage(e);
        var doc = overlay.BuildDocument();
        // EBX first, then RES, chunks and legacy, whatever the staging order.
        Assert.Equal(["stadiums/park/stadium", "new/thing"], doc.Ebx.Select(e => e.Name));
        Assert.Equal(3, doc.Chunks.Count);
        Assert.Equal(("core/chunkfiles/c", "new/thing_brt", "win32/new"),
            (Assert.Single(doc.Collectors).Key, Assert.Single(doc.BundleRefTables).Value, Assert.Single(doc.AddedBundles).Name));

        // Written by the mod writer and captured back: same entries, payloads decompress to the edits' bytes.
        var back = FifaModDocument.CaptureFrom(new MemoryStream(FifaModWriter.ToBytes(doc)), 0);
        Assert.Equal((2, 1, 3, 1), (back.Ebx.Count, back.Res.Count, back.Chunks.Count, back.Collectors.Count));
        Assert.Equal("data/ui/x.dds", back.Chunks.Single(c => c.LegacyFileName is not null).LegacyFileName);
        Assert.Equal(77ul, back.Chunks.Single(c => c.LogicalOffset == 4).H32);
        Assert.Equal([1, 2, 3], Decompression.DecompressResource(doc.Ebx[0].Payload));

        // A RES edit whose meta is not 16 bytes is refused before anything is added.
        var bad = new EditOverlay();
        bad.Stage(new ResReplaceEdit { Name = "x", ResRid = 1, ResType = 1, ResMeta = new byte[3], Data = [1] });
        Assert.Throws<InvalidDataException>(() => bad.BuildDocument());
    }
}
