/*
 * Rewrites a whole superbundle TOC for the installer, in the layout SuperBundleToc.Parse reads:
 * the original 556-byte header (its XOR key region zeroed on request), then a body laid out anew
 * with offsets counted from its start: the 12-word header, bundle slots and records, chunk slots,
 * chunk GUID records and the 16-byte detail records they index, the bundle names (always written
 * uncompressed, so added bundles need no name encoding), and one entry table per bundle that has
 * one (CasBundleWriter.WriteSubHeader), each at a 4-byte boundary. Bundles without a table keep
 * their offset and length; mod-added bundles are appended after the TOC's own, as inline-read.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Frostbite;

public static class FullTocWriter
{
    /// <summary>A mod-added bundle: its TOC name ("win32/...") and its assembled CAS bundle.</summary>
    public sealed record NewBundle(string Name, CasBundleInfo Bundle);

    private const int FieldsSize = 48;

    public static byte[] Rewrite(byte[] original, SuperBundleToc toc, bool zeroXorKey, IReadOnlyList<NewBundle>? added)
    {
        // Every bundle record: name, flag bits, and either its entry table or its kept place.
        var tables = new Dictionary<ulong, CasBundleInfo>();
        foreach (CasBundleInfo cb in toc.CasBundles) tables.TryAdd(cb.TocOffset, cb);
        var rows = new List<(string Name, uint Flags, uint Length, ulong Offset, byte[]? Table)>();
        (uint[] Words, int[] Symbols)? nameTable = null;
        for (int i = 0; i < toc.Bundles.Count; i++)
        {
            TocBundle b = toc.Bundles[i];
            // Compressed names are decoded once the names words and decode table are read.
            nameTable ??= b.Name is null ? ReadNameTable(original, toc) : null;
            string name = b.Name ?? HuffmanNames.Decode(nameTable!.Value.Words, nameTable.Value.Symbols, (int)b.NameOffset);
            rows.Add(tables.TryGetValue(b.Offset, out CasBundleInfo? cb)
                ? (name, b.Flags, 0, 0, CasBundleWriter.WriteSubHeader(cb))
                : (name, b.Flags, b.Length, b.Offset, null));
        }
        foreach (NewBundle nb in added ?? [])
            rows.Add((nb.Name, TocBundle.InlineRead, 0, 0, CasBundleWriter.WriteSubHeader(nb.Bundle)));

        // Detail records stand at each chunk's DetailIndex, as read or as ApplyChunkEdits assigned it.
        int n = rows.Count, m = toc.Chunks.Count, detailCount = m == 0 ? 0 : toc.Chunks.Max(c => c.DetailIndex) + 1;
        int bundleRecords = FieldsSize + 4 * n, guidSlots = bundleRecords + 16 * n;
        int guidRecords = guidSlots + 4 * m, details = guidRecords + 20 * m, names = details + 16 * detailCount;
        var nameBytes = new MemoryStream();
        var nameOffsets = new uint[n];
        for (int i = 0; i < n; i++)
        {
            nameOffsets[i] = (uint)nameBytes.Length;
            nameBytes.Write(Encoding.UTF8.GetBytes(rows[i].Name + "\0"));
        }
        int tablesAt = (names + (int)nameBytes.Length + 3) & ~3;
        int end = tablesAt + rows.Sum(r => r.Table is null ? 0 : (r.Table.Length + 3) & ~3);

        var body = new byte[end];
        void W(int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(at), v);
        W(0, FieldsSize); W(4, (uint)bundleRecords); W(8, (uint)n);
        W(12, (uint)guidSlots); W(16, (uint)guidRecords); W(20, (uint)m);
        W(32, (uint)names); W(36, (uint)details); W(40, (uint)(4 * detailCount));
        W(44, (uint)(toc.Flags & ~TocFlags.CompressedStrings));

        int at = tablesAt;
        for (int i = 0; i < n; i++)
        {
            var r = rows[i];
            W(FieldsSize + 4 * i, (uint)i);
            int rec = bundleRecords + 16 * i;
            if (r.Table is not null)
            {
                r.Table.CopyTo(body, at);
                (r.Length, r.Offset) = ((uint)r.Table.Length, (ulong)at);
                at += (r.Table.Length + 3) & ~3;
            }
            W(rec, nameOffsets[i]);
            W(rec + 4, (r.Length & 0x3FFF_FFFFu) | r.Flags);
            BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(rec + 8), r.Offset);
        }
        for (int i = 0; i < m; i++)
        {
            TocChunk c = toc.Chunks[i];
            W(guidSlots + 4 * i, (uint)i);
            byte[] g = c.Id.ToByteArray();
            Array.Reverse(g);
            g.CopyTo(body, guidRecords + 20 * i);
            W(guidRecords + 20 * i + 16, ((uint)c.Decode << 24) | (uint)(4 * c.DetailIndex));
            int d = details + 16 * c.DetailIndex;
            body[d + 1] = (byte)(c.Patch ? 1 : 0);
            W(d + 2, c.CatalogId);
            body[d + 7] = c.CasIndex;
            W(d + 8, c.DataOffset);
            W(d + 12, c.Size);
        }
        nameBytes.ToArray().CopyTo(body, names);

        var file = new byte[TocHeader.Size + body.Length];
        original.AsSpan(0, TocHeader.Size).CopyTo(file);
        // Zeroes the XOR key region of the header (0x108 up to 0x229).
        if (zeroXorKey) file.AsSpan(0x108, 0x229 - 0x108).Clear();
        body.CopyTo(file, TocHeader.Size);
        return file;
    }

    /// <summary>The names words and decode table of a TOC with compressed strings, read big-endian.</summary>
    private static (uint[] Words, int[] Symbols) ReadNameTable(byte[] original, SuperBundleToc toc)
    {
        var words = new uint[toc.NamesLength];
        for (int i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt32BigEndian(original.AsSpan(TocHeader.Size + toc.NamesOffset + 4 * i));
        var symbols = new int[toc.DecodeTableLength];
        for (int i = 0; i < symbols.Length; i++)
            symbols[i] = BinaryPrimitives.ReadInt32BigEndian(original.AsSpan(TocHeader.Size + toc.DecodeTableOffset + 4 * i));
        return (words, symbols);
    }
}
