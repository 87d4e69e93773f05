using OpenFM.Core.Format;

namespace OpenFM.Tests.Core;

/// <summary>OpenFM.Core used as a library: a captured mod written again, and a pack without encryption.</summary>
public class CapturedModAndPlainPackTests
{
    [Fact]
    public void ACapturedModWrittenWithANewTitleKeepsItsPayloads()
    {
        var fifamod = ModContainerTests.WriteMod();
        var ofmi = new MemoryStream();
        FifaModRecontainer.Convert(new MemoryStream(fifamod), 0, ofmi);
        foreach (var source in new[] { fifamod, ofmi.ToArray() })
        {
            var doc = FifaModDocument.CaptureFrom(new MemoryStream(source), 0);
            doc.Title = "Kit, renamed";
            var written = new MemoryStream();
            FifaModWriter.Write(doc, written);

            var mod = FifaModReader.Read(written, 0);
            Assert.Equal("Kit, renamed", mod.Details.Title);
            Assert.Equal(ModContainerTests.EbxBytes, FifaModReader.ReadPayload(written, 0, mod.Ebx[0].Data));
            Assert.Equal(ModContainerTests.ChunkBytes, FifaModReader.ReadPayload(written, 0, mod.Chunks[0].Data));
        }
    }

    [Fact]
    public void AnUnencryptedPackOpensWithItsManifestAndMods()
    {
        var pack = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plain.ofm");
        File.WriteAllBytes(pack, ModContainerTests.Package(("only.fifamod", ModContainerTests.WriteMod())));

        Assert.Equal("", OfmContainer.ReadKeyId(pack));
        using var session = OfmSession.Open(pack, new ModContainerTests.Keys(Enumerable.Repeat((byte)7, 32).ToArray()));
        Assert.Equal("Pack", session.Manifest.Name);
        var mod = session.Source.ReadIndex(Assert.Single(session.PriorityOrder));
        Assert.Equal(ModContainerTests.ChunkBytes, session.Source.ReadPayload("00_only.fifamod", mod.Chunks[0].Data));
    }
}
