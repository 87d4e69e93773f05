/*
 * Custom mods have only the default sub-categories, None (0) and Custom (255).
 */
namespace Modding.Categories;

[ModCategory(ModMainCategory.Custom)]
public enum ModCustomSubCategory : byte
{
    // Default Values
    None = 0,
    Custom = 255
}
