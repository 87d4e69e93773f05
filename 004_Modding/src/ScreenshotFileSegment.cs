/*
 * Marks one byte range in a file by its start offset and length.
 */
namespace Modding;

internal readonly record struct ScreenshotFileSegment(long Offset, uint Length);
