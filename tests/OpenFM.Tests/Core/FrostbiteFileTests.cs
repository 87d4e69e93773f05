using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using OpenFM.Core.Frostbite;
using OpenFM.Core.Modding;
using OpenFM.Examples.Assets;

namespace OpenFM.Tests.Core;

public class FrostbiteFileTests
{
    static DbObject V(DbObjectType type, object? value = null) => new() { Type = type, Value = value };
    static DbObject Arr(params DbObject[] items) { var a = V(DbObjectType.Array); a.Items.AddRange(items); return a; }
    static DbObject Obj(params (string Name, DbObject Value)[] fields)
    {
        var o = V(DbObjectType.Object);
        foreach (var (name, value) in fields) o.Set(name, value);
        return o;
    }

    [Fact]
    public void DbObjectTreeRoundTrips()
    {
        var root = Obj(("name", V(DbObjectType.String, "größe")), ("n", V(DbObjectType.Integer, -3)), ("l", V(DbObjectType.Long, 1L << 40)),
            ("f", V(DbObjectType.Float, 1.5f)), ("d", V(DbObjectType.Double, 2.25)), ("b", V(DbObjectType.Bool, true)),
            ("g", V(DbObjectType.Guid, Guid.NewGuid())), ("sha", V(DbObjectType.Sha1, new byte[20])), ("blob", V(DbObjectType.Blob, new byte[] { 1, 2 })),
            ("nil", V(DbObjectType.Null)), ("items", Arr(V(DbObjectType.Integer, 1), Obj(("x", V(DbObjectType.Integer, 2))))));
        var bytes = DbObjectWriter.WriteHeaderless(root);
        var back = DbObjectReader.ReadHeaderless(bytes);
        Assert.Equal(("größe", -3, 1L << 40, true), (back.GetString("name"), back.GetInt("n"), back.GetLong("l"), back.GetBool("b")));
        Assert.Equal(root.Get("g")!.Value, back.Get("g")!.Value);
        Assert.Equal(2, back.GetArray("items")[1].GetInt("x"));
        Assert.Equal(root.FieldOrder, back.FieldOrder);
        Assert.Equal(bytes, DbObjectWriter.WriteHeaderless(back));
    }

    [Fact]
    public void InitFsFindsTheLegacyLuaScripts()
    {
        var files = Arr(
            Obj(("$file", Obj(("name", V(DbObjectType.String, @"Data\FifaRNA\Lua\assets\player.lua")), ("payload", V(DbObjectType.Blob, "p"u8.ToArray()))))),
            Obj(("$file", Obj(("name", V(DbObjectType.String, "data/fifarna/lua/assets/player_kit.lua")), ("payload", V(DbObjectType.Blob, "k"u8.ToArray()))))));
        var plain = InitFs.Parse(TocFileWriter.Write(files));
        Assert.Equal("p"u8.ToArray(), plain.Find(LegacyLuaMap.PlayerLuaPath)!.Payload);
        Assert.Equal("k"u8.ToArray(), plain.Find(LegacyLuaMap.PlayerKitLuaPath)!.Payload);

        // The encrypted form: the same tree, AES-CBC with the initfs key, inside an "encrypted" blob.
        var tree = DbObjectWriter.WriteHeaderless(Obj(("inheritContent", V(DbObjectType.Bool, true)), ("files", files)));
        using var aes = Aes.Create();
        aes.Key = Keys.Key1;
        var blob = aes.EncryptCbc(tree, Keys.Key1, PaddingMode.Zeros);
        var encrypted = InitFs.Parse(TocFileWriter.Write(Obj(("encrypted", V(DbObjectType.Blob, blob)))));
        Assert.True(encrypted.InheritContent);
        Assert.Equal(2, encrypted.Files.Count);
        Assert.Equal("AssignKit", LegacyLuaMap.PlayerKeyToFunction["Kits"]);
    }

    static string MadeUpGameFolder(params (Guid Id, byte[] Data)[] tocChunks)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        MadeUpGame.Build(dir, "win32/globals/bundle", [("a/ebx", [1, 2, 3])], [], [], tocChunks);
        return dir;
    }

    [Fact]
    public void LayoutTocListsSuperBundlesAndInstallChunks()
    {
        var layout = Path.Combine(MadeUpGameFolder(), "Data", "layout.toc");
        var toc = LayoutToc.Load(layout);
        Assert.Equal("Win32/globals", Assert.Single(toc.SuperBundles));
        var chunk = Assert.Single(toc.InstallChunks);
        Assert.Equal(("win32/globals", 1u, "globals"), (chunk.Name, chunk.PersistentIndex, LayoutToc.NormalizeSuperBundleName(chunk.SuperBundles[0])));
        Assert.False(toc.Execution);
        File.WriteAllBytes(layout, TocFileWriter.RewriteLayoutForExecution(File.ReadAllBytes(layout)));
        Assert.True(LayoutToc.Load(layout).Execution);
    }

    [Fact]
    public void SuperBundleTocReadsAndTakesARewrittenBundleHeader()
    {
        var chunkId = Guid.NewGuid();
        var path = Path.Combine(MadeUpGameFolder((chunkId, new byte[40])), "Data", "Win32", "globals.toc");
        var original = File.ReadAllBytes(path);
        var toc = SuperBundleToc.Parse(original);
        Assert.Equal("win32/globals/bundle", Assert.Single(toc.Bundles).Name);
        Assert.Equal((chunkId, 48u), (Assert.Single(toc.Chunks).Id, toc.Chunks[0].Size));
        var bundle = Assert.Single(toc.CasBundles);
        Assert.Single(bundle.Entries);

        Assert.Equal(0, SuperBundleTocWriter.Rewrite(original, toc).Patched + SuperBundleTocWriter.Rewrite(original, toc).Appended);
        // One more entry makes the header longer than its slot: it goes to the end and the record points there.
        bundle.Entries.Add(new CasEntry(1, 1, false, 4096, 10));
        var result = SuperBundleTocWriter.Rewrite(original, toc);
        Assert.Equal(1, result.Appended);
        Assert.Equal(2, SuperBundleToc.Parse(result.Bytes).CasBundles[0].Entries.Count);
    }

    [Fact]
    public void ChunkCollectorParsesAndSerialisesEntries()
    {
        // An empty collector: the 80-byte header with every section at 80, then the six header fixups.
        var empty = new byte[80 + 24];
        foreach (var at in new[] { 4, 16, 28, 40, 48, 56 }) BinaryPrimitives.WriteInt64LittleEndian(empty.AsSpan(at), 80);
        var collector = ChunkCollector.Parse(empty);
        Assert.Equal(0, collector.EntryCount);

        var chunk = Guid.NewGuid();
        collector.AddEntry(new ChunkCollector.Entry { NameHash = 9, ChunkId = chunk, Offset = 16, Size = 100 });
        collector.AddEntry(new ChunkCollector.Entry { NameHash = 3, ChunkId = chunk, Size = 16 });
        collector.UpdateEntry(3, Guid.NewGuid(), 0, 17, 0, 17);
        var (bytes, fixupsOffset, fixupsSize) = collector.Write();
        Assert.Equal(24u, fixupsSize);
        Assert.Equal((uint)bytes.Length, fixupsOffset + fixupsSize);

        var back = ChunkCollector.Parse(bytes);
        Assert.True(back.TryGetEntry(9, out var e9));
        Assert.Equal((chunk, 16u, 100u), (e9.ChunkId, e9.Offset, e9.Size));
        Assert.True(back.TryGetEntry(3, out var e3));
        Assert.Equal(17u, e3.Size);
        Assert.NotEqual(chunk, e3.ChunkId);
    }

    [Fact]
    public void BundleRefTableReadsRefsAndLookupsWithSharedPrefixes()
    {
        // An empty table: the 112-byte header, every table right after the name.
        var empty = new byte[112 + 16];
        BinaryPrimitives.WriteUInt64LittleEndian(empty, 112);
        foreach (var at in new[] { 8, 16, 24 }) BinaryPrimitives.WriteUInt64LittleEndian(empty.AsSpan(at), 128);
        BinaryPrimitives.WriteUInt32LittleEndian(empty.AsSpan(92), 4096);
        "game/brt"u8.CopyTo(empty.AsSpan(112));
        var table = BundleRefTable.Parse(empty);
        Assert.Equal("game/brt", table.BrtName);

        Assert.Equal(0, table.GetOrAddBundleRef("win32/ui/menus", -1));
        Assert.Equal(1, table.GetOrAddBundleRef("win32/ui/menus/sub", 0));
        Assert.True(table.TryAddAssetLookup(11, 1, "ui/menus/main"));
        var brt = BundleRefTable.Parse(table.Write().Data);
        Assert.Equal(("game/brt", 4096u, 0), (brt.BrtName, brt.InitialHeapSize, brt.MaxParentBundleIndex));
        Assert.True(brt.TryGetBundleRef("win32/ui/menus/sub", out var sub));
        Assert.Equal((0, 1), (sub.ParentIndex, sub.Index));
        Assert.True(brt.TryGetAssetLookup(11, out var lookup));
        Assert.Equal((1, "ui/menus/main"), (lookup.RefIndex, lookup.AssetPath));
    }

    [Fact]
    public void HuffmanNamesDecodeToTheLowercasedNames()
    {
        string[] names = ["Win32/UI/Menus", "win32/ui", "x", "ui/café"];
        var (data, table, indices) = HuffmanNames.Generate(names);
        foreach (var name in names)
            Assert.Equal(name.ToLowerInvariant(), HuffmanNames.Decode(data, table, (int)indices[name]));
    }

    /// <summary>The code loads the compression library from a game folder by its file name; the stand-in is copied into one.</summary>
    internal static void LoadCompressionFromGameFolder()
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var lib = Path.Combine(dir.FullName, "stubs", "out", "oo2core_9_win64.dll");
            if (File.Exists(lib)) { File.Copy(lib, Path.Combine(game, "oo2core_9_win64.dll")); break; }
        }
        Assert.True(Oodle.TryLoadFromGame(game), "run bash stubs/build.sh");
    }

    [Fact]
    public void CompressionRoundTripsThroughTheGameCompressionLibrary()
    {
        LoadCompressionFromGameFolder();
        var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("compressible text ", 20000)));
        var packed = Compression.CompressLeviathanFastest(data);
        Assert.True(packed.Length < data.Length / 4);
        // More than one block of MaxBufferSize, each with its Leviathan header.
        Assert.Equal(CodecMethod.Leviathan, Decompression.ReadBlockHeader(packed).Codec);
        Assert.Equal(data, Decompression.DecompressResource(packed));
    }

    [Fact]
    public void FileChecksRefuseBadMagic()
    {
        var notToc = new byte[TocHeader.Size + 8];
        Assert.Contains("magic", Assert.Throws<InvalidDataException>(() => SuperBundleToc.Parse(notToc)).Message);
        Assert.Throws<InvalidDataException>(() => InitFs.Parse(notToc));
        Assert.Throws<InvalidDataException>(() => BundleRefTable.Parse(new byte[40]));
    }
}
