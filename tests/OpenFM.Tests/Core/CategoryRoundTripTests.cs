using Modding;
using Modding.Categories;
using static OpenFM.Stubs.ModdingGame.ModdingGameBuilder;

namespace OpenFM.Tests.Core;

public class CategoryRoundTripTests
{
    [Fact]
    public void A_category_written_by_FifaModWriter_is_read_the_same_by_ModReader()
    {
        var doc = NewMod("Overlay");
        doc.MainCategory = OpenFM.Core.Format.ModMainCategory.OtherGraphics;
        doc.SubCategoryId = (byte)ModOtherGraphicsSubCategory.Overlays;

        var details = ModReader.ReadStream(new MemoryStream(OpenFM.Core.Format.FifaModWriter.ToBytes(doc)), "overlay.fifamod", Game).ModDetails;

        Assert.Equal(ModMainCategory.OtherGraphics, details.MainCategory);
        Assert.Equal(ModOtherGraphicsSubCategory.Overlays, details.SubCategory);
    }
}
