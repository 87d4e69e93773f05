/*
 * Byte-sized tattoo sub-categories, where TattooPack carries a spaced label and None and Custom
 * take 0 and 255.
 */
using System.ComponentModel;

namespace Modding.Categories;

[ModCategory(ModMainCategory.Tattoos)]
public enum ModTattoosSubCategory : byte
{
    Tattoo = 1,

    [Description("Tattoo Pack")]
    TattooPack = 2,

    // Default Values
    None = 0,
    Custom = 255
}
