using System.Buffers;

namespace Sdk.Utilities.Extensions;

public static class StreamExtensions
{
    /// <summary>Copies exactly count bytes; a source that ends first throws.</summary>
    public static void CopyCountTo(this Stream source, Stream destination, long count)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent((int)Math.Min(count, 81920));
        try
        {
            while (count > 0)
            {
                int chunk = (int)Math.Min(count, buffer.Length);
                source.ReadExactly(buffer, 0, chunk);
                destination.Write(buffer, 0, chunk);
                count -= chunk;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static void CopyCountTo(this Stream source, IBufferWriter<byte> destination, int count)
    {
        Span<byte> span = destination.GetSpan(count)[..count];
        source.ReadExactly(span);
        destination.Advance(count);
    }
}
