using System.Buffers.Binary;
using System.Text;
using Sdk;
using Sdk.Compression;
using Sdk.DbObject;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Hash;
using Sdk.IO;
using SdkDbObject = Sdk.DbObject.DbObject;

namespace OpenFM.Tests.Sdk;

/// <summary>
/// Builds a small game folder for the FC 27 profile: a layout with the "game" and "globals" super
/// bundles, a game TOC with one inline-read bundle (an EBX chunk-file collector, a RES and a bundle
/// chunk) and two TOC chunks (the collector's manifest and the loose file data), all in one CAS file.
/// </summary>
internal sealed class TestGameFolder : IDisposable
{
    public static readonly GameInfo Game = new FC27GameInfo();
    public const string CollectorName = "CORE/ChunkFiles/launch/CFC_GM_Launch";
    public const string ResName = "ui/menus/logo";
    public const string LegacyName = "data/ui/settings.ini";
    public static readonly byte[] ResData = Encoding.ASCII.GetBytes(new string('r', 3000));
    public static readonly byte[] BundleChunkData = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
    public static readonly byte[] LegacyData = Encoding.ASCII.GetBytes("[ui]\nscale=2\n");
    public readonly Guid BundleChunkId = Guid.NewGuid();
    public readonly Guid ManifestChunkId = Guid.NewGuid();
    public readonly Guid LegacyChunkId = Guid.NewGuid();
    public readonly Guid CollectorPartition = Guid.NewGuid();

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "openfm-sdk-" + Guid.NewGuid().ToString("N"));

    public TestGameFolder()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Data", "Win32", "ic0"));
        WriteLayout();

        var cas = new MemoryStream();
        // Bundle entries first: EBX, RES, chunk; the manifest follows them.
        var collector = new ChunkFileCollector
        {
            InstanceId = new EbxInstanceId(Guid.NewGuid(), 0),
            Name = CollectorName,
            Manifest = new ChunkFileManifestRef { ChunkId = ManifestChunkId },
            SuperBundle = "Game",
        };
        using var ebx = new MemoryStream();
        using (var writer = BaseEbxPartitionWriter.CreateWriter(ebx, null, Game.FrostbiteVersion))
            writer.WritePartition(new EbxPartition(CollectorPartition, [collector]));

        var entries = new List<(uint Offset, uint Size)>
        {
            Store(cas, ebx.ToArray()),
            Store(cas, ResData),
            Store(cas, BundleChunkData),
        };
        byte[] manifest = BuildManifest(
            [(CollectorName, (uint)ebx.Length, Sha1Hash.Create(ebx.ToArray()))],
            [(ResName, (uint)ResData.Length, Sha1Hash.Create(ResData))],
            [(BundleChunkId, (uint)BundleChunkData.Length)]);
        uint manifestOffset = (uint)cas.Length;
        cas.Write(BitConverter.GetBytes(manifest.Length));
        cas.Write(manifest);

        (uint, uint) manifestChunk = Store(cas, BuildChunkFileManifest());
        (uint, uint) legacyChunk = Store(cas, LegacyData);
        File.WriteAllBytes(Path.Combine(Root, "Data", "Win32", "ic0", "cas_01.cas"), cas.ToArray());

        File.WriteAllBytes(Path.Combine(Root, "Data", "Win32", "game.toc"), BuildToc(
            "Win32/ui/menus", (manifestOffset, (uint)manifest.Length + 4), entries,
            [(ManifestChunkId, manifestChunk), (LegacyChunkId, legacyChunk)]));
    }

    private static (uint, uint) Store(MemoryStream cas, byte[] data)
    {
        byte[] compressed = Compression.Compress(data, Game, CodecMethod.ZSTD, CompressionLevel.Fast);
        uint offset = (uint)cas.Length;
        cas.Write(compressed);
        return (offset, (uint)compressed.Length);
    }

    private void WriteLayout()
    {
        var layout = SdkDbObject.CreateObject();
        layout.AddValue("head", 7);
        var superBundles = SdkDbObject.CreateArray();
        foreach (string name in new[] { "game", "globals" })
        {
            var sb = SdkDbObject.CreateObject();
            sb.AddValue("name", name);
            superBundles.AddItem(sb);
        }

        layout.AddValue("superBundles", superBundles);
        var chunk = SdkDbObject.CreateObject();
        chunk.AddValue("name", "ic0");
        chunk.AddValue("persistentIndex", 0);
        var chunkSuperBundles = SdkDbObject.CreateArray();
        chunkSuperBundles.AddItem("game");
        chunk.AddValue("superBundles", chunkSuperBundles);
        var chunks = SdkDbObject.CreateArray();
        chunks.AddItem(chunk);
        var manifest = SdkDbObject.CreateObject();
        manifest.AddValue("installChunks", chunks);
        layout.AddValue("installManifest", manifest);
        using var file = File.Create(Path.Combine(Root, "Data", "layout.toc"));
        new DbObjectWriter().Write(file, layout, writeHeader: true);
    }

    /// <summary>The bundle manifest layout BundleManifestReader reads.</summary>
    public static byte[] BuildManifest((string Name, uint Size, Sha1Hash Sha1)[] ebx, (string Name, uint Size, Sha1Hash Sha1)[] res, (Guid Id, uint Size)[] chunks)
    {
        var names = new MemoryStream();
        uint Name(string n) { uint o = (uint)names.Length; names.Write(Encoding.UTF8.GetBytes(n + "\0")); return o; }
        var body = new MemoryStream();
        var w = new FileWriter(body, leaveOpen: true);
        foreach (var e in ebx) w.WriteSha1Hash(e.Sha1);
        foreach (var r in res) w.WriteSha1Hash(r.Sha1);
        foreach (var c in chunks) w.WriteSha1Hash(default);
        foreach (var e in ebx) { w.WriteUInt32LittleEndian(Name(e.Name)); w.WriteUInt32LittleEndian(e.Size); }
        foreach (var r in res) { w.WriteUInt32LittleEndian(Name(r.Name)); w.WriteUInt32LittleEndian(r.Size); }
        foreach (var r in res) w.WriteUInt32LittleEndian(0x1234);
        foreach (var r in res) w.Write(new byte[16]);
        foreach (var r in res) w.WriteUInt64LittleEndian(0xABCD);
        foreach (var c in chunks) { w.WriteGuid(c.Id); w.WriteUInt32LittleEndian(0); w.WriteUInt32LittleEndian(c.Size); }
        var meta = SdkDbObject.CreateArray();
        foreach (var c in chunks)
        {
            var item = SdkDbObject.CreateObject();
            item.AddValue("h32", 99L);
            item.AddValue("meta", SdkDbObject.CreateObject());
            meta.AddItem(item);
        }

        uint metaOffset = (uint)(32 + body.Length);
        new DbObjectWriter().Write(body, meta);
        uint metaSize = (uint)(32 + body.Length) - metaOffset;
        uint stringsOffset = (uint)(32 + body.Length);

        var result = new MemoryStream();
        var h = new FileWriter(result, leaveOpen: true);
        foreach (uint v in new uint[] { 0x9D798ED5, (uint)(ebx.Length + res.Length + chunks.Length), (uint)ebx.Length, (uint)res.Length, (uint)chunks.Length, stringsOffset, metaOffset, metaSize })
            h.WriteUInt32BigEndian(v);
        result.Write(body.ToArray());
        result.Write(names.ToArray());
        return result.ToArray();
    }

    /// <summary>A hashed (2023.1.2 and later) chunk-file manifest listing the loose file.</summary>
    public byte[] BuildChunkFileManifest()
    {
        // Header: roots, file records, cache indices and cache records (count, offset each), then
        // the GUID pool offset and three unused longs; records at 80, GUID pool at 112, 24-byte tail.
        var stream = new MemoryStream();
        var w = new FileWriter(stream, leaveOpen: true);
        w.WriteUInt32LittleEndian(0); w.WriteInt64LittleEndian(80);
        w.WriteUInt32LittleEndian(1); w.WriteInt64LittleEndian(80);
        w.WriteUInt32LittleEndian(0); w.WriteInt64LittleEndian(112);
        w.WriteUInt32LittleEndian(0); w.WriteInt64LittleEndian(112);
        w.WriteInt64LittleEndian(112); w.WriteInt64LittleEndian(0); w.WriteInt64LittleEndian(0); w.WriteInt64LittleEndian(0);
        w.WriteUInt64LittleEndian(FnvHash.HashString64Lower(LegacyName));
        w.WriteUInt32LittleEndian(0); w.WriteUInt32LittleEndian(0);
        w.WriteUInt32LittleEndian(0); w.WriteUInt32LittleEndian((uint)LegacyData.Length);
        w.WriteInt32LittleEndian(0);
        w.Pad(16);
        w.WriteGuid(LegacyChunkId);
        w.Write(new byte[24]);
        return stream.ToArray();
    }

    /// <summary>A super bundle TOC (uncompressed names) with one inline-read bundle and TOC chunks, all in catalog 0, cas_01.</summary>
    public static byte[] BuildToc(string bundleName, (uint Offset, uint Size) manifest, List<(uint Offset, uint Size)> entries, (Guid Id, (uint Offset, uint Size) Location)[] chunks, bool huffmanNames = false)
    {
        var body = new MemoryStream();
        var w = new FileWriter(body, leaveOpen: true);
        w.Write(new byte[huffmanNames ? 60 : 48]);
        uint namesOffset = (uint)body.Length, nameOffset = 0, namesSize = 0, tableOffset = 0, tableSize = 0;
        if (huffmanNames)
        {
            // Names as a Huffman bit stream with its decode table, both big-endian words.
            var tree = new global::Sdk.Compression.Huffman.HuffmanTree();
            tree.CountSymbols(bundleName);
            tree.BuildTree();
            var encoder = new global::Sdk.Compression.Huffman.HuffmanEncoder(tree);
            nameOffset = encoder.EncodeData(bundleName).BitIndex;
            foreach (uint word in encoder.Data)
                w.WriteUInt32BigEndian(word);
            namesSize = (uint)encoder.Data.Length;
            var table = new List<int>();
            tree.BuildDecodingTable(table);
            tableOffset = (uint)body.Length;
            foreach (int entry in table)
                w.WriteInt32BigEndian(entry);
            tableSize = (uint)table.Count;
        }
        else
        {
            w.WriteNullTerminatedString(bundleName);
        }

        w.Pad(4);
        uint bundleValueOffset = (uint)body.Length;
        long bundleRecord = body.Length;
        w.Write(new byte[16]);
        uint chunkValueOffset = (uint)body.Length;
        for (int i = 0; i < chunks.Length; i++)
        {
            w.WriteReversedGuidLittleEndian(chunks[i].Id);
            w.WriteUInt32BigEndian(0x80000000u | (uint)(i * 4));
        }

        uint dataOffset = (uint)body.Length;
        foreach (var (_, (offset, size)) in chunks)
        {
            CasFile.WriteCasFileId(w, Game.FrostbiteVersion, false, 0, 1);
            w.WriteUInt32BigEndian(offset);
            w.WriteUInt32BigEndian(size);
        }

        // The bundle's load plan: header, an extra int, records, then one flag byte per record.
        w.Pad(4);
        uint planOffset = (uint)body.Length;
        var records = new MemoryStream();
        var rw = new FileWriter(records, leaveOpen: true);
        CasFile.WriteCasFileId(rw, Game.FrostbiteVersion, false, 0, 1);
        rw.WriteUInt32BigEndian(manifest.Offset);
        rw.WriteUInt32BigEndian(manifest.Size);
        foreach (var (offset, size) in entries)
        {
            rw.WriteUInt32BigEndian(offset);
            rw.WriteUInt32BigEndian(size);
        }

        uint count = (uint)entries.Count + 1;
        uint recordsStart = 36;
        uint flagsStart = recordsStart + (uint)records.Length;
        new global::Sdk.SuperBundles.LoadPlanHeader(32, 0, flagsStart, count, recordsStart, 0, 0, 0).Write(w);
        w.WriteInt32BigEndian(0);
        w.Write(records.ToArray());
        w.WriteByte(0x80);
        for (int i = 1; i < count; i++)
            w.WriteByte(0);
        uint planSize = (uint)body.Length - planOffset;

        body.Position = bundleRecord;
        w.WriteUInt32BigEndian(nameOffset);
        w.WriteUInt32BigEndian(planSize | (1u << 30));
        w.WriteUInt64BigEndian(planOffset);
        body.Position = 0;
        foreach (uint v in new uint[] { 0, bundleValueOffset, 1, 0, chunkValueOffset, (uint)chunks.Length, 0, 0, namesOffset, dataOffset, (uint)chunks.Length, huffmanNames ? 4u : 0u })
            w.WriteUInt32BigEndian(v);
        if (huffmanNames)
        {
            w.WriteUInt32BigEndian(namesSize);
            w.WriteUInt32BigEndian(tableSize);
            w.WriteUInt32BigEndian(tableOffset);
        }

        var file = new MemoryStream();
        file.Write(new byte[0x22C]);
        file.Write(body.ToArray());
        return file.ToArray();
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
