using OpenFM.Core.Assets;
using static OpenFM.Tests.Assets.AssetsTestData;

namespace OpenFM.Tests.Assets;

public class ImportTests
{
    [Fact]
    public void KitFaceAccessoryWardrobeAndKitCreatorImports()
    {
        string game = CatalogTests.BuildGame();
        var (cat, _) = AssetCatalog.Build(game);
        string dds = Directory.CreateTempSubdirectory("openfm-dds-").FullName;
        byte[] bigger = BcnEncoder.ToDds("BC1_UNORM", TextureTests.Gradient(16, 16), 16, 16);
        // Named by the id-free slot key for the kit, by the full leaf for the rest.
        foreach (var name in new[] { "jersey_color", "face_47_color", "shoe_12_color", "top_5_color" })
            File.WriteAllBytes(Path.Combine(dds, name + ".dds"), bigger);

        var edits = KitImport.BuildImport(cat, TypeSdk, "team_80", dds)
            .Concat(FaceImport.BuildImport(cat, TypeSdk, "47", dds))
            .Concat(AccessoryImport.BuildImport(cat, AccessoryKind.Boots, "12", dds))
            .Concat(WardrobeImport.BuildImport(cat, "5", dds, WardrobePiece.Top, Gender.Male))
            .ToList();
        Assert.Equal(CatalogTests.TextureNames, edits.Select(e => e.Name));
        foreach (var e in edits)
        {
            var info = TextureResource.ReadInfo(e.ResType, e.ResMeta, e.Data);
            Assert.Equal((16, info.ChunkId), (info.Width, e.LinkedChunkId!.Value));
        }
        Assert.Empty(WardrobeImport.FindTextures(cat, "5", WardrobePiece.Bottom));
        Assert.Empty(KitImport.FindKitTextures(cat, "180"));

        // Kit Creator: no image for the slot, so the jersey colour slot is filled from the team colour.
        var kit = KitCreatorImport.Parse("{\"teamId\": 80, \"kitType\": 0, \"teamKitId\": 9, \"teamColors\": {\"primary\": {\"r\": 255, \"g\": 0, \"b\": 0}}}");
        var result = KitCreatorImport.BuildImport(cat, kit);
        var fill = Assert.Single(result.Edits);
        var pixels = TextureDecoder.DecodeTopMip(TextureResource.ReadInfo(fill.ResType, fill.ResMeta, fill.Data), fill.ChunkData)!;
        Assert.Equal((0, 255), (pixels.Bgra[0], pixels.Bgra[2]));
        Assert.Equal("AssignKit(9)", KitCreatorImport.BuildAssignKitLua(kit)!.Scripts[0]);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => KitCreatorImport.Parse("{ not json"));
        Directory.Delete(game, true);
        Directory.Delete(dds, true);
    }
}
