/*
 * The five-bit kind code that EbxField.BaseType and EbxType.BaseType take from bits 4 to 8 of the
 * type flags; the numbers follow the game's own type codes (Sdk.Reflection.MemberInfoFlags.TypeCode).
 */
namespace OpenFM.Core.Assets;

/// <summary>Kind of an EBX type or field.</summary>
public enum EbxBaseType
{
    Inherited = 0,
    DbObject = 1,
    Struct = 2,
    Pointer = 3,
    Array = 4,
    FixedArray = 5,
    String = 6,
    CString = 7,
    Enum = 8,
    FileRef = 9,
    Boolean = 10,
    Int8 = 11,
    UInt8 = 12,
    Int16 = 13,
    UInt16 = 14,
    Int32 = 15,
    UInt32 = 16,
    Int64 = 17,
    UInt64 = 18,
    Float32 = 19,
    Float64 = 20,
    Guid = 21,
    Sha1 = 22,
    ResourceRef = 23,
    Function = 24,
    TypeRef = 25,
    BoxedValueRef = 26,
    Interface = 27,
    Delegate = 28,
}
