/*
 * Holds the editable metadata of a mod being authored and tracks whether anything changed since
 * the last ClearDirtyFlag. Most setters compare the old and new values and set IsDirty only on a
 * change. ValidForExport gates export on title, author, version and, for the custom main category,
 * a custom category name. The icon's XxHash3 is computed on assignment, while SetIconWithKnownHash
 * stores a hash supplied by the caller without touching IsDirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Hashing;
using System.Reflection;
using Modding.Categories;

namespace Modding;

public sealed class ModSettings
{
	private ModMainCategory _mainCategory;
	/// <summary>
	/// Boxed value of the sub-category enum type that belongs to the current main category.
	/// </summary>
	private Enum _subCategory;

	public ModSettings()
	{
		Screenshots = new List<IList<byte>>();
		_mainCategory = ModMainCategory.Custom;
		_subCategory = ModCustomSubCategory.None;
	}

	/// <summary>
	/// For example, Custom with an empty CustomCategory is not exportable even when title, author
	/// and version are filled in.
	/// </summary>
	public bool ValidForExport => !string.IsNullOrEmpty(Title)
		&& !string.IsNullOrEmpty(Author)
		&& !string.IsNullOrEmpty(Version)
		&& (!IsCustomMainCategory || !string.IsNullOrEmpty(CustomCategory));

	/// <summary>
	/// Indicates whether the mod details are different from the file.
	/// </summary>
	public bool IsDirty { get; private set; }

	public string Title
	{
		get;
		set
		{
			if (!field.Equals(value, StringComparison.Ordinal))
			{
				field = value;
				IsDirty = true;
			}
		}
	} = string.Empty;

	public string Author
	{
		get;
		set
		{
			if (!field.Equals(value, StringComparison.Ordinal))
			{
				field = value;
				IsDirty = true;
			}
		}
	} = string.Empty;

	public bool IsCustomMainCategory => MainCategory == ModMainCategory.Custom;
	/// <summary>
	/// Reads the enum's underlying value, where 255 marks the custom sub category.
	/// </summary>
	public bool IsCustomSubCategory => Convert.ToInt32(SubCategory, CultureInfo.InvariantCulture) == 255;
	public ModMainCategory MainCategory
	{
		get => _mainCategory;
		set
		{
			if (_mainCategory != value)
			{
				_mainCategory = value;
				IsDirty = true;
			}
		}
	}

	public Enum SubCategory
	{
		get => _subCategory;
		set
		{
			if (!Equals(_subCategory, value))
			{
				_subCategory = value;
				IsDirty = true;
			}
		}
	}

	/// <summary>
	/// Write-only. It reads the ModSubCategoryAttribute on the current main category's enum field
	/// to find the sub-category enum type, so MainCategory must be set first.
	/// </summary>
	public byte SubCategoryId
	{
		set
		{
			// The instance of the MainCategory enum is being saved asthe Type
			// so that it returns the Type of the enum rather than the Type of MainCategory
			var attribute = MainCategory
				.GetType()
				.GetField(MainCategory.ToString(), BindingFlags.Public | BindingFlags.Static)
				!.GetCustomAttribute<ModSubCategoryAttribute>(false)!;

			SubCategory = (Enum)Enum.ToObject(attribute.SubCategory, value);
		}
	}

	public string CustomCategory
	{
		get;
		set
		{
			// String equality here is ordinal, the same rule as the Ordinal comparisons used by
			// Title and Author.
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	} = string.Empty;

	public string SecondCustomCategory
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	} = string.Empty;

	public string Version
	{
		get;
		set
		{
			if (value != field)
			{
				field = value;
				IsDirty = true;
			}
		}
	} = string.Empty;
	
	private string _description = string.Empty;
	public string Description
	{
		get => _description;
		set
		{
			if (!_description.Equals(value, StringComparison.Ordinal))
			{
				_description = value;
				IsDirty = true;
			}
		}
	}

	public string? OutOfDateModWebsiteLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? DiscordLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? PatreonLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? TwitterLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? YouTubeLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? InstagramLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? FacebookLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	public string? CustomLink
	{
		get;
		set
		{
			if (field != value)
			{
				field = value;
				IsDirty = true;
			}
		}
	}

	private byte[]? _iconData;
	public byte[]? Icon
	{
		get => _iconData;
		set
		{
			_iconData = value;
			// Hash is 0 for null or empty data. This setter marks the settings dirty even when the
			// same bytes are assigned again.
			IconHash = value?.Length > 0 ? XxHash3.HashToUInt64(value) : 0UL;
			IsDirty = true;
		}
	}

	/// <summary>
	/// Pre-computed xxhash3 of the icon data.
	/// </summary>
	public ulong IconHash { get; private set; }

	public List<IList<byte>> Screenshots { get; }

	public void SetScreenshot(int index, byte[] buffer)
	{
		// Pads with null entries up to the index; for example, index 3 on an empty list leaves
		// entries 0 to 2 null.
		while (Screenshots.Count <= index)
		{
			Screenshots.Add(null!);
		}

		Screenshots[index] = buffer;
		IsDirty = true;
	}

	public void ClearDirtyFlag() => IsDirty = false;

	/// <summary>
	/// Sets the icon and its hash in one step, without marking the settings dirty.
	/// </summary>
	public void SetIconWithKnownHash(byte[]? icon, ulong hash)
	{
		_iconData = icon;
		IconHash = hash;
	}
}
