/*
 * The main category byte of a mod. Each value names the enum of its sub-categories through
 * ModSubCategoryAttribute, which ModCategories reads to map a sub-category byte.
 */
namespace Modding.Categories;

public enum ModMainCategory : byte
{
    [ModSubCategory(typeof(ModKitsSubCategory))] Kits = 0,
    [ModSubCategory(typeof(ModFacesSubCategory))] Faces = 1,
    [ModSubCategory(typeof(ModBootsSubCategory))] Boots = 2,
    [ModSubCategory(typeof(ModTattoosSubCategory))] Tattoos = 3,
    [ModSubCategory(typeof(ModOtherGraphicsSubCategory))] OtherGraphics = 4,
    [ModSubCategory(typeof(ModLegacySubCategory))] Legacy = 5,
    [ModSubCategory(typeof(ModOtherSubCategory))] Other = 6,
    [ModSubCategory(typeof(ModCustomSubCategory))] Custom = 255,
}
