/*
 * The main category byte of a mod. Each value names the enum of its sub-categories through
 * ModSubCategoryAttribute, which ModCategories reads to map a sub-category byte. The numbering is
 * that of OpenFM.Core.Format.ModMainCategory, which writes the same header byte.
 */
namespace Modding.Categories;

public enum ModMainCategory : byte
{
    [ModSubCategory(typeof(ModOtherSubCategory))] Other = 0,
    [ModSubCategory(typeof(ModKitsSubCategory))] Kits = 1,
    [ModSubCategory(typeof(ModFacesSubCategory))] Faces = 2,
    [ModSubCategory(typeof(ModBootsSubCategory))] Boots = 3,
    [ModSubCategory(typeof(ModTattoosSubCategory))] Tattoos = 4,
    [ModSubCategory(typeof(ModOtherGraphicsSubCategory))] OtherGraphics = 5,
    [ModSubCategory(typeof(ModLegacySubCategory))] Legacy = 6,
    [ModSubCategory(typeof(ModCustomSubCategory))] Custom = 255,
}
