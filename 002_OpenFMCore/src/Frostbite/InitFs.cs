/*
 * Reads the game's start-up file store into a flat list of named payloads. Parse reads the outer
 * object tree. If that tree has an "encrypted" blob, the blob is AES-CBC decrypted with Keys.Key1
 * as both key and IV and parsed headerless in place of the outer tree. Collect then walks the
 * resulting tree.
 */
using System.Security.Cryptography;

namespace OpenFM.Core.Frostbite;

public sealed record InitFsFile(string Name, byte[] Payload);

public sealed class InitFs
{
    public bool InheritContent { get; private set; }
    public List<InitFsFile> Files { get; } = [];

    /// <summary>
    /// Stored backslashes become slashes and case is ignored, but the query is used as is, so it
    /// must use forward slashes. The first match wins.
    /// </summary>
    public InitFsFile? Find(string name) =>
        Files.FirstOrDefault(f => f.Name.Replace('\\', '/').Equals(name, StringComparison.OrdinalIgnoreCase));

    public static InitFs Load(string path) => Parse(File.ReadAllBytes(path));

    public static InitFs Parse(byte[] bytes)
    {
        var root = DbObjectReader.ReadFile(bytes);

        DbObject tree;
        var encBlob = root.Get("encrypted")?.AsBlob;
        if (encBlob is not null)
            tree = DbObjectReader.ReadHeaderless(DecryptAesCbc(encBlob, Keys.Key1, Keys.Key1));
        else
            tree = root;

        var fs = new InitFs();
        Collect(tree, fs);
        return fs;
    }

    /// <summary>
    /// Objects with both a name and a payload become files, and their fields are still walked. An
    /// inheritContent flag anywhere sets InheritContent, which is never cleared.
    /// </summary>
    private static void Collect(DbObject node, InitFs initfs)
    {
        if (node.Type == DbObjectType.Object)
        {
            if (node.Get("inheritContent")?.AsBool == true)
                initfs.InheritContent = true;

            var name = node.GetString("name");
            var payload = node.Get("payload")?.AsBlob;
            if (name is not null && payload is not null)
                initfs.Files.Add(new InitFsFile(name, payload));

            foreach (var field in node.Fields.Values)
                Collect(field, initfs);
        }
        else if (node.Type == DbObjectType.Array)
        {
            foreach (var item in node.Items)
                Collect(item, initfs);
        }
    }

    private static byte[] DecryptAesCbc(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        // No padding is used, so trailing bytes past a multiple of 16 are dropped: a 100-byte blob
        // decrypts 96.
        var blockLen = data.Length - (data.Length % 16);
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(data, 0, blockLen);
    }
}
