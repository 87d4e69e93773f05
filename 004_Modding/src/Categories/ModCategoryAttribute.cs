/*
 * Attribute placed on a sub-category enum type that names the main category it belongs to.
 */
namespace Modding.Categories;

/// <summary>
/// Attribute to associate a sub-category enum with its main mod category.
/// </summary>
[AttributeUsage(AttributeTargets.Enum, Inherited = false)]
public sealed class ModCategoryAttribute : Attribute
{
	public ModCategoryAttribute(ModMainCategory mainCategory)
	{
		MainCategory = mainCategory;
	}

	public ModMainCategory MainCategory { get; init; }
}
