using OpenFM.Stubs.ModdingGame;
using Sdk;
using Sdk.Games;
using Sdk.IO;

namespace OpenFM.Tests.Sdk;

/// <summary>
/// A temporary folder holding the made-up FC 27 game of stubs/ModdingGame, and the hand-built
/// super bundle TOC bytes the TOC reader tests read.
/// </summary>
internal sealed class TestGameFolder : IDisposable
{
    public static readonly GameInfo Game = ModdingGameBuilder.Game;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "openfm-sdk-" + Guid.NewGuid().ToString("N"));

    public TestGameFolder(string? oodleLibrary = null) => ModdingGameBuilder.Build(Root, oodleLibrary);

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
