/*
 * Extension readers that build vector, bounding-box and transform values from consecutive
 * little-endian floats at the reader's current position. Every vector takes four floats, 16 bytes,
 * including a padding value, so a box consumes 32 bytes and a transform 64. Each method leaves the
 * reader just past what it read.
 */
namespace Sdk.Resources;

using Sdk.IO;

/// <summary>
/// Extension methods for FileReader to read various structures
/// </summary>
public static class FileReaderExtensions
{
  /// <summary>
  /// Read Axis Alligned Bounding Box (AABB) from the current position in the stream
  /// </summary>
  /// <param name="reader">FileReader instance</param>
  /// <returns>An AABB</returns>
  public static AxisAlignedBox ReadAxisAlignedBox(this FileReader reader)
  {
    // Min is read before Max because object initializers run in order, so swapping the two lines
    // would swap the stored vectors.
    return new AxisAlignedBox()
    {
      Min = reader.ReadVec3(),
      Max = reader.ReadVec3(),
    };
  }

  /// <summary>
  /// Read Linear Transformation from the current position in the stream
  /// </summary>
  /// <param name="reader">FileReader instance</param>
  /// <returns>A Linear Transform</returns>
  public static LinearTransform ReadLinearTransform(this FileReader reader)
  {
    // The four vectors are read in Right, Up, Forward, Trans order, which is the order
    // WriteLinearTransform writes them.
    return new LinearTransform()
    {
      Right = reader.ReadVec3(),
      Up = reader.ReadVec3(),
      Forward = reader.ReadVec3(),
      Trans = reader.ReadVec3(),
    };
  }

  /// <summary>
  /// Read <c>Vec3</c> or <c>Vec3_NORMAL</c> from the current position in the stream
  /// </summary>
  /// <param name="reader">FileReader instance</param>
  /// <returns>A Vec3</returns>

  public static Vec3 ReadVec3(this FileReader reader)
  {
    // The fourth float is kept in _pad rather than dropped, so writing the vector back reproduces
    // all 16 bytes.
    return new Vec3()
    {
      X = reader.ReadSingleLittleEndian(),
      Y = reader.ReadSingleLittleEndian(),
      Z = reader.ReadSingleLittleEndian(),
      _pad = reader.ReadSingleLittleEndian()
    };
  }
}
