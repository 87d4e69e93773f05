/*
 * Byte-sized sub-categories tied to the Legacy main category by the attribute, with None and
 * Custom at 0 and 255, the byte's end values.
 */
namespace Modding.Categories;

[ModCategory(ModMainCategory.Legacy)]
public enum ModLegacySubCategory : byte
{
    /// <summary>
    /// For anything relating to tournaments.
    /// </summary>
    Tournament = 1,

    /// <summary>
    /// For anything relating to a game mechanic or algorithm.
    /// </summary>
    Algorithm = 2,

    /// <summary>
    /// For anything relating to the Squad Building File mod.
    /// </summary>
    Database = 3,

    // Default Values
    None = 0,
    Custom = 255
}
