/*
 * The meta block of a CAS bundle: the members' SHA-1s, the EBX and RES rows (name, original size,
 * RES type, 16-byte meta and rid), the chunk rows (id, logical range) and the chunk-meta DbObject
 * with each chunk's H32, then the name strings. All integers are big-endian; offsets count from
 * the start of the block. Members are listed EBX, then RES, then chunks, the order of the
 * bundle's CAS entries. BundleMetaWriter writes the same layout.
 */
using System.Text;

namespace OpenFM.Core.Frostbite;

public sealed class BundleEbxEntry
{
    public required string Name { get; init; }
    public byte[] Sha1 { get; init; } = new byte[20];
    public uint OriginalSize { get; init; }
}

public sealed class BundleResEntry
{
    public required string Name { get; init; }
    public byte[] Sha1 { get; init; } = new byte[20];
    public uint OriginalSize { get; init; }
    public uint ResType { get; init; }
    public byte[] ResMeta { get; init; } = new byte[16];
    public ulong ResRid { get; init; }
}

public sealed class BundleChunkEntry
{
    public Guid Id { get; init; }
    public byte[] Sha1 { get; init; } = new byte[20];
    public uint LogicalOffset { get; init; }
    public uint LogicalSize { get; init; }
    public ulong H32 { get; init; }
}

public sealed class BundleMeta
{
    public const uint Magic = 0x9D798ED5;
    private const int HeaderSize = 32;

    public List<BundleEbxEntry> Ebx { get; } = [];
    public List<BundleResEntry> Res { get; } = [];
    public List<BundleChunkEntry> Chunks { get; } = [];
    /// <summary>The chunk-meta DbObject as stored (a named "chunkMeta" array); null when the bundle has none.</summary>
    public byte[]? ChunkMetaRaw { get; set; }
    public int TotalCount => Ebx.Count + Res.Count + Chunks.Count;

    public static BundleMeta Parse(byte[] data)
    {
        var r = new FrostbiteBinaryReader(data);
        uint magic = r.ReadUInt32BE();
        if (magic != Magic) throw new InvalidDataException($"Bad bundle meta magic 0x{magic:X8}.");
        int total = r.ReadInt32BE(), ebxCount = r.ReadInt32BE(), resCount = r.ReadInt32BE(), chunkCount = r.ReadInt32BE();
        int stringsOffset = r.ReadInt32BE(), chunkMetaOffset = r.ReadInt32BE(), chunkMetaSize = r.ReadInt32BE();
        if (total != ebxCount + resCount + chunkCount || total < 0)
            throw new InvalidDataException("Bundle meta counts do not add up.");
        var sha = new byte[total][];
        for (int i = 0; i < total; i++) sha[i] = r.ReadBytes(20);
        string Str(uint off)
        {
            int save = r.Position;
            r.Position = stringsOffset + (int)off;
            string s = r.ReadNullTerminatedString();
            r.Position = save;
            return s;
        }
        var meta = new BundleMeta();
        for (int i = 0; i < ebxCount; i++)
            meta.Ebx.Add(new BundleEbxEntry { Name = Str(r.ReadUInt32BE()), OriginalSize = r.ReadUInt32BE(), Sha1 = sha[i] });
        var resRows = new (string Name, uint Size)[resCount];
        for (int i = 0; i < resCount; i++) resRows[i] = (Str(r.ReadUInt32BE()), r.ReadUInt32BE());
        var types = new uint[resCount];
        for (int i = 0; i < resCount; i++) types[i] = r.ReadUInt32BE();
        var metas = new byte[resCount][];
        for (int i = 0; i < resCount; i++) metas[i] = r.ReadBytes(16);
        for (int i = 0; i < resCount; i++)
            meta.Res.Add(new BundleResEntry { Name = resRows[i].Name, OriginalSize = resRows[i].Size, ResType = types[i],
                ResMeta = metas[i], ResRid = r.ReadUInt64BE(), Sha1 = sha[ebxCount + i] });
        IReadOnlyList<DbObject> h32 = [];
        if (chunkMetaSize > 0)
        {
            meta.ChunkMetaRaw = data.AsSpan(chunkMetaOffset, chunkMetaSize).ToArray();
            h32 = DbObjectReader.ReadHeaderless(meta.ChunkMetaRaw).Items;
        }
        for (int i = 0; i < chunkCount; i++)
            meta.Chunks.Add(new BundleChunkEntry { Id = r.ReadGuid(), LogicalOffset = r.ReadUInt32BE(), LogicalSize = r.ReadUInt32BE(),
                Sha1 = sha[ebxCount + resCount + i], H32 = i < h32.Count ? (ulong)h32[i].GetLong("h32") : 0 });
        return meta;
    }
}

public static class BundleMetaWriter
{
    public static byte[] Write(BundleMeta meta)
    {
        var strings = new FrostbiteBinaryWriter();
        var offsets = new Dictionary<string, uint>(StringComparer.Ordinal);
        uint Name(string s)
        {
            if (offsets.TryGetValue(s, out uint o)) return o;
            o = (uint)strings.Length;
            strings.WriteNullTerminatedString(s);
            return offsets[s] = o;
        }
        byte[] chunkMeta = meta.ChunkMetaRaw
            ?? (meta.Chunks.Count > 0 ? BuildChunkMeta(meta.Chunks.Select(c => (c.Id, c.H32)).ToList(), true) : []);

        var body = new FrostbiteBinaryWriter();
        foreach (var e in meta.Ebx) body.WriteBytes(e.Sha1);
        foreach (var e in meta.Res) body.WriteBytes(e.Sha1);
        foreach (var e in meta.Chunks) body.WriteBytes(e.Sha1);
        foreach (var e in meta.Ebx) { body.WriteUInt32BE(Name(e.Name)); body.WriteUInt32BE(e.OriginalSize); }
        foreach (var e in meta.Res) { body.WriteUInt32BE(Name(e.Name)); body.WriteUInt32BE(e.OriginalSize); }
        foreach (var e in meta.Res) body.WriteUInt32BE(e.ResType);
        foreach (var e in meta.Res) body.WriteBytes(e.ResMeta);
        foreach (var e in meta.Res) body.WriteUInt64BE(e.ResRid);
        foreach (var c in meta.Chunks) { body.WriteGuid(c.Id); body.WriteUInt32BE(c.LogicalOffset); body.WriteUInt32BE(c.LogicalSize); }

        int chunkMetaOffset = 32 + body.Length;
        var w = new FrostbiteBinaryWriter();
        w.WriteUInt32BE(BundleMeta.Magic);
        w.WriteInt32BE(meta.TotalCount);
        w.WriteInt32BE(meta.Ebx.Count);
        w.WriteInt32BE(meta.Res.Count);
        w.WriteInt32BE(meta.Chunks.Count);
        w.WriteInt32BE(chunkMetaOffset + chunkMeta.Length);
        w.WriteInt32BE(chunkMeta.Length == 0 ? 0 : chunkMetaOffset);
        w.WriteInt32BE(chunkMeta.Length);
        w.WriteBytes(body.ToArray());
        w.WriteBytes(chunkMeta);
        w.WriteBytes(strings.ToArray());
        return w.ToArray();
    }

    /// <summary>Chunk-meta rows ({ h32 }) for the given chunks, as a named "chunkMeta" array or a headerless one.</summary>
    public static byte[] BuildChunkMeta(IReadOnlyList<(Guid Id, ulong H32)> chunks, bool named)
    {
        var arr = new DbObject { Type = DbObjectType.Array };
        foreach (var (_, h32) in chunks)
        {
            var row = new DbObject { Type = DbObjectType.Object };
            row.Set("h32", new DbObject { Type = DbObjectType.Long, Value = (long)h32 });
            arr.Items.Add(row);
        }
        return named ? DbObjectWriter.WriteNamed(arr, "chunkMeta") : DbObjectWriter.WriteHeaderless(arr);
    }

    /// <summary>Orders byte arrays byte by byte, a shorter prefix first.</summary>
    public sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new();
        public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y);
    }
}
