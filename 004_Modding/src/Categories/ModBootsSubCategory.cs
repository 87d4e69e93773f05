/*
 * Byte-sized sub-categories for boot mods, with None at 0 and Custom at 255.
 */
namespace Modding.Categories;

[ModCategory(ModMainCategory.Boots)]
public enum ModBootsSubCategory : byte
{
    Boot = 1,
    Bootpack = 2,

    // Default Values
    None = 0,
    Custom = 255
}
