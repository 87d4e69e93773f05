/*
 * Byte-sized kit mod sub-categories, where Description attributes give spaced labels and None and
 * Custom take 0 and 255.
 */
using System.ComponentModel;

namespace Modding.Categories;

[ModCategory(ModMainCategory.Kits)]
public enum ModKitsSubCategory : byte
{
    Kit = 1,

    [Description("Fantasy Kit")]
    FantasyKit = 2,

    [Description("Retro Kit")]
    RetroKit = 3,

    // Default Values
    None = 0,
    Custom = 255
}
