using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using OpenFM.Core;
using OpenFM.Core.Format;

namespace OpenFM.Tests.Core;

public class ModContainerTests
{
    internal static readonly byte[] EbxBytes = Encoding.ASCII.GetBytes("ebx payload");
    internal static readonly byte[] ChunkBytes = Encoding.ASCII.GetBytes("chunk payload, longer");

    /// <summary>A version 2 mod with one EBX and one chunk carrying a 64-bit H32, written by FifaModWriter.</summary>
    internal static byte[] WriteMod(string gameName = "FC26")
    {
        var doc = FifaModDocument.NewMod(gameName, 1234, "Kit", "me");
        doc.ModVersion = 2;
        doc.AddEbx("kits/home", EbxBytes, 99);
        doc.Chunks.Add(new DocChunk { Id = Guid.Parse("00000000-0000-0000-0000-0000000000c1"), Sha1 = new byte[20], Payload = ChunkBytes, Flags = ChunkFlags.IsAdded | ChunkFlags.HasH32, H32 = 0x1_0000_0005 });
        doc.BundleRefTables.Add(new DocBrt { Key = 7, Value = "brt/kits" });
        return FifaModWriter.ToBytes(doc);
    }

    [Fact]
    public void WrittenModReadsBackWithRecordsAndPayloads()
    {
        var bytes = WriteMod();
        var mod = FifaModReader.Read(new MemoryStream(bytes), 0);
        Assert.Equal(("FC26", 1234u, (byte)2, "Kit"), (mod.GameName, mod.GameVersion, mod.ModVersion, mod.Details.Title));
        Assert.Equal("kits/home", Assert.Single(mod.Ebx).Name);
        // FC26 is Frostbite 2024.1.2: the H32 keeps all 64 bits, and the records after it stay aligned.
        Assert.Equal(0x1_0000_0005ul, Assert.Single(mod.Chunks).H32);
        Assert.Equal("brt/kits", mod.BundleRefTables[7]);
        Assert.Equal(EbxBytes, FifaModReader.ReadPayload(new MemoryStream(bytes), 0, mod.Ebx[0].Data));
        Assert.Equal(ChunkBytes, FifaModReader.ReadPayload(new MemoryStream(bytes), 0, mod.Chunks[0].Data));
        Assert.Equal(0x1_0000_0005ul, FifaModDocument.CaptureFrom(new MemoryStream(bytes), 0).Chunks[0].H32);
    }

    [Fact]
    public void VerbatimWriteReproducesACapturedMod()
    {
        var bytes = WriteMod("FC24");
        var doc = FifaModDocument.CaptureFrom(new MemoryStream(bytes), 0);
        // Before FC26 the H32 is stored in 32 bits.
        Assert.Equal(5ul, doc.Chunks[0].H32);
        Assert.Equal(bytes, FifaModWriter.ToBytes(doc, verbatim: true));
    }

    [Fact]
    public void RecontainedModReadsLikeTheOriginal()
    {
        var converted = new MemoryStream();
        FifaModRecontainer.Convert(new MemoryStream(WriteMod()), 0, converted);
        // Behind 16 bytes of something else, as inside a pack.
        var outer = new MemoryStream([.. new byte[16], .. converted.ToArray()]);
        var mod = FifaModReader.Read(outer, 16);
        Assert.Equal(0x1_0000_0005ul, mod.Chunks[0].H32);
        Assert.Equal(ChunkBytes, FifaModReader.ReadPayload(outer, 16, mod.Chunks[0].Data));
        Assert.Equal(EbxBytes, FifaModReader.ReadPayload(outer, 16, mod.Ebx[0].Data));
    }

    [Fact]
    public void ContainerChecksRefuseBadMagicAndUnknownVersions()
    {
        Assert.Throws<InvalidDataException>(() => FifaModReader.Read(new MemoryStream(new byte[64]), 0));
        // A legacy container is recognised where it starts, not at the start of the stream.
        var legacy = new MemoryStream([.. new byte[8], .. "FIFATOOL"u8, .. new byte[32]]);
        Assert.Throws<NotSupportedException>(() => FifaModReader.Read(legacy, 8));

        var converted = new MemoryStream();
        FifaModRecontainer.Convert(new MemoryStream(WriteMod()), 0, converted);
        var ofmi = converted.ToArray();
        ofmi[4] = FifaModRecontainer.CurrentFmtGen + 1;
        Assert.Contains("generation", Assert.Throws<InvalidDataException>(() => FifaModReader.Read(new MemoryStream(ofmi), 0)).Message);

        Assert.Throws<InvalidDataException>(() => OfmPackage.ReadManifest(new MemoryStream("OFMX\0\0\0\0"u8.ToArray())));
        var pack = Path.Combine(Directory.CreateTempSubdirectory().FullName, "v2.ofm");
        File.WriteAllBytes(pack, [.. "OFMC"u8, 2, 1, (byte)'k', .. new byte[16]]);
        Assert.Contains("version 2", Assert.Throws<InvalidDataException>(() => OfmSession.Open(pack, new Keys(new byte[32]))).Message);
    }

    internal sealed class Keys(byte[] key) : IOfmKeyProvider
    {
        public byte[] GetKey(string keyId) => (byte[])key.Clone();
    }

    /// <summary>Package plaintext: OFMP, the JSON manifest, then one length-prefixed frame per mod.</summary>
    internal static byte[] Package(params (string File, byte[] Bytes)[] mods)
    {
        var manifest = new OfmManifest { Name = "Pack", GameName = "FC26", Mods = mods.Select(m => new OfmModRef { File = m.File, Length = m.Bytes.Length }).ToList() };
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var ms = new MemoryStream();
        ms.Write("OFMP"u8);
        ms.Write(BitConverter.GetBytes((uint)json.Length));
        ms.Write(json);
        foreach (var m in mods) { ms.Write(BitConverter.GetBytes((ulong)m.Bytes.Length)); ms.Write(m.Bytes); }
        return ms.ToArray();
    }

    [Fact]
    public void PackageExtractsItsModsInManifestOrder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (manifest, paths) = OfmPackage.Extract(new MemoryStream(Package(("a.fifamod", [1, 2]), ("b/c.fifamod", [3]))), dir);
        Assert.Equal("Pack", manifest.Name);
        Assert.Equal(["00_a.fifamod", "01_b_c.fifamod"], paths.Select(Path.GetFileName));
        Assert.Equal([3], File.ReadAllBytes(paths[1]));
    }

    [Fact]
    public void EncryptedPackOpensAsAModSource()
    {
        var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var plain = Package(("first.fifamod", WriteMod()), ("second.fifamod", WriteMod("FC24")));
        OfmXform.XorInPlace(plain, key, 0);
        var pack = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p.ofm");
        File.WriteAllBytes(pack, [.. "OFMC"u8, OfmContainer.Version, 3, .. "k01"u8, .. plain]);

        Assert.Equal("k01", OfmContainer.ReadKeyId(pack));
        using var session = OfmSession.Open(pack, new Keys(key));
        Assert.Equal(["00_first.fifamod", "01_second.fifamod"], session.PriorityOrder);
        Assert.Equal("01_second.fifamod", session.InstallOrder[0]);
        var mod = session.Source.ReadIndex("01_second.fifamod");
        Assert.Equal("FC24", mod.GameName);
        Assert.Equal(ChunkBytes, session.Source.ReadPayload("01_second.fifamod", mod.Chunks[0].Data));
    }

    [Fact]
    public void XformKeystreamOfAnyRangeMatchesTheWhole()
    {
        var data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var whole = (byte[])data.Clone();
        OfmXform.XorInPlace(whole, "pack-1", 0);
        Assert.NotEqual(data, whole);
        // Bytes 37..56 on their own, from their global offset, get the same keystream.
        var part = data[37..57];
        OfmXform.XorInPlace(part, "pack-1", 37);
        Assert.Equal(whole[37..57], part);
        OfmXform.XorInPlace(whole, "pack-1", 0);
        Assert.Equal(data, whole);
        Assert.NotEqual(OfmXform.Subkey("pack-1"), OfmXform.Subkey("pack-2"));
    }
}
