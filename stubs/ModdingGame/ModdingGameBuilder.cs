/*
 * Stand-in for the game that 004_Modding and the 005 plug-in work on: a made-up FC27 folder
 * written with the project's own writers. Data/layout.toc and Patch/layout.toc name one
 * superbundle ("globals") in one install chunk ("basegame"); Data/Win32/globals.toc holds one
 * inline-read bundle whose manifest and payloads (three Ebx: the scoreboard layout, the chunk
 * file collector and the empty scoreboard overlay registry; two Res: one plain, one the bundle
 * reference table; one chunk; stored
 * uncompressed in CAS blocks) are in
 * Data/Win32/basegame/cas_01.cas, and two chunks of its own: the chunk file manifest the
 * collector points at, listing one legacy file, and that file's data. With the compression library stand-in given, it is copied into the folder.
 * FC27.exe is a script that only records its arguments in FC27.started. WriteMod writes a mod
 * file with OpenFM.Core's FifaModWriter; SampleMod is a mod changing the legacy file, adding a
 * player Lua target, an overlay and the registry row routing to it; WriteSampleMods writes the
 * example's three mods. ChunkFileCollector, ChunkFileManifestRef and
 * ScoreboardOverlay stand in for the game's generated types; RegisterTypes registers them with
 * TypeRegistry, as a host does.
 */
using System.Text;
using Modding;
using Modding.Bundles;
using OpenFM.Core.Format;
using Sdk;
using Sdk.BundleRefTable;
using Sdk.Compression;
using Sdk.DbObject;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;
using Sdk.NativeObjects.Default;
using Sdk.Reflection;
using Sdk.SuperBundles.Toc;

namespace OpenFM.Stubs.ModdingGame;

public static class ModdingGameBuilder
{
    public const string SuperBundleName = "globals";
    public const string BundleName = "win32/ui/scoreboard";
    public const string EbxName = "ui/scoreboard/layout";
    public const string ResName = "ui/scoreboard/layout_res";
    public static readonly Guid ChunkId = new("6a1f0c3e-2b47-4d1e-9c55-0f7e2a9b1d01");
    public const string CollectorName = "core/chunkfiles/chunkfilecollector";
    public static readonly Guid ManifestChunkId = new("6efb0577-e048-892a-22da-39b172653395");
    public static readonly Guid CollectorPartitionGuid = new("510e9580-ba1d-03b6-22d9-f7960c7b7001");
    public const string LegacyName = "data/ui/settings.ini";
    public const string PlayerScriptName = "data/fifarna/lua/assets/player.lua";
    public static readonly Guid LegacyChunkId = new("6a1f0c3e-2b47-4d1e-9c55-0f7e2a9b1d02");
    public static uint SuperBundleHash => FnvHash.HashString32Lower(SuperBundleName);
    public const string BundleRefTableName = "ui/scoreboard_brt";
    public static readonly Guid RegistryPartitionGuid = new("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b7a0");
    public static readonly Guid RegistryInstanceGuid = new("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b7a1");
    public const int Head = 1001;

    private static readonly AsyncLocal<GameInfo?> Profile = new();

    /// <summary>The game profile the folder is written for: FC27, or the one handed to Build while it runs.</summary>
    public static GameInfo Game => Profile.Value ?? Fc27;
    private static readonly GameInfo Fc27 = new FC27GameInfo();

    /// <summary>The bytes each stored asset holds before any mod changes it.</summary>
    public static byte[] Original(string what) => Encoding.UTF8.GetBytes("original " + what);

    public static byte[] Block(byte[] data) => Compression.Compress(data, Game, CodecMethod.None, CompressionLevel.Level1);

    /// <summary>Registers the game's stand-in types, as a host registers the game's generated types.</summary>
    public static void RegisterTypes()
    {
        TypeRegistry.Register(typeof(ChunkFileCollector));
        TypeRegistry.Register(typeof(ChunkFileManifestRef));
        TypeRegistry.Register(typeof(AttribsysDataAssetsCollection));
        TypeRegistry.Register(typeof(AttribsysDataAssetEntry));
        TypeRegistry.Register(typeof(ScoreboardOverlay));
    }

    public static void Build(string gameDir, string? oodleLibrary, GameInfo profile)
    {
        Profile.Value = profile;
        try { Build(gameDir, oodleLibrary); }
        finally { Profile.Value = null; }
    }

    public static void Build(string gameDir, string? oodleLibrary = null)
    {
        RegisterTypes();
        Directory.CreateDirectory(Path.Combine(gameDir, "Data", "Win32", "basegame"));
        Directory.CreateDirectory(Path.Combine(gameDir, "Patch", "Win32"));
        if (oodleLibrary is not null && File.Exists(oodleLibrary))
            File.Copy(oodleLibrary, Path.Combine(gameDir, Path.GetFileName(oodleLibrary)), true);
        WriteLayout(Path.Combine(gameDir, "Data", "layout.toc"), Head - 1);
        WriteLayout(Path.Combine(gameDir, "Patch", "layout.toc"), Head);
        File.WriteAllText(Path.Combine(gameDir, "changelist.txt"), "27001");

        var ebx = Block(Original("ebx"));
        var collectorData = CollectorEbx();
        var collector = Block(collectorData);
        var registryData = Ebx(Registry());
        var registry = Block(registryData);
        var res = Block(Original("res"));
        var brtData = BundleRefTableWriter.Write(new BundleRefTable
        {
            BrtName = BundleRefTableName, BrtInstanceGuid = new Guid("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b7b0"), InitialHeapSize = 4096,
            BundleRefs = new() { [""] = new BundleRef { Path = "", ParentBundleIndex = -1, Index = 0 } },
        }, Game.FrostbiteVersion).Data;
        var brt = Block(brtData);
        var chunk = Block(Original("chunk"));
        var manifest = Block(ChunkFileManifest());
        var legacy = Block(Original("legacy"));
        using var cas = new MemoryStream();
        var entries = new List<MutableSuperBundleToc.InlineReadBundleEntry>();
        foreach (var payload in new[] { ebx, collector, registry, res, brt, chunk })
        {
            entries.Add(new() { InstallChunkPersistentIndex = 0, CasFileNumber = 1, Offset = (uint)cas.Position, Size = (uint)payload.Length });
            cas.Write(payload);
        }
        var manifestOffset = (uint)cas.Position;
        cas.Write(new byte[4]);
        var manifestEnd = BundleManifestWriter.Write(cas,
            [new EbxIndexEntry { Name = EbxName, Common = new CommonIndex { Sha1 = Sha1Hash.Create(ebx), OriginalSize = (uint)Original("ebx").Length } },
             new EbxIndexEntry { Name = CollectorName, Common = new CommonIndex { Sha1 = Sha1Hash.Create(collector), OriginalSize = (uint)collectorData.Length } },
             new EbxIndexEntry { Name = OverlayRegistryMerger.RegistryName, Common = new CommonIndex { Sha1 = Sha1Hash.Create(registry), OriginalSize = (uint)registryData.Length } }],
            [new ResIndexEntry { Name = ResName, ResType = 0x1234, ResRid = 42, ResMeta = new byte[16], Common = new CommonIndex { Sha1 = Sha1Hash.Create(res), OriginalSize = (uint)Original("res").Length } },
             new ResIndexEntry { Name = BundleRefTableName, ResType = 0x2345, ResRid = 43, ResMeta = new byte[16], Common = new CommonIndex { Sha1 = Sha1Hash.Create(brt), OriginalSize = (uint)brtData.Length } }],
            [new ChunkIndexEntry { Id = ChunkId, LogicalSize = (uint)Original("chunk").Length, Common = new CommonIndex { Sha1 = Sha1Hash.Create(chunk) } }],
            null);
        var manifestOffset2 = (uint)cas.Position;
        cas.Write(manifest);
        var legacyOffset = (uint)cas.Position;
        cas.Write(legacy);
        File.WriteAllBytes(Path.Combine(gameDir, "Data", "Win32", "basegame", "cas_01.cas"), cas.ToArray());

        var bundle = new MutableSuperBundleToc.Bundle { Name = BundleName, Flags = SuperBundleTocBundleFlags.InlineRead };
        var toc = new MutableSuperBundleToc(new byte[256], new byte[289], 0,
            new() { [BundleName] = bundle },
            new()
            {
                [ManifestChunkId] = new MutableSuperBundleToc.Chunk(ManifestChunkId, false, 0, 1, manifestOffset2, (uint)manifest.Length) { LoadPlanFlags = 0x80 },
                [LegacyChunkId] = new MutableSuperBundleToc.Chunk(LegacyChunkId, false, 0, 1, legacyOffset, (uint)legacy.Length) { LoadPlanFlags = 0x80 },
            },
            [], [],
            new()
            {
                [BundleName] = new MutableSuperBundleToc.InlineReadBundle
                {
                    Bundle = bundle, InstallChunkPersistentIndex = 0, CasFileNumber = 1,
                    ManifestOffset = manifestOffset, ManifestSize = (uint)(manifestEnd - manifestOffset), Entries = entries,
                }
            });
        using (var tocStream = File.Create(Path.Combine(gameDir, "Data", "Win32", SuperBundleName + ".toc")))
            SuperBundleTocWriter.Write(tocStream, toc, Game, false);

        var exe = Path.Combine(gameDir, "FC27.exe");
        File.WriteAllText(exe, "#!/bin/sh\n# FC27.exe stand-in: records that it was started, and with what.\necho \"$@ FET27_OVERLAY_MAXSET=$FET27_OVERLAY_MAXSET\" > \"$(dirname \"$0\")/FC27.started\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// The collector's hashed chunk file manifest, listing the one legacy file. Header: roots, file
    /// records, cache indices and cache records (count and offset each), then the GUID pool offset
    /// and three unused longs; the record at 80, the GUID pool at 112, then a 24-byte tail.
    /// </summary>
    public static byte[] ChunkFileManifest()
    {
        var stream = new MemoryStream();
        var w = new FileWriter(stream, leaveOpen: true);
        if (!Game.UsesHashedChunkFileManifestFormat)
        {
            // The name-string layout of older profiles: the header without the GUID pool fields,
            // the record at 48 (name offset, group, index, offset, size, chunk), its name at 104.
            foreach ((uint count, long offset) in new[] { (0u, 48L), (1u, 48L), (0u, 104L), (0u, 104L) })
            {
                w.WriteUInt32LittleEndian(count); w.WriteInt64LittleEndian(offset);
            }

            foreach (long value in new[] { 104L, 0, 0, 0, Original("legacy").Length })
                w.WriteInt64LittleEndian(value);
            w.WriteGuid(LegacyChunkId);
            w.WriteNullTerminatedString(LegacyName);
            return stream.ToArray();
        }

        w.WriteUInt32LittleEndian(0); w.WriteInt64LittleEndian(80);
        w.WriteUInt32LittleEndian(1); w.WriteInt64LittleEndian(80);
        w.WriteUInt32LittleEndian(0); w.WriteInt64LittleEndian(112);
        w.WriteUInt32LittleEndian(0); w.WriteInt64LittleEndian(112);
        w.WriteInt64LittleEndian(112); w.WriteInt64LittleEndian(0); w.WriteInt64LittleEndian(0); w.WriteInt64LittleEndian(0);
        w.WriteUInt64LittleEndian(FnvHash.HashString64Lower(LegacyName));
        w.WriteUInt32LittleEndian(0); w.WriteUInt32LittleEndian(0);
        w.WriteUInt32LittleEndian(0); w.WriteUInt32LittleEndian((uint)Original("legacy").Length);
        w.WriteInt32LittleEndian(0);
        w.Pad(16);
        w.WriteGuid(LegacyChunkId);
        w.Write(new byte[24]);
        return stream.ToArray();
    }

    private static byte[] CollectorEbx() => Ebx(new EbxPartition(CollectorPartitionGuid, [new ChunkFileCollector
    {
        InstanceId = new EbxInstanceId(new Guid("510e9580-ba1d-03b6-22d9-f7960c7b7002"), 0),
        Manifest = new ChunkFileManifestRef { ChunkId = ManifestChunkId },
        SuperBundle = SuperBundleName,
    }]));

    /// <summary>The scoreboard overlay registry partition, holding the given rows.</summary>
    public static EbxPartition Registry(params AttribsysDataAssetEntry[] rows)
        => new(RegistryPartitionGuid, [new AttribsysDataAssetsCollection { InstanceId = new EbxInstanceId(RegistryInstanceGuid, 0), AttribsysDataAssets = [.. rows] }],
            rows.Select(row => row.DataAsset.External.PartitionGuid).Distinct());

    /// <summary>
    /// A scoreboard overlay claiming the slot, added to the game's bundle, and the registry row that
    /// routes the key to it.
    /// </summary>
    public static ModAsset[] Scoreboard(string key = "tournament_cup", int slot = 31, string overlayName = "cup")
    {
        var overlay = new EbxPartition(Guid.NewGuid(), [new ScoreboardOverlay { InstanceId = new EbxInstanceId(Guid.NewGuid(), 0), overlay_basic_set = slot }]);
        var pointer = new EbxImportReference { PartitionGuid = overlay.PartitionGuid, InstanceGuid = overlay.PrimaryInstanceGuid };
        var registry = Registry(new AttribsysDataAssetEntry { AccessKey = key, DataAsset = new PointerRef(pointer) });
        return [new("ebx", OverlayRegistryMerger.RegistryName, Ebx(registry)), new("ebx", "broadcasting/attribsys/presentation/overlays/" + overlayName, Ebx(overlay), Added: true, Bundle: BundleName)];
    }

    /// <summary>
    /// The sample mod: replaces the legacy file listed by the collector, ships the player script
    /// with one Lua target appended to it, and routes tournament_sample to an overlay in slot 45.
    /// </summary>
    public static FifaModDocument SampleMod()
    {
        var doc = NewMod("Sample",
        [
            new("chunk", "", "settings from the sample mod"u8.ToArray(), new Guid("6a1f0c3e-2b47-4d1e-9c55-0f7e2a9b1d03"), LegacyName, SuperBundleHash: SuperBundleHash),
            new("chunk", "", "Base()\n"u8.ToArray(), new Guid("6a1f0c3e-2b47-4d1e-9c55-0f7e2a9b1d04"), PlayerScriptName, Added: true, SuperBundleHash: SuperBundleHash),
            .. Scoreboard("tournament_sample", 45, "sample"),
        ]);
        doc.Collectors.Add(new DocCollector { Key = CollectorName, ManifestChunkId = ManifestChunkId, SuperBundleHash = SuperBundleHash });
        doc.PlayerLua.Add(new LuaTarget { Key = "Faces", Scripts = { "AssignFace" }, Args = { new() { "1", "2" } } });
        return doc;
    }

    /// <summary>
    /// Writes the example's mods into the folder: a.fifamod and b.fifamod both change the
    /// scoreboard layout Ebx (and its Res, or the chunk), c.fifamod is the sample mod.
    /// </summary>
    public static void WriteSampleMods(string dir)
    {
        Directory.CreateDirectory(dir);
        WriteMod(Path.Combine(dir, "a.fifamod"), "Scoreboard A",
            new("ebx", EbxName, "scoreboard from mod A"u8.ToArray()), new("res", ResName, "scoreboard res from mod A"u8.ToArray()));
        WriteMod(Path.Combine(dir, "b.fifamod"), "Scoreboard B",
            new("ebx", EbxName, "scoreboard from mod B"u8.ToArray()), new("chunk", "", "chunk from mod B"u8.ToArray(), ChunkId));
        WriteMod(Path.Combine(dir, "c.fifamod"), SampleMod());
    }

    public static byte[] Ebx(EbxPartition partition)
    {
        using var stream = new MemoryStream();
        using (var writer = BaseEbxPartitionWriter.CreateWriter(stream, null, Game.FrostbiteVersion))
            writer.WritePartition(partition);
        return stream.ToArray();
    }

    private static void WriteLayout(string path, int head)
    {
        var layout = DbObject.CreateObject();
        layout.AddValue("head", head);
        layout.AddValue("base", Head - 1);
        var superBundle = DbObject.CreateObject();
        superBundle.AddValue("name", SuperBundleName);
        var superBundles = DbObject.CreateArray();
        superBundles.AddItem(superBundle);
        layout.AddValue("superBundles", superBundles);
        var chunkSuperBundles = DbObject.CreateArray();
        chunkSuperBundles.AddItem(SuperBundleName);
        var installChunk = DbObject.CreateObject();
        installChunk.AddValue("persistentIndex", 0);
        installChunk.AddValue("name", "basegame");
        installChunk.AddValue("superBundles", chunkSuperBundles);
        var installChunks = DbObject.CreateArray();
        installChunks.AddItem(installChunk);
        var manifest = DbObject.CreateObject();
        manifest.AddValue("installChunks", installChunks);
        layout.AddValue("installManifest", manifest);
        new DbObjectWriter().Write(path, layout, writeHeader: true);
    }

    /// <summary>
    /// One asset of a mod; an Ebx with a BundleRefPath asks table BundleRefTableId to list it
    /// under that bundle, one with a Bundle is added to that bundle.
    /// </summary>
    public sealed record ModAsset(string Kind, string Name, byte[] Data, Guid Id = default, string? LegacyFileName = null, bool Added = false,
        uint SuperBundleHash = 0, uint BundleRefTableId = 0, string? BundleRefPath = null, string? Bundle = null);

    public static void WriteMod(string path, string title, params ModAsset[] assets) => WriteMod(path, NewMod(title, assets));

    /// <summary>
    /// A version 2 FC27 mod document holding the assets, each payload one CAS block.
    /// </summary>
    public static FifaModDocument NewMod(string title, params ModAsset[] assets)
    {
        var doc = FifaModDocument.NewMod(Game.Name, 0x01, title, "OpenFM");
        doc.ModVersion = 2;
        doc.HeaderExtraV2 = 27001; // the exe changelist
        doc.MainCategory = OpenFM.Core.Format.ModMainCategory.OtherGraphics;
        foreach (var a in assets)
        {
            var block = Block(a.Data);
            var sha1 = System.Security.Cryptography.SHA1.HashData(block);
            if (a.Kind == "ebx")
                doc.Ebx.Add(new DocEbx
                {
                    Name = a.Name, Sha1 = sha1, Payload = block, OriginalSize = (uint)a.Data.Length,
                    Flags = (a.Added ? EbxFlags.IsAdded : EbxFlags.IsDirectlyModified) | (a.BundleRefPath is null ? 0 : EbxFlags.AddToBundleRefTable)
                        | (a.Bundle is null ? 0 : EbxFlags.HasAddedBundles),
                    BrtNameHash = a.BundleRefTableId, BundleRefPath = a.BundleRefPath,
                    AddedBundleHashes = a.Bundle is null ? [] : [OpenFM.Core.Frostbite.Hashing.BundleNameHash(a.Bundle)],
                });
            else if (a.Kind == "res")
                doc.Res.Add(new DocRes { Name = a.Name, Sha1 = sha1, Payload = block, OriginalSize = (uint)a.Data.Length, Flags = ResFlags.IsDirectlyModified });
            else
                doc.Chunks.Add(new DocChunk
                {
                    Id = a.Id, Sha1 = sha1, Payload = block, LogicalSize = (uint)a.Data.Length,
                    Flags = ChunkFlags.HasLogicalSize
                        | (a.LegacyFileName is null ? 0 : ChunkFlags.IsLegacy)
                        | (a.Added && a.LegacyFileName is not null ? ChunkFlags.IsLegacyAdded : 0)
                        | (a.SuperBundleHash != 0 ? ChunkFlags.AddToSuperBundle : 0),
                    LegacyFileName = a.LegacyFileName,
                    LegacyFileNameHash = a.LegacyFileName is null ? 0 : FnvHash.HashString64Lower(a.LegacyFileName),
                    SuperBundleHash = a.SuperBundleHash,
                });
        }
        return doc;
    }

    /// <summary>Writes the document with FifaModWriter.</summary>
    public static void WriteMod(string path, FifaModDocument doc)
    {
        File.WriteAllBytes(path, FifaModWriter.ToBytes(doc));
    }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-0000000000c1")]
public class ChunkFileCollector : IEbxInstance // stands in for the game's type of that name
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0xd7bf898e)] public ChunkFileManifestRef Manifest { get; set; }
    [NameHash(0x98ab681e)] public string SuperBundle { get; set; }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-0000000000c2")]
public class ChunkFileManifestRef // stands in for the game's type of that name
{
    [NameHash(0x955a8093)] public Guid ChunkId { get; set; }
    [NameHash(0xe6fa47aa)] public uint DataSize { get; set; }
    [NameHash(0xbbebba2a)] public uint FixupSize { get; set; }
}

[TypeGuid("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b703")]
public class ScoreboardOverlay : IEbxInstance // stands in for the game's scoreboard overlay type
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x831cd475)] public int overlay_basic_set { get; set; }
}
