using Sdk.BundleRefTable;
using Sdk.Compression;
using Sdk.Compression.Huffman;
using Sdk.DbObject;
using Sdk.Games;
using Sdk.IO;
using Sdk.InitFs;
using Sdk.Resources;
using SdkDbObject = Sdk.DbObject.DbObject;

namespace OpenFM.Tests.Sdk;

public class SdkFormatTests
{
    private static readonly GameInfo Game = new FC27GameInfo();

    [Fact]
    public void DbObject_written_with_header_reads_back()
    {
        var root = SdkDbObject.CreateObject();
        root.AddValue("name", "win32/globals");
        root.AddValue("head", 1234);
        root.AddValue("big", 1L << 40);
        root.AddValue("ratio", 0.5f);
        root.AddValue("id", new Guid("0c0ffee0-1234-5678-9abc-def012345678"));
        root.AddValue("blob", new byte[] { 1, 2, 3 });
        var list = SdkDbObject.CreateArray();
        list.AddItem(true);
        list.AddItem("x");
        root.AddValue("list", list);

        using var stream = new MemoryStream();
        new DbObjectWriter().Write(stream, root, writeHeader: true);
        stream.Position = 0;
        SdkDbObject read = new DbObjectReader().Read(stream, hasHeader: true);

        Assert.Equal("win32/globals", read.GetValue<string>("name"));
        Assert.Equal(1234, read.GetValue<int>("head"));
        Assert.Equal(1L << 40, read.GetValue<long>("big"));
        Assert.Equal(0.5f, read.GetValue<float>("ratio"));
        Assert.Equal(new Guid("0c0ffee0-1234-5678-9abc-def012345678"), read.GetValue<Guid>("id"));
        Assert.Equal(new byte[] { 1, 2, 3 }, read.GetValue<byte[]>("blob"));
        Assert.Equal(new object[] { true, "x" }, read.GetValue<SdkDbObject>("list").Items);

        stream.Position = 0;
        stream.WriteByte(0x7F);
        stream.Position = 0;
        Assert.Throws<InvalidDataException>(() => new DbObjectReader().Read(stream, hasHeader: true));
    }

    [Fact]
    public void InitFs_write_read_and_rewrite_round_trip()
    {
        byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var fsInternal = SdkDbObject.CreateObject();
        fsInternal.AddValue("inheritContent", true);
        using var fsInternalStream = new MemoryStream();
        new DbObjectWriter().Write(fsInternalStream, fsInternal);
        var files = new Dictionary<string, byte[]> { ["Scripts/a.lua"] = [1, 2], ["__fsinternal__"] = fsInternalStream.ToArray() };
        using var original = new MemoryStream();
        InitFsWriter.WriteModifiedInitFs(files, key, new Dictionary<string, byte[]> { ["new.ini"] = [9] }, original);

        original.Position = 0;
        var read = new Dictionary<string, byte[]>();
        Assert.True(InitFsReader.Read(original, read, key));
        Assert.Equal(new byte[] { 1, 2 }, read["Scripts/a.lua"]);
        Assert.Equal(new byte[] { 9 }, read["new.ini"]);
        Assert.False(read.ContainsKey("__fsinternal__"));

        original.Position = 0;
        using var rewritten = new MemoryStream();
        InitFsRewriter.RewriteInitFs(original, key, new Dictionary<string, byte[]> { ["Scripts/a.lua"] = [7] }, rewritten);
        rewritten.Position = 0;
        var again = new Dictionary<string, byte[]>();
        InitFsReader.Read(rewritten, again, key, removeFsInternal: false);
        Assert.Equal(new byte[] { 7 }, again["Scripts/a.lua"]);
        Assert.True(again.ContainsKey("__fsinternal__"));

        // Without a key nothing can be decrypted.
        rewritten.Position = 0;
        Assert.False(InitFsReader.Read(rewritten, new Dictionary<string, byte[]>(), key: null));
    }

    [Theory]
    [InlineData(CodecMethod.ZSTD)]
    [InlineData(CodecMethod.None)]
    public void Compression_round_trips_across_blocks(CodecMethod codec)
    {
        byte[] data = new byte[Game.MaxBufferSize * 2 + 1000];
        for (int i = 0; i < data.Length; i++)
            data[i] = (byte)(i % 251 < 100 ? i % 7 : i % 251);

        byte[] compressed = Compression.CompressParallel(data, Game, codec, CompressionLevel.Fast);
        using var input = new MemoryStream(compressed);
        Assert.Equal(data, Decompression.Decompress(input, data.Length));
        if (codec == CodecMethod.ZSTD)
            Assert.True(compressed.Length < data.Length);

        // A corrupt block header is refused.
        compressed[4] ^= 0x80;
        Assert.Throws<InvalidDataException>(() => Decompression.Decompress(new MemoryStream(compressed)));
    }

    [Fact]
    public void Oodle_codecs_round_trip_through_the_game_folder_library()
    {
        // The compression library stand-in that stubs/build.sh builds, placed in a game folder.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "OpenFM.sln")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        using var folder = new TestGameFolder(Path.Combine(root, "stubs", "out", Oodle.LibraryName));
        _ = new global::Sdk.FileSystem(folder.Root);
        Assert.True(Oodle.IsLoaded);

        byte[] data = Enumerable.Range(0, Game.MaxBufferSize + 5000).Select(i => (byte)(i / 100)).ToArray();
        foreach (CodecMethod codec in new[] { CodecMethod.Leviathan, CodecMethod.Kraken })
        {
            byte[] compressed = Compression.CompressParallel(data, Game, codec, CompressionLevel.Fast);
            Assert.True(compressed.Length < data.Length / 4);
            Assert.Equal(data, Decompression.Decompress(new MemoryStream(compressed), data.Length));
        }
    }

    [Fact]
    public void Huffman_encoded_names_decode_back()
    {
        string[] names = ["win32/ui/menus", "win32/ui/fonts", "win32/gameplay"];
        var tree = new HuffmanTree();
        foreach (string name in names)
            tree.CountSymbols(name);
        tree.BuildTree();
        var encoder = new HuffmanEncoder(tree);
        uint[] offsets = names.Select(n => encoder.EncodeData(n).BitIndex).ToArray();
        var table = new List<int>();
        tree.BuildDecodingTable(table);

        var decoder = new HuffmanDecoder(table.ToArray(), encoder.Data);
        for (int i = 0; i < names.Length; i++)
            Assert.Equal(names[i], decoder.ReadHuffmanEncodedString((int)offsets[i]));
    }

    [Fact]
    public void BundleRefTable_written_reads_back()
    {
        var brt = new BundleRefTable
        {
            BrtName = "game/bundlereftable",
            BrtInstanceGuid = Guid.NewGuid(),
            InitialHeapSize = 4096,
            BundleRefs = new()
            {
                ["win32/ui/menus"] = new BundleRef { Path = "win32/ui/menus", ParentBundleIndex = -1, Index = 0 },
                ["win32/ui/menus/sub"] = new BundleRef { Path = "win32/ui/menus/sub", ParentBundleIndex = 0, Index = 1 },
            },
            AssetLookups = new()
            {
                [11] = new AssetLookup { Hash = 11, BundleRefIndex = 1, AssetPath = "ui/menus/main" },
                [22] = new AssetLookup { Hash = 22, BundleRefIndex = 0, AssetPath = "ui/menus/mainframe" },
            }
        };

        (byte[] data, _, _) = BundleRefTableWriter.Write(brt, Game.FrostbiteVersion);
        BundleRefTable read = BundleRefTableReader.Read(new MemoryStream(data), Game.FrostbiteVersion);

        Assert.Equal(brt.BrtName, read.BrtName);
        Assert.Equal(brt.BrtInstanceGuid, read.BrtInstanceGuid);
        Assert.Equal(0, read.BundleRefs["win32/ui/menus/sub"].ParentBundleIndex);
        Assert.Equal("ui/menus/mainframe", read.AssetLookups[22].AssetPath);
        Assert.Equal(1, read.AssetLookups[11].BundleRefIndex);

        // A table cut short no longer holds the lookups its header declares.
        Assert.Throws<InvalidDataException>(() => BundleRefTableReader.Read(new MemoryStream(data[..^40]), Game.FrostbiteVersion));
    }

    [Fact]
    public void CompiledLua_resource_round_trips()
    {
        var lua = new CompiledLuaResource(new MemoryStream(new byte[26]))
        {
            Version = 3,
            SignatureName = "main",
            SignatureArgs = "a,b",
            SignatureArgCount = 2
        };
        lua.CompileSource("print('hi')", Game.FrostbiteVersion);
        using var stream = new MemoryStream();
        lua.Write(stream);
        stream.Position = 0;

        var read = new CompiledLuaResource(stream);
        Assert.Equal("main", read.SignatureName);
        Assert.Equal(2u, read.SignatureArgCount);
        Assert.Equal("print('hi')", read.DecompileBytecode());
        Assert.Equal("Lua Source (*.lua)|*.lua", read.GetImportExportFilter());
        Assert.Throws<InvalidOperationException>(() => read.ImportRawBytecode([1, 2, 3]));
    }

    [Fact]
    public void Texture_header_written_parses_back()
    {
        var header = new TextureHeader
        {
            Type = TextureType.TT_2d,
            Width = 512,
            Height = 256,
            MipmapSizes = [131072, 32768, 8192, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0],
            MipmapChainSize = 172032,
            MipmapBaseIndex = 1,
            StreamingChunkId = Guid.NewGuid(),
            TextureGroup = "Kits",
            ResourceNameHash = 0x1122334455667788,
        };
        header.MipmapCount = 3;

        var texture = new Texture(header.ToStream(Game), Game);
        Assert.Equal(512, texture.Header.Width);
        Assert.Equal(3, texture.MipmapCount);
        Assert.Equal(header.StreamingChunkId, texture.Header.StreamingChunkId);
        Assert.Equal("Kits", texture.Header.TextureGroup);
        Assert.Equal(0x1122334455667788ul, texture.Header.ResourceNameHash);
        Assert.Equal(131072u, texture.LogicalOffset);
        Assert.Equal(40960u, texture.LogicalSize);
    }
}
