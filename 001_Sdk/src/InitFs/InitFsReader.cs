/*
 * Decodes an encrypted init file set. The outer DbObject holds an "encrypted" blob, which is
 * AES-CBC decrypted with PKCS7 padding into a DbObject array whose items each wrap a "$file"
 * object of name and payload. Entries are added to the caller's dictionary, and a "__fsinternal__"
 * entry, if present, is parsed for its "inheritContent" flag, which becomes the return value.
 */
using System.Security.Cryptography;
using Sdk.DbObject;

namespace Sdk.InitFs;

public sealed class InitFsReader
{
    public static bool Read(Stream stream, Dictionary<string, byte[]> initFsFiles, byte[]? key = null,
        bool removeFsInternal = true)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(initFsFiles);

        if (!stream.CanRead)
            throw new ArgumentException("Stream must support reading.", nameof(stream));

        if (!stream.CanSeek)
            throw new ArgumentException("Stream must support seeking.", nameof(stream));

        var reader = new DbObjectReader();

        var dbObject = reader.Read(stream, true);
        var payload = dbObject.GetValue<byte[]>("encrypted");
        // Without a blob or a key, nothing is added and false is returned.
        if (payload is null || key is null)
            return false;

        byte[] decryptedPayload;
        using (var aes = Aes.Create())
        {
            aes.Key = key;
            decryptedPayload = aes.DecryptCbc(payload, key, PaddingMode.PKCS7);
        }

        using var decryptedStream = new MemoryStream(decryptedPayload);
        foreach (var arrayItem in reader.Read(decryptedStream, false).Items!.Cast<DbObject.DbObject>())
        {
            var file = arrayItem.GetValue<DbObject.DbObject>("$file");

            var fileName = file.GetValue<string>("name");
            // TryAdd keeps the first payload for a name, including any entry the dictionary
            // already held.
            initFsFiles.TryAdd(fileName, file.GetValue<byte[]>("payload"));
        }

        if (initFsFiles.TryGetValue("__fsinternal__", out var fsInternal))
            using (var fsInternalStream = new MemoryStream(fsInternal))
            {
                var fsInternalObject = reader.Read(fsInternalStream, false);
                if (removeFsInternal)
                    initFsFiles.Remove("__fsinternal__");

                if (fsInternalObject.GetValue<bool>("inheritContent"))
                    return true;
            }

        return false;
    }
}
