/*
 * Serializes a file dictionary into the encrypted layout InitFsReader expects. Each file becomes
 * an item holding a "$file" object with name and payload. The array is written out, AES-CBC
 * encrypted with PKCS7 padding, and stored as the only "encrypted" field of the outer object.
 * Modifications replace payloads by name or add new files; no file is removed.
 */
using System.Security.Cryptography;
using Sdk.DbObject;

namespace Sdk.InitFs;

public sealed class InitFsWriter
{
    public static void WriteModifiedInitFs(
        Dictionary<string, byte[]> initFsFiles,
        byte[] encryptionKey,
        IReadOnlyDictionary<string, byte[]> modifications,
        Stream destinationStream)
    {
        ArgumentNullException.ThrowIfNull(initFsFiles);
        ArgumentNullException.ThrowIfNull(encryptionKey);
        ArgumentNullException.ThrowIfNull(modifications);
        ArgumentNullException.ThrowIfNull(destinationStream);
        if (!destinationStream.CanWrite)
            throw new ArgumentException("Stream must support writing.", nameof(destinationStream));

        var arrayElement = DbObject.DbObject.CreateArray(initFsFiles.Count);

        foreach (var (name, origPayload) in initFsFiles)
        {
            var file = DbObject.DbObject.CreateObject(2);
            file.AddValue("name", name);
            if (modifications.TryGetValue(name, out var newPayload))
                file.AddValue("payload", newPayload);
            else
                file.AddValue("payload", origPayload);

            var item = DbObject.DbObject.CreateObject(1);
            item.AddValue("$file", file);

            arrayElement.AddItem(item);
        }

        // Only modification names absent from the originals are appended, after all originals, so
        // each name is written once.
        foreach (var (name, newPayload) in modifications.Where(kvp => !initFsFiles.ContainsKey(kvp.Key)))
        {
            var file = DbObject.DbObject.CreateObject(2);
            file.AddValue("name", name);
            file.AddValue("payload", newPayload);

            var item = DbObject.DbObject.CreateObject(1);
            item.AddValue("$file", file);

            arrayElement.AddItem(item);
        }

        using var plainPayloadStream = new MemoryStream();
        var writer = new DbObjectWriter();
        // The false flag here and true on the outer write mirror the flags InitFsReader passes for
        // its inner and outer reads.
        writer.Write(plainPayloadStream, arrayElement, false);

        byte[] encryptedPayload;
        using (var aes = Aes.Create())
        {
            aes.Key = encryptionKey;
            // GetBuffer exposes the whole backing array, which can be longer than the data, so it
            // is sliced to Length; the checked cast throws if the stream exceeds int.MaxValue.
            encryptedPayload = aes.EncryptCbc(plainPayloadStream.GetBuffer().AsSpan(0, checked((int)plainPayloadStream.Length)),
                encryptionKey,
                PaddingMode.PKCS7);
        }

        var encryptedObject = DbObject.DbObject.CreateObject(1);
        encryptedObject.AddValue("encrypted", encryptedPayload);

        writer.Write(destinationStream, encryptedObject, true);
    }
}
