/*
 * Extension writers that mirror the reader extensions, emitting each vector as four little-endian
 * floats. Data read with ReadVec3, ReadAxisAlignedBox or ReadLinearTransform therefore writes back
 * in the same order and size. The box and transform writers delegate to WriteVec3, so a change to
 * the vector layout changes all three.
 */
namespace Sdk.Resources;

using Sdk.IO;

/// <summary>
/// Extension methods for FileWriter to write various structures
/// </summary>
public static class FileWriterExtensions
{
  /// <summary>
  /// Write a Vec3 or Vec3_NORMAL to the current position in the stream
  /// </summary>
  /// <param name="writer">FileWriter instance</param>
  /// <param name="vec">Vec3 struct</param>
  public static void WriteVec3(this FileWriter writer, Vec3 vec)
  {
    // Throws before any bytes are written when the writer is null.
    ArgumentNullException.ThrowIfNull(writer, nameof(writer));

    writer.WriteSingleLittleEndian(vec.X);
    writer.WriteSingleLittleEndian(vec.Y);
    writer.WriteSingleLittleEndian(vec.Z);
    // The padding float is written too, which keeps every vector at 16 bytes to match ReadVec3.
    writer.WriteSingleLittleEndian(vec._pad);
  }

  /// <summary>
  /// Writes a Axis-aligned Bounding Box to the current position in the stream
  /// </summary>
  /// <param name="writer">FileWriter instance</param>
  /// <param name="aab">AxisAlignedBox struct</param>
  public static void WriteAxisAlignedBox(this FileWriter writer, AxisAlignedBox aab)
  {
    ArgumentNullException.ThrowIfNull(writer, nameof(writer));

    // Min is written before Max, the order ReadAxisAlignedBox reads them back.
    WriteVec3(writer, aab.Min);
    WriteVec3(writer, aab.Max);
  }

  /// <summary>
  /// Writes a Linear Transform to the current position in the stream
  /// </summary>
  /// <param name="writer">FileWriter instance</param>
  /// <param name="lt">LinearTransform struct</param>
  public static void WriteLinearTransform(this FileWriter writer, LinearTransform lt)
  {
    ArgumentNullException.ThrowIfNull(writer, nameof(writer));

    // This order must match ReadLinearTransform, or the axes and the translation land in the wrong
    // fields on reload.
    WriteVec3(writer, lt.Right);
    WriteVec3(writer, lt.Up);
    WriteVec3(writer, lt.Forward);
    WriteVec3(writer, lt.Trans);
  }
}
