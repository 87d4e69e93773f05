/*
 * Attribute placed on a ModMainCategory field that names its sub-category enum type; ModCategories
 * reads it to map IDs.
 */
namespace Modding.Categories;

/// <summary>
/// Attribute to associate a main mod category with its sub-category enum type.
/// </summary>
[AttributeUsage(AttributeTargets.Field, Inherited = false)]
public sealed class ModSubCategoryAttribute : Attribute
{
	public ModSubCategoryAttribute(Type subCategory)
	{
		SubCategory = subCategory;
	}

	public Type SubCategory { get; init; }
}
