/*
 * Byte-sized sub-categories for the other-graphics main category, numbered 1 to 13. Two-word
 * members carry Description labels, and None and Custom sit at 0 and 255.
 */
using System.ComponentModel;

namespace Modding.Categories;

[ModCategory(ModMainCategory.OtherGraphics)]
public enum ModOtherGraphicsSubCategory : byte
{
    Banners = 1,
    Gloves = 2,
    Trophies = 3,

    [Description("Manager Outfits")]
    ManagerOutfits = 4,
    Minifaces = 5,
    Backgrounds = 6,
    Themes = 7,
    Scoreboards = 8,
    Overlays = 9,

    [Description("TV Logos")]
    TVLogos = 10,
    Adboards = 11,
    Balls = 12,
    Turf = 13,

    // Default Values
    None = 0,
    Custom = 255
}
