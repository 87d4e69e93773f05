/*
 * Example of the OpenFM.Core asset library on a small game folder: build the catalogue and its
 * tree, export one EBX as text, convert one texture to DDS and back, stage two edits and write
 * them as a mod with FifaModWriter, then read the mod back.
 *
 *   dotnet run --project examples/AssetsExample -- [gameDir] [out.fifamod]
 *
 * Without a gameDir the made-up game (MadeUpGame.cs) is written to a temp folder first, with the
 * Oodle stand-in that `bash stubs/build.sh` builds (stubs/out/oo2core_9_win64.dll) copied beside
 * it. The Oodle library that compresses the mod's payloads is loaded from the game folder, else
 * from the OODLE_LIB environment variable.
 */
using OpenFM.Core.Assets;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Examples.Assets;

string gameDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "openfm-assets-example");
string modPath = args.Length > 1 ? args[1] : Path.Combine(gameDir, "example.fifamod");
if (args.Length == 0)
{
    var chunkId = new Guid("c0ffee00-0000-0000-0000-000000000001");
    byte[] bgra = new byte[16 * 16 * 4];
    for (int i = 0; i < bgra.Length; i += 4) { bgra[i] = (byte)(i / 4); bgra[i + 1] = 90; bgra[i + 2] = 200; bgra[i + 3] = 255; }
    MadeUpGame.Build(gameDir, "win32/stadiums/example",
        [("stadiums/example/stadium", MadeUpGame.StadiumEbx(45000, 1.25f, "Example Park"))],
        [new MadeUpGame.Res("kits/example/shirt_color", 0x1234, MadeUpGame.TextureResType, new byte[16], MadeUpGame.TextureHeader(16, 16, chunkId))],
        [(chunkId, BcnEncoder.EncodeBc1(bgra, 16, 16))]);
    if (File.Exists("stubs/out/oo2core_9_win64.dll"))
        File.Copy("stubs/out/oo2core_9_win64.dll", Path.Combine(gameDir, "oo2core_9_win64.dll"), overwrite: true);
}
if (!Oodle.TryLoadFromGame(gameDir) && Environment.GetEnvironmentVariable("OODLE_LIB") is { } oodle)
    Oodle.Load(oodle);

// 1. Catalogue and tree.
var (catalog, stats) = AssetCatalog.Build(gameDir);
var tree = LazyAssetTree.ForDataExplorer(catalog);
Console.WriteLine($"catalogue: {stats.Ebx} EBX, {stats.Res} RES, {stats.Chunks} chunks in {stats.Bundles} bundle(s); tree root holds {tree.Root.TotalAssetCount} assets");

// 2. One EBX as text, then a field edit written back in place.
var sdk = EbxTypeSdk.Load(MadeUpGame.SdkPath);
var ebxAsset = catalog.Ebx[0];
byte[] ebx = catalog.ReadBytes(ebxAsset);
var doc = EbxWriter.Open(ebx, sdk);
Console.WriteLine(EbxTextExport.ToXml(doc));
var intField = doc.Root.Properties.First(p => p.Field.BaseType == EbxBaseType.Int32);
intField.Value = (int)intField.Value! + 1;
byte[] editedEbx = EbxWriter.Write(doc, sdk);
foreach (var d in EbxDiff.Diff(ebx, editedEbx, sdk)) Console.WriteLine($"edit: {d.Path}: {d.Original} -> {d.Modified}");

// 3. One texture to DDS and back into a RES header and chunk.
var texAsset = catalog.Res.First(r => r.IsTexture);
var info = TextureResource.ReadInfo(texAsset.ResType, texAsset.ResMeta, catalog.ReadBytes(texAsset));
byte[] dds = TextureResource.ToDds(info, catalog.ReadBytes(catalog.FindChunk(info.ChunkId)!));
string ddsPath = Path.Combine(gameDir, texAsset.LeafName + ".dds");
File.WriteAllBytes(ddsPath, dds);
var repl = TextureResource.BuildReplacement(info, File.ReadAllBytes(ddsPath));
Console.WriteLine($"texture: {texAsset.Name} {info.Width}x{info.Height} {info.RenderFormatName} -> {ddsPath} ({dds.Length} bytes) -> RES {repl.ResPayload.Length} bytes + chunk {repl.ChunkPixels.Length} bytes");

// 4. Two staged edits written as a mod, then read back.
var overlay = new EditOverlay { Info = new ModProjectInfo { Title = "Assets example", Author = "OpenFM" } };
overlay.Stage(new EbxEdit { Name = ebxAsset.Name, Data = editedEbx });
overlay.Stage(new ResReplaceEdit
{
    Name = texAsset.Name, ResRid = texAsset.Rid, ResType = texAsset.ResType, ResMeta = repl.ResMeta, Data = repl.ResPayload,
    LinkedChunkId = repl.ChunkId, ChunkData = repl.ChunkPixels,
});
overlay.ExportToFile(modPath);
var mod = FifaModDocument.CaptureFrom(modPath);
Console.WriteLine($"mod: {modPath}: '{mod.Title}' with {mod.Ebx.Count} EBX, {mod.Res.Count} RES, {mod.Chunks.Count} chunk(s)");
