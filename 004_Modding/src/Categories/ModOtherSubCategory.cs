/*
 * Byte-sized gameplay and camera sub-categories, with None at 0 and Custom at 255.
 */
namespace Modding.Categories;

[ModCategory(ModMainCategory.Other)]
public enum ModOtherSubCategory : byte
{
    Gameplay = 1,
    Camera = 2,

    // Default Values
    None = 0,
    Custom = 255
}
