namespace Sdk.Resources;

public struct AxisAlignedBox
{
    public Vec3 Min;
    public Vec3 Max;
}

public struct LinearTransform
{
    public Vec3 Right;
    public Vec3 Up;
    public Vec3 Forward;
    public Vec3 Trans;
}

/// <summary>The resource type code of a RES entry.</summary>
public enum ResourceType : uint
{
    Invalid = 0,
}
