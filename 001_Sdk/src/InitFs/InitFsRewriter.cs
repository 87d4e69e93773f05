/*
 * Re-encrypts an init file set with edits: decrypts the original into a dictionary, then passes it
 * with the modifications to InitFsWriter under the same key.
 */
namespace Sdk.InitFs;

public sealed class InitFsRewriter
{
    public static void RewriteInitFs(
        Stream originalInitFsStream,
        byte[] encryptionKey,
        IReadOnlyDictionary<string, byte[]> modifications,
        Stream destinationStream)
    {
        ArgumentNullException.ThrowIfNull(originalInitFsStream);
        if (!originalInitFsStream.CanRead)
            throw new ArgumentException("Stream must support reading.", nameof(originalInitFsStream));

        ArgumentNullException.ThrowIfNull(encryptionKey);
        ArgumentNullException.ThrowIfNull(modifications);
        ArgumentNullException.ThrowIfNull(destinationStream);
        if (!destinationStream.CanWrite)
            throw new ArgumentException("Stream must support writing.", nameof(destinationStream));

        var fileDictionary = new Dictionary<string, byte[]>();

        // removeFsInternal is false, so "__fsinternal__" is written back. The return value is
        // ignored, and input without an "encrypted" blob leaves the dictionary empty, so only the
        // modifications are written.
        InitFsReader.Read(originalInitFsStream, fileDictionary, encryptionKey, false);
        InitFsWriter.WriteModifiedInitFs(fileDictionary, encryptionKey, modifications, destinationStream);
    }
}
