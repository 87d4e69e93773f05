namespace Sdk.DbObject;

/// <summary>The type code in the low five bits of each element's flag byte.</summary>
public enum DbObjectType : byte
{
    Eoo = 0x00,
    Array = 0x01,
    Object = 0x02,
    Bool = 0x06,
    String = 0x07,
    Integer = 0x08,
    Long = 0x09,
    Float = 0x0B,
    Double = 0x0C,
    Guid = 0x0F,
    SHA1 = 0x10,
    Blob = 0x13,
}
