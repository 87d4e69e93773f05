/*
 * Compares the contents of two streams through NeoSmart's StreamCompare, after rejecting null
 * streams with ArgumentNullException. AreFilesDifferentAsync awaits the equality check and returns
 * its negation, so both methods read the streams the same way.
 */
using NeoSmart.StreamCompare;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Modding.Utilities;

public static class StreamComparison
{
    public static Task<bool> AreFilesEqualAsync(Stream sourceStream, Stream destinationStream)
    {
        ArgumentNullException.ThrowIfNull(sourceStream);
        ArgumentNullException.ThrowIfNull(destinationStream);

        return new StreamCompare().AreEqualAsync(sourceStream, destinationStream);
    }

    public static async Task<bool> AreFilesDifferentAsync(Stream sourceStream, Stream destinationStream)
    {
        ArgumentNullException.ThrowIfNull(sourceStream);
        ArgumentNullException.ThrowIfNull(destinationStream);

        var filesAreEqual = await AreFilesEqualAsync(sourceStream, destinationStream).ConfigureAwait(false);
        return !filesAreEqual;
    }
}
