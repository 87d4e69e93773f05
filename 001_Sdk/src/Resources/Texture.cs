/*
 * Declares the texture, vertex-layout and small math types that asset readers share; they hold no
 * logic, so codes read from data must match these numeric values exactly.
 */
using System.Runtime.CompilerServices;

namespace Sdk.Resources;

public enum TextureType
{
    TT_2d = 0,
    TT_Cube = 1,
    TT_3d = 2,
    TT_2dArray = 3,
    TT_1dArray = 4,
    TT_1d = 5,
    TT_CubeArray = 6,
    Texture3D = TT_3d,
    TextureArray = TT_2dArray
}

/// <summary>
/// Flags combine with |; no member covers the bits between 32 and 1024, so a value such as 64
/// prints as a bare number.
/// </summary>
[System.FlagsAttribute]
public enum TextureFlags
{
    None = 0,
    Streaming = 1,
    SrgbGamma = 2,
    CpuResource = 4,
    OnDemandLoaded = 8,
    Mutable = 16,
    NoSkipmip = 32,
    StreamingAlways = 1024,
    SwizzledData = 2048,
}

/// <summary>
/// Four floats make this struct 16 bytes under default sequential layout; _pad fills the fourth
/// slot and is hidden from other assemblies.
/// </summary>
public struct Vec3
{
    public float X;
    public float Y;
    public float Z;
    internal float _pad;
}

/// <summary>
/// Stored as one byte; no member has the value 9.
/// </summary>
public enum VertexElementFormat : byte
{
    None = 0,
    Float = 1,
    Float2 = 2,
    Float3 = 3,
    Float4 = 4,
    Half = 5,
    Half2 = 6,
    Half3 = 7,
    Half4 = 8,
    Byte4 = 10,
    Byte4N = 11,
    UByte4 = 12,
    UByte4N = 13,
    Short = 14,
    Short2 = 15,
    Short3 = 16,
    Short4 = 17,
    ShortN = 18,
    Short2N = 19,
    Short3N = 20,
    Short4N = 21,
    UShort2 = 22,
    UShort4 = 23,
    UShort2N = 24,
    UShort4N = 25,
    Int = 26,
    Int2 = 27,
    Int4 = 28,
    IntN = 29,
    Int2N = 30,
    Int4N = 31,
    UInt = 32,
    UInt2 = 33,
    UInt4 = 34,
    UIntN = 35,
    UInt2N = 36,
    UInt4N = 37,
    Comp3_10_10_10 = 38,
    Comp3N_10_10_10 = 39,
    UComp3_10_10_10 = 40,
    UComp3N_10_10_10 = 41,
    Comp3_11_11_10 = 42,
    Comp3N_11_11_10 = 43,
    UComp3_11_11_10 = 44,
    UComp3N_11_11_10 = 45,
    Comp4_10_10_10_2 = 46,
    Comp4N_10_10_10_2 = 47,
    UComp4_10_10_10_2 = 48,
    UComp4N_10_10_10_2 = 49,

    UByteN = 50,
    Int3 = 51,
    UInt3 = 52
}

public enum VertexElementClassification
{
    PerVertex,
    PerInstance,
}
