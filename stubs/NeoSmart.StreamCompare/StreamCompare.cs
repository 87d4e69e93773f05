/*
 * Stand-in for the NeoSmart.StreamCompare package, which NuGet does not serve here: compares two
 * streams from their current positions, block by block, and reports whether they hold the same
 * bytes. Only the member Modding calls is here.
 */
namespace NeoSmart.StreamCompare;

public sealed class StreamCompare
{
    private const int BufferSize = 64 * 1024;

    public async Task<bool> AreEqualAsync(Stream first, Stream second, CancellationToken cancellationToken = default)
    {
        if (first.CanSeek && second.CanSeek && first.Length - first.Position != second.Length - second.Position)
            return false;
        var a = new byte[BufferSize];
        var b = new byte[BufferSize];
        while (true)
        {
            var readA = await first.ReadAtLeastAsync(a, BufferSize, false, cancellationToken).ConfigureAwait(false);
            var readB = await second.ReadAtLeastAsync(b, BufferSize, false, cancellationToken).ConfigureAwait(false);
            if (readA != readB || !a.AsSpan(0, readA).SequenceEqual(b.AsSpan(0, readB)))
                return false;
            if (readA < BufferSize)
                return true;
        }
    }
}
