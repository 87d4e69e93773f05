/*
 * Stand-in for the game that 004_Modding and the 005 plug-in work on: a made-up FC27 folder
 * written with the project's own writers. Data/layout.toc and Patch/layout.toc name one
 * superbundle ("globals") in one install chunk ("basegame"); Data/Win32/globals.toc holds one
 * inline-read bundle whose manifest and payloads (three Ebx: the scoreboard layout, the chunk
 * file collector and the empty scoreboard overlay registry; two Res: one plain, one the bundle
 * reference table; one chunk; stored
 * uncompressed in CAS blocks) are in
 * Data/Win32/basegame/cas_01.cas, and one chunk of its own: the empty chunk file manifest the
 * collector points at. With the compression library stand-in given, it is copied into the folder.
 * FC27.exe is a script that only records its arguments in FC27.started. WriteMod writes a mod
 * file in the layout ModReader reads. CollectorStandIn and ManifestRefStandIn stand in for
 * the game's generated types; a host registers them with TypeRegistry.
 */
using System.Text;
using Modding;
using Modding.Bundles;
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
    public static uint SuperBundleHash => FnvHash.HashString32Lower(SuperBundleName);
    public const string BundleRefTableName = "ui/scoreboard_brt";
    public static readonly Guid RegistryPartitionGuid = new("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b7a0");
    public static readonly Guid RegistryInstanceGuid = new("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b7a1");
    public const int Head = 1001;

    public static readonly GameInfo Game = new FC27GameInfo();

    /// <summary>The bytes each stored asset holds before any mod changes it.</summary>
    public static byte[] Original(string what) => Encoding.UTF8.GetBytes("original " + what);

    public static byte[] Block(byte[] data) => Compression.Compress(data, Game, CodecMethod.None, CompressionLevel.Level1);

    public static void Build(string gameDir, string? oodleLibrary = null)
    {

        TypeRegistry.Register(typeof(CollectorStandIn));
        TypeRegistry.Register(typeof(ManifestRefStandIn));
        TypeRegistry.Register(typeof(AttribsysDataAssetsCollection));
        TypeRegistry.Register(typeof(AttribsysDataAssetEntry));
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
        // An empty chunk file manifest: its header with no records; the hashed layout adds a
        // footer offset and 24 bytes after its (empty) GUID footer.
        var hashed = Game.UsesHashedChunkFileManifestFormat;
        var headerSize = (byte)(hashed ? 80 : 48);
        var manifestHeader = new byte[hashed ? 104 : 48];
        foreach (var at in hashed ? new[] { 4, 16, 28, 40, 48 } : [4, 16, 28, 40])
            manifestHeader[at] = headerSize;
        var manifest = Block(manifestHeader);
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
        File.WriteAllBytes(Path.Combine(gameDir, "Data", "Win32", "basegame", "cas_01.cas"), cas.ToArray());

        var bundle = new MutableSuperBundleToc.Bundle { Name = BundleName, Flags = SuperBundleTocBundleFlags.InlineRead };
        var toc = new MutableSuperBundleToc(new byte[256], new byte[289], 0,
            new() { [BundleName] = bundle },
            new() { [ManifestChunkId] = new MutableSuperBundleToc.Chunk(ManifestChunkId, false, 0, 1, manifestOffset2, (uint)manifest.Length) { LoadPlanFlags = 0x80 } },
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

    private static byte[] CollectorEbx() => Ebx(new EbxPartition(new Guid("510e9580-ba1d-03b6-22d9-f7960c7b7001"), [new CollectorStandIn
    {
        InstanceId = new EbxInstanceId(new Guid("510e9580-ba1d-03b6-22d9-f7960c7b7002"), 0),
        Manifest = new ManifestRefStandIn { ChunkId = ManifestChunkId },
    }]));

    /// <summary>The scoreboard overlay registry partition, holding the given rows.</summary>
    public static EbxPartition Registry(params AttribsysDataAssetEntry[] rows)
        => new(RegistryPartitionGuid, [new AttribsysDataAssetsCollection { InstanceId = new EbxInstanceId(RegistryInstanceGuid, 0), AttribsysDataAssets = [.. rows] }],
            rows.Select(row => row.DataAsset.External.PartitionGuid).Distinct());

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
    /// under that bundle.
    /// </summary>
    public sealed record ModAsset(string Kind, string Name, byte[] Data, Guid Id = default, string? LegacyFileName = null, bool Added = false,
        uint SuperBundleHash = 0, uint BundleRefTableId = 0, string? BundleRefPath = null);

    public static void WriteMod(string path, string title, params ModAsset[] assets) => WriteModWithManifests(path, title, [], new Dictionary<uint, string>(), assets);

    /// <summary>
    /// Writes a version 2 mod: header, no icon, screenshots or scripts, then the Ebx, Res and chunk
    /// tables and the payloads (CAS blocks) they point at.
    /// </summary>
    public static void WriteModWithManifests(string path, string title, IReadOnlyList<(string Collector, Guid ManifestChunkId, uint SuperBundleHash)> manifests,
        IReadOnlyDictionary<uint, string> bundleRefTables, params ModAsset[] assets)
    {
        using var tables = new MemoryStream();
        using var payloads = new MemoryStream();
        var w = new FileWriter(tables, false, true);
        (Sha1Hash, long, int, uint) Store(byte[] data)
        {
            var block = Block(data);
            var offset = payloads.Position;
            payloads.Write(block);
            return (Sha1Hash.Create(block), offset, block.Length, (uint)data.Length);
        }
        void U24(int value) { w.WriteByte((byte)value); w.WriteByte((byte)(value >> 8)); w.WriteByte((byte)(value >> 16)); }

        U24(0); // added bundles
        var ebx = assets.Where(a => a.Kind == "ebx").ToArray();
        U24(ebx.Length);
        foreach (var a in ebx)
        {
            var (sha1, offset, size, original) = Store(a.Data);
            w.WriteLengthPrefixedString(a.Name);
            w.WriteByte((byte)((a.Added ? ModReader.EbxFlags.IsAdded : ModReader.EbxFlags.IsDirectlyModified)
                | (a.BundleRefPath is null ? 0 : ModReader.EbxFlags.AddToBundleRefTable)));
            w.WriteSha1Hash(sha1); w.Write7BitEncodedLong(offset); w.Write7BitEncodedInt(size); w.Write7BitEncodedInt((int)original);
            if (a.BundleRefPath is not null)
            {
                w.WriteUInt32LittleEndian(a.BundleRefTableId);
                w.WriteLengthPrefixedString(a.BundleRefPath);
            }
        }
        var res = assets.Where(a => a.Kind == "res").ToArray();
        U24(res.Length);
        foreach (var a in res)
        {
            var (sha1, offset, size, original) = Store(a.Data);
            w.WriteLengthPrefixedString(a.Name);
            w.WriteByte((byte)ModReader.ResFlags.IsDirectlyModified);
            w.WriteSha1Hash(sha1); w.Write7BitEncodedLong(offset); w.Write7BitEncodedInt(size); w.Write7BitEncodedInt((int)original);
            w.Write7BitEncodedInt(0);
            w.WriteUInt32LittleEndian(0x1234); w.WriteUInt64LittleEndian(42); w.WriteBytes(new byte[16]);
        }
        var chunks = assets.Where(a => a.Kind == "chunk").ToArray();
        U24(chunks.Length);
        foreach (var a in chunks)
        {
            var (sha1, offset, size, original) = Store(a.Data);
            w.WriteGuid(a.Id, Endian.Little); w.WriteSha1Hash(sha1);
            var flags = ModReader.ChunkFlags.HasLogicalSize
                | (a.LegacyFileName is null ? 0 : ModReader.ChunkFlags.IsLegacy)
                | (a.Added && a.LegacyFileName is not null ? ModReader.ChunkFlags.IsLegacyAdded : 0)
                | (a.SuperBundleHash != 0 ? ModReader.ChunkFlags.AddToSupeBundle : 0);
            w.WriteUInt16LittleEndian((ushort)flags);
            w.Write7BitEncodedLong(offset); w.Write7BitEncodedInt(size); w.Write7BitEncodedInt((int)original);
            if (a.LegacyFileName is not null)
            {
                w.WriteUInt64LittleEndian(Sdk.Hash.FnvHash.HashString64Lower(a.LegacyFileName));
                w.WriteLengthPrefixedString(a.LegacyFileName);
            }
            if (a.SuperBundleHash != 0)
                w.WriteUInt32LittleEndian(a.SuperBundleHash);
        }
        w.Write7BitEncodedInt(manifests.Count);
        foreach (var (collector, manifestChunkId, superBundleHash) in manifests)
        {
            w.WriteLengthPrefixedString(collector);
            w.WriteGuid(manifestChunkId, Endian.Little);
            w.WriteBoolean(false);
            w.WriteUInt32LittleEndian(superBundleHash);
        }
        w.Write7BitEncodedInt(bundleRefTables.Count);
        foreach (var (id, name) in bundleRefTables)
        {
            w.WriteUInt32LittleEndian(id);
            w.WriteLengthPrefixedString(name);
        }

        using var header = new MemoryStream();
        var h = new FileWriter(header, false, true);
        h.WriteUInt32LittleEndian(0x4E414D46); // "FMAN"
        h.WriteByte(2);
        h.WriteLengthPrefixedString(Game.Name);
        h.WriteByte(0x01); h.WriteByte(0); h.WriteByte(0); // game version
        h.WriteUInt32LittleEndian(27001);
        foreach (var text in new[] { "1", title })
            h.WriteLengthPrefixedString(text);
        h.WriteByte((byte)Modding.Categories.ModMainCategory.OtherGraphics);
        h.WriteByte(0);
        foreach (var text in new[] { "", "", "1.0", "OpenFM", "", "", "", "", "", "", "", "" })
            h.WriteLengthPrefixedString(text);
        for (var i = 0; i < 6; i++)
            h.Write7BitEncodedInt(0); // icon, screenshots, locale, initfs, autorun, lua files
        var contentsStart = header.Length + 4 + 8 + tables.Length;
        h.WriteUInt32LittleEndian((uint)contentsStart);
        h.WriteInt64LittleEndian(contentsStart + payloads.Length);

        using var file = File.Create(path);
        header.WriteTo(file);
        tables.WriteTo(file);
        payloads.WriteTo(file);
    }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-0000000000c1")]
public class CollectorStandIn : IEbxInstance // the game's ChunkFileCollector
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0xd7bf898e)] public ManifestRefStandIn Manifest { get; set; }
}

[TypeGuid("5b1a2c3d-0000-4000-8000-0000000000c2")]
public class ManifestRefStandIn // the game's ChunkFileManifestRef
{
    [NameHash(0x955a8093)] public Guid ChunkId { get; set; }
    [NameHash(0xe6fa47aa)] public uint DataSize { get; set; }
    [NameHash(0xbbebba2a)] public uint FixupSize { get; set; }
}
