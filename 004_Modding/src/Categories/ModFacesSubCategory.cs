/*
 * Byte-sized face mod sub-categories, where Description attributes give spaced labels and None and
 * Custom take 0 and 255.
 */
using System.ComponentModel;

namespace Modding.Categories;

[ModCategory(ModMainCategory.Faces)]
public enum ModFacesSubCategory : byte
{
    [Description("Face Update")]
    FaceUpdate = 1,

    [Description("New Face")]
    NewFace = 2,
    Facepack = 3,

    // Default Values
    None = 0,
    Custom = 255
}
