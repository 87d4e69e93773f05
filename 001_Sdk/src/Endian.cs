namespace Sdk;

/// <summary>Byte order of a multi-byte value in a file.</summary>
public enum Endian
{
    Little,
    Big,
}
