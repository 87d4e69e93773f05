using OpenFM.Core.Assets;
using static OpenFM.Examples.Assets.MadeUpGame;
using static OpenFM.Tests.Assets.AssetsTestData;

namespace OpenFM.Tests.Assets;

public class EbxTests
{
    [Fact]
    public void ReadExportPatchDiffAndClone()
    {
        byte[] ebx = StadiumEbx(7, 1.5f, "Arena");
        var doc = EbxWriter.Open(ebx, TypeSdk);
        Assert.True(doc.RootTypeResolved);
        Assert.Empty(doc.Diagnostics);
        Assert.Equal(PartitionGuid, doc.FileGuid);
        Assert.Equal(InstanceGuid, doc.Root.InstanceGuid);
        Assert.Equal([7, 1.5f, "Arena"], doc.Root.Properties.Select(p => p.Value));

        Assert.Contains("\"Arena\"", EbxTextExport.ToJson(doc));
        Assert.Contains("<field name=\"Capacity\" type=\"Int32\">7</field>", EbxTextExport.ToXml(doc));

        // In-place write from the edited document, then the differ reports the changed leaves.
        doc.Root.Properties[0].Value = 99;
        doc.Root.Properties[2].Value = "Arc";
        byte[] edited = EbxWriter.Write(doc, TypeSdk);
        Assert.Equal(ebx.Length, edited.Length);
        var diffs = EbxDiff.Diff(ebx, edited, TypeSdk);
        Assert.Equal(["7 -> 99", "Arena -> Arc"], diffs.Select(d => d.Original + " -> " + d.Modified));

        // A longer string is refused in place but relocated by the arena writer.
        var longer = EbxWriter.Open(edited, TypeSdk);
        byte[] grown = EbxArenaWriter.SetString(edited, longer, TypeSdk, longer.Root.Properties[2], "Grand Arena");
        Assert.Equal("Grand Arena", EbxReader.Read(grown, TypeSdk).Root.Properties[2].Value);

        // Clone: new partition guid, fixup table still parses and re-serialises to the same bytes.
        var newGuid = Guid.NewGuid();
        byte[] clone = EbxCloner.Clone(edited, newGuid, remapInstanceGuids: true);
        Assert.True(EbxCloner.IsSelfConsistent(clone));
        var fx = EbxFixup.Parse(clone);
        Assert.Equal(newGuid, fx.PartitionGuid);
        Assert.True(fx.RoundTripsEfix(clone));
        Assert.NotEqual(InstanceGuid, EbxReader.Read(clone, TypeSdk).Root.InstanceGuid);
    }

    [Fact]
    public void StadiumRegistryAppendsAnElement()
    {
        byte[] ebx = RegistryEbx(("stadium_a", 1), ("stadium_b", 2));
        Assert.Equal([(1, "stadium_a"), (2, "stadium_b")], StadiumRegistry.ReadEntries(ebx, TypeSdk));

        byte[] grown = StadiumRegistry.AppendStadium(ebx, EbxReader.Read(ebx, TypeSdk), TypeSdk, 42, "stadium_new");
        Assert.Equal([(1, "stadium_a"), (2, "stadium_b"), (42, "stadium_new")], StadiumRegistry.ReadEntries(grown, TypeSdk));
        Assert.True(EbxFixup.Parse(grown).AllOffsetsInRange());

        // Typed as an array of one-byte elements, the same array grows by one byte slot.
        byte[] byteList = (byte[])ebx.Clone();
        new Guid("88888888-2222-3333-4444-555555555555").TryWriteBytes(byteList.AsSpan(byteList.AsSpan().IndexOf(RegistryType.ToByteArray())));
        var bytes = EbxReader.Read(byteList, TypeSdk);
        Assert.Equal([(byte)24, (byte)0], (List<object?>)bytes.Root.Properties[0].Value!);
        byte[] appended = EbxArenaWriter.AppendArrayElement(byteList, bytes, TypeSdk, bytes.Root.Properties[0], 7);
        Assert.Equal([(byte)24, (byte)0, (byte)7], (List<object?>)EbxReader.Read(appended, TypeSdk).Root.Properties[0].Value!);
    }

    [Fact]
    public void CorruptEbxGivesDiagnosticsNotExceptions()
    {
        byte[] ebx = StadiumEbx(7, 1.5f, "Arena");
        var notRiff = EbxReader.Read(ebx.AsSpan(4), TypeSdk);
        Assert.False(notRiff.RootTypeResolved);
        Assert.Contains("not a RIFF/EBX container", notRiff.Diagnostics);

        // Cutting the file inside EFIX leaves the header readable but the fixup table incomplete.
        byte[] cut = ebx[..^20];
        Assert.False(EbxFixup.TryParse(cut, out _, out var error));
        Assert.NotNull(error);
        Assert.False(EbxCloner.IsSelfConsistent(ebx[..30]));
        Assert.Contains("not a RIFF", EbxWriter.WriteVerbose(ebx.AsSpan(4), EbxWriter.Open(ebx, TypeSdk), TypeSdk).Notes[0]);
    }
}
