/*
 * Maps each main mod category to the enum type that lists its sub-categories, so a byte
 * sub-category ID can be shown as a named value. The map is built once, when the type is first
 * used, by reflecting over the ModMainCategory fields that carry a ModSubCategoryAttribute.
 */
using System.Reflection;

namespace Modding.Categories;

/// <summary>
/// Provides metadata about mod categories and maps sub-category IDs
/// to typed enum values for documentation and UI display.
/// </summary>
public static class ModCategories
{
	private static readonly Dictionary<ModMainCategory, Type> _subCategoryTypes = BuildSubCategoryTypes();

	private static Dictionary<ModMainCategory, Type> BuildSubCategoryTypes()
	{
		var mainCategories = Enum.GetValues<ModMainCategory>();
		var result = new Dictionary<ModMainCategory, Type>(mainCategories.Length);
		foreach (ModMainCategory mainCategory in mainCategories)
		{
			// The enum value's name is used to find its field, because attributes sit on the field
			// and not on the value.
			var field = typeof(ModMainCategory).GetField(mainCategory.ToString(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
			var attr = field?.GetCustomAttribute<ModSubCategoryAttribute>();
			// Main categories without the attribute are left out of the map.
			if (attr is not null)
			{
				result[mainCategory] = attr.SubCategory;
			}
		}
		return result;
	}

	/// <summary>
	/// Maps a category ID pair to an enum value for documentation and UI display.
	/// </summary>
	/// <param name="mainCategory">The main category.</param>
	/// <param name="subCategoryId">The sub-category ID.</param>
	/// <returns>An enum value of the main category's sub-category type.</returns>
	public static Enum MapSubCategory(ModMainCategory mainCategory, byte subCategoryId)
	{
		// A main category with no mapped type makes the dictionary indexer throw
		// KeyNotFoundException. Enum.ToObject does not check that the ID is defined, so an unknown
		// ID comes back as a bare numeric enum value.
		return (Enum)Enum.ToObject(_subCategoryTypes[mainCategory], subCategoryId);
	}
}
