/*
 * Each edit class holds one pending change to the game's assets. It can be turned into mod
 * document entries through Emit, and saved to or restored from the binary edit log through Write
 * and a static Read. Emit usually compresses the data once, hashes the compressed bytes, and adds
 * entries to the shared document's lists. When several edits may share a collector, new bundle or
 * bundle reference table entry, Emit adds it only if its key is not there yet, so the first edit
 * to add a key wins. Write and Read carry no field tags, so both must keep the same field order
 * and widths, or every later field in the log is misread.
 */
using System.Security.Cryptography;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Core.IO;

namespace OpenFM.Core.Assets;

/// <summary>RES-file replacement. Identified by the 64-bit Frostbite asset id (ResRid).</summary>
public sealed class ResReplaceEdit : PendingEdit
{
    public required string Name { get; init; }
    public required ulong ResRid { get; init; }
    public required uint ResType { get; init; }
    /// <summary>
    /// Emit throws unless ResMeta is exactly 16 bytes. Write instead writes 16 zero bytes in its
    /// place, so the log layout stays fixed even for a wrong-sized array.
    /// </summary>
    public required byte[] ResMeta { get; init; }   // 16 bytes
    public required byte[] Data { get; init; }

    /// <summary>Optional linked chunk replacement (some RES types store blob data in a chunk).</summary>
    public Guid? LinkedChunkId { get; init; }
    /// <summary>
    /// The linked chunk is only emitted or logged when both LinkedChunkId and ChunkData are set;
    /// either one alone is ignored.
    /// </summary>
    public byte[]? ChunkData { get; init; }
    public uint ChunkLogicalOffset { get; init; }
    /// <summary>
    /// A value of 0 means "use the length of ChunkData". For example, 0 with 4096 bytes of
    /// ChunkData emits LogicalSize 4096.
    /// </summary>
    public uint ChunkLogicalSize { get; init; }
    public ulong ChunkH32 { get; init; }

    /// <summary>
    /// Formats the id as 16 uppercase hex digits, so ResRid 0x1A2B gives "res:0000000000001A2B".
    /// </summary>
    public override string AssetId => "res:" + ResRid.ToString("X16");
    public override EditKind Kind => EditKind.ResReplaced;

    public override void Emit(FifaModDocument doc)
    {
        // The check runs before anything is compressed or added, so a bad edit leaves the document
        // unchanged.
        if (ResMeta.Length != 16)
            throw new InvalidDataException("ResReplaceEdit.ResMeta must be 16 bytes.");

        // The SHA-1 covers the compressed payload, while OriginalSize records the uncompressed
        // length.
        byte[] compressed = Compress(Data);
        doc.Res.Add(new DocRes
        {
            Name = Name,
            Flags = ResFlags.IsDirectlyModified,
            Sha1 = Sha1Of(compressed),
            Payload = compressed,
            OriginalSize = checked((uint)Data.Length),
            ResType = ResType,
            ResRid = ResRid,
            ResMeta = ResMeta,
        });

        // The linked chunk always gets the logical offset, logical size and H32 flags, even when
        // their values are zero, unlike ChunkEdit, which sets them conditionally.
        if (LinkedChunkId is { } guid && ChunkData is not null)
        {
            byte[] c = Compress(ChunkData);
            doc.Chunks.Add(new DocChunk
            {
                Id = guid,
                Sha1 = Sha1Of(c),
                Flags = ChunkFlags.HasLogicalOffset | ChunkFlags.HasLogicalSize | ChunkFlags.HasH32,
                Payload = c,
                Length = c.Length,
                LogicalOffset = ChunkLogicalOffset,
                LogicalSize = ChunkLogicalSize == 0 ? checked((uint)ChunkData.Length) : ChunkLogicalSize,
                H32 = ChunkH32,
            });
        }
    }

    public override void Write(FifaBinaryWriter w)
    {
        w.WriteLengthPrefixedString(Name);
        w.WriteUInt64LittleEndian(ResRid);
        w.WriteUInt32LittleEndian(ResType);
        w.WriteBytes(ResMeta.Length == 16 ? ResMeta : new byte[16]);
        WriteBlob(w, Data);
        // This presence byte is what Read checks to decide whether the chunk fields follow, so it
        // must use the same condition as Emit.
        bool hasChunk = LinkedChunkId.HasValue && ChunkData is not null;
        w.WriteByte((byte)(hasChunk ? 1 : 0));
        if (hasChunk)
        {
            w.WriteGuid(LinkedChunkId!.Value);
            w.WriteUInt32LittleEndian(ChunkLogicalOffset);
            w.WriteUInt32LittleEndian(ChunkLogicalSize);
            w.WriteUInt64LittleEndian(ChunkH32);
            WriteBlob(w, ChunkData!);
        }
    }

    public static ResReplaceEdit Read(FifaBinaryReader r)
    {
        string name = r.ReadLengthPrefixedString();
        ulong rid = r.ReadUInt64LittleEndian();
        uint rt = r.ReadUInt32LittleEndian();
        // Read always takes 16 bytes here, matching the fixed width Write guarantees.
        byte[] meta = r.ReadBytes(16);
        byte[] data = ReadBlob(r);
        bool hasChunk = r.ReadByte() != 0;
        // Without a chunk, the chunk properties keep their defaults, and Emit then skips the
        // chunk.
        if (!hasChunk)
            return new ResReplaceEdit { Name = name, ResRid = rid, ResType = rt, ResMeta = meta, Data = data };
        Guid g = r.ReadGuid();
        uint off = r.ReadUInt32LittleEndian();
        uint sz = r.ReadUInt32LittleEndian();
        ulong h = r.ReadUInt64LittleEndian();
        byte[] cd = ReadBlob(r);
        return new ResReplaceEdit
        {
            Name = name, ResRid = rid, ResType = rt, ResMeta = meta, Data = data,
            LinkedChunkId = g, ChunkLogicalOffset = off, ChunkLogicalSize = sz, ChunkH32 = h, ChunkData = cd,
        };
    }
}

/// <summary>Raw chunk replacement (e.g. SBL resident chunk, mesh LOD chunk). Identified by chunk GUID.</summary>
public sealed class ChunkEdit : PendingEdit
{
    public required Guid Id { get; init; }
    public required byte[] Data { get; init; }
    public uint LogicalOffset { get; init; }
    public uint LogicalSize { get; init; }
    public ulong H32 { get; init; }
    /// <summary>
    /// H32 is always written to the log; HasH32 alone decides whether the emitted chunk is flagged
    /// as carrying it.
    /// </summary>
    public bool HasH32 { get; init; }

    public override string AssetId => "chunk:" + Id.ToString();
    public override EditKind Kind => EditKind.ChunkModified;

    public override void Emit(FifaModDocument doc)
    {
        byte[] compressed = Compress(Data);
        // HasLogicalSize is always set, because a zero LogicalSize is replaced by the data length
        // below. HasLogicalOffset is set only for a nonzero offset.
        ChunkFlags flags = ChunkFlags.HasLogicalSize;
        if (LogicalOffset != 0) flags |= ChunkFlags.HasLogicalOffset;
        if (HasH32) flags |= ChunkFlags.HasH32;
        doc.Chunks.Add(new DocChunk
        {
            Id = Id,
            Sha1 = Sha1Of(compressed),
            Flags = flags,
            Payload = compressed,
            Length = compressed.Length,
            LogicalOffset = LogicalOffset,
            LogicalSize = LogicalSize == 0 ? checked((uint)Data.Length) : LogicalSize,
            H32 = H32,
        });
    }

    public override void Write(FifaBinaryWriter w)
    {
        w.WriteGuid(Id);
        w.WriteUInt32LittleEndian(LogicalOffset);
        w.WriteUInt32LittleEndian(LogicalSize);
        // Here the H32 flag byte comes before the H32 value, whereas ResReplaceEdit has no flag at
        // all; Read follows the same order.
        w.WriteByte(HasH32 ? (byte)1 : (byte)0);
        w.WriteUInt64LittleEndian(H32);
        WriteBlob(w, Data);
    }

    public static ChunkEdit Read(FifaBinaryReader r)
    {
        Guid id = r.ReadGuid();
        uint off = r.ReadUInt32LittleEndian();
        uint sz = r.ReadUInt32LittleEndian();
        bool hasH = r.ReadByte() != 0;
        ulong h = r.ReadUInt64LittleEndian();
        byte[] data = ReadBlob(r);
        return new ChunkEdit { Id = id, LogicalOffset = off, LogicalSize = sz, HasH32 = hasH, H32 = h, Data = data };
    }
}

/// <summary>Loose/legacy file (not in any BDM container) — archive / <c>legacyFileNameHash</c> path.</summary>
public sealed class LegacyEdit : PendingEdit
{
    /// <summary>Path as the game requests it, e.g. <c>fifa/graphics/render-pass-graphs/fifastadium/fifastadium_staticai.bmn</c>.</summary>
    public required string LegacyPath { get; init; }
    public required byte[] Data { get; init; }

    /// <summary>True when the path does not exist in base game (IsLegacyAdded), false when replacing existing.</summary>
    public bool IsAdd { get; init; }

    /// <summary>Existing collector key (EBX collector path) so the asset loads through that bundle load.
    /// Strongly recommended — collectorless <c>IsLegacyAdded</c> chunks may fail to wire at runtime.</summary>
    public required CollectorRef Collector { get; init; }

    /// <summary>Stored chunk h32 (xxHash of uncompressed data).</summary>
    public ulong H32 { get; init; }

    /// <summary>
    /// The path is lowercased so that the AssetId, the FNV hash and the stored legacy file name
    /// agree whatever casing the caller used.
    /// </summary>
    private string NormPath => LegacyPath.ToLowerInvariant();

    public override string AssetId => "legacy:" + NormPath;
    public override EditKind Kind => EditKind.Legacy;

    public override void Emit(FifaModDocument doc)
    {
        byte[] compressed = Compress(Data);
        // The name hash is computed from the lowercased path, and it feeds both LegacyFileNameHash
        // and the derived chunk id.
        ulong nameHash = Hashing.Fnv1_64(NormPath);
        ChunkFlags flags = ChunkFlags.IsLegacy | ChunkFlags.HasLogicalSize | ChunkFlags.HasH32;
        if (IsAdd) flags |= ChunkFlags.IsLegacyAdded;
        doc.Chunks.Add(new DocChunk
        {
            Id = DeterministicChunkGuid(nameHash, Data.Length),
            Sha1 = Sha1Of(compressed),
            Flags = flags,
            Payload = compressed,
            Length = compressed.Length,
            LogicalSize = checked((uint)Data.Length),
            H32 = H32,
            LegacyFileName = NormPath,
            LegacyFileNameHash = nameHash,
        });

        // Collectors are matched by key ignoring case. If two legacy edits use the same collector
        // key with different manifest ids, the first one's values are kept.
        if (!doc.Collectors.Any(c => c.Key.Equals(Collector.CollectorEbxName, StringComparison.OrdinalIgnoreCase)))
        {
            doc.Collectors.Add(new DocCollector
            {
                Key = Collector.CollectorEbxName,
                ManifestChunkId = Collector.ManifestChunkId,
                InPatch = (byte)(Collector.InPatch ? 1 : 0),
                SuperBundleHash = Collector.SuperBundleHash,
            });
        }
    }

    public override void Write(FifaBinaryWriter w)
    {
        // The log stores LegacyPath exactly as given; lowercasing is done again when AssetId and
        // Emit are used after Read.
        w.WriteLengthPrefixedString(LegacyPath);
        w.WriteByte(IsAdd ? (byte)1 : (byte)0);
        w.WriteUInt64LittleEndian(H32);
        // collector
        w.WriteLengthPrefixedString(Collector.CollectorEbxName);
        w.WriteGuid(Collector.ManifestChunkId);
        w.WriteUInt32LittleEndian(Collector.SuperBundleHash);
        w.WriteByte(Collector.InPatch ? (byte)1 : (byte)0);
        WriteBlob(w, Data);
    }

    public static LegacyEdit Read(FifaBinaryReader r)
    {
        string path = r.ReadLengthPrefixedString();
        bool add = r.ReadByte() != 0;
        ulong h = r.ReadUInt64LittleEndian();
        string collKey = r.ReadLengthPrefixedString();
        Guid mc = r.ReadGuid();
        uint sbHash = r.ReadUInt32LittleEndian();
        bool inPatch = r.ReadByte() != 0;
        byte[] data = ReadBlob(r);
        return new LegacyEdit
        {
            LegacyPath = path,
            IsAdd = add,
            H32 = h,
            Data = data,
            Collector = new CollectorRef(collKey, mc, sbHash, inPatch),
        };
    }

    /// <summary>
    /// Places the 8-byte name hash and then the 8-byte size in a 16-byte buffer, in the machine's
    /// byte order. It hashes the buffer with SHA-1 and uses the first 16 of the 20 digest bytes as
    /// the Guid's bytes. The TryWriteBytes results are ignored because each slice is always at
    /// least 8 bytes.
    /// </summary>
    internal static Guid DeterministicChunkGuid(ulong nameHash, long size)
    {
        Span<byte> buf = stackalloc byte[16];
        BitConverter.TryWriteBytes(buf, nameHash);
        BitConverter.TryWriteBytes(buf[8..], size);
        Span<byte> hash = stackalloc byte[SHA1.HashSizeInBytes];
        SHA1.HashData(buf, hash);
        return new Guid(hash[..16]);
    }
}

/// <summary>
/// Brand-new asset (EBX, RES or chunk) assigned to additional bundles; an EBX may optionally be indexed in a BRT
/// (<see cref="DocBrt"/>).
/// </summary>
public sealed class AddedAssetEdit : PendingEdit
{
    public required AddedResourceKind ResourceKind { get; init; }

    /// <summary>
    /// If set, EbxName also becomes the emitted RES name for the Res kind.
    /// </summary>
    public string? EbxName { get; init; }          // required for AddedResourceKind.Ebx
    public BrtTarget? Brt { get; init; }

    /// <summary>Replacement or new RES file (<see cref="AddedResourceKind.Res"/>).</summary>
    public ulong ResRid { get; init; }
    public uint ResType { get; init; }
    /// <summary>
    /// The default is a 16-byte array, so a Res edit passes Emit's length check unless the caller
    /// supplies a different length.
    /// </summary>
    public byte[] ResMeta { get; init; } = new byte[16];

    /// <summary>New resident chunk (<see cref="AddedResourceKind.Chunk"/>).</summary>
    public Guid ChunkId { get; init; }
    public uint LogicalOffset { get; init; }
    public uint LogicalSize { get; init; }
    public ulong H32 { get; init; }

    public required byte[] Data { get; init; }
    public required IReadOnlyList<BundleMembership> Memberships { get; init; }

    public override EditKind Kind => EditKind.AssetAdded;

    /// <summary>
    /// A missing EbxName yields "add:ebx:". Any kind other than Ebx or Res falls to the chunk form.
    /// </summary>
    public override string AssetId => ResourceKind switch
    {
        AddedResourceKind.Ebx => "add:ebx:" + (EbxName ?? "").ToLowerInvariant(),
        AddedResourceKind.Res => "add:res:" + ResRid.ToString("X16"),
        _ => "add:chunk:" + ChunkId.ToString(),
    };

    public override void Emit(FifaModDocument doc)
    {
        // Bundle hashes are taken in Memberships order, and the same array is attached to
        // whichever entry kind is emitted below.
        ulong[] addedHashes = Memberships.Select(m => Hashing.BundleNameHash(m.BundleName)).ToArray();
        byte[] compressed = Compress(Data);

        // Declare NEW bundles introduced: DocAddedBundle.
        foreach (BundleMembership m in Memberships.Where(m => m.DeclareNewBundle))
        {
            ulong nameHash = Hashing.BundleNameHash(m.BundleName);
            if (doc.AddedBundles.Any(b => b.NameHash == nameHash)) continue;
            doc.AddedBundles.Add(new DocAddedBundle
            {
                Name = m.BundleName,
                NameHash = nameHash,
                SuperBundleHash = Hashing.SuperBundleHash(m.SuperBundleName),
            });
        }

        switch (ResourceKind)
        {
            case AddedResourceKind.Ebx:
                EbxFlags flags = EbxFlags.IsAdded | EbxFlags.HasAddedBundles | EbxFlags.BundleAssignmentOnly;
                var ebx = new DocEbx
                {
                    Name = EbxName ?? throw new InvalidDataException("AddedAssetEdit(Ebx) requires EbxName."),
                    Flags = flags,
                    Sha1 = Sha1Of(compressed),
                    Payload = compressed,
                    OriginalSize = checked((uint)Data.Length),
                    AddedBundleHashes = addedHashes,
                };
                if (Brt is not null)
                {
                    // The key hashes the lowercased name as UTF-16 little-endian bytes. After
                    // remapping, a name whose hash is 1 and one whose hash is 0 share key 1.
                    uint brtKey = Hashing.XxHash32(System.Text.Encoding.Unicode.GetBytes(Brt.BrtResName.ToLowerInvariant()));
                    if (brtKey == 0) brtKey = 1; // hash must be non-zero
                    ebx.Flags |= EbxFlags.AddToBundleRefTable;
                    if (Brt.ParentBundleRefPath is not null) ebx.Flags |= EbxFlags.HasParentBundleRef;
                    if (Brt.BundleRefOnly) ebx.Flags |= EbxFlags.BundleRefOnly;
                    ebx.BrtNameHash = brtKey;
                    ebx.BundleRefPath = Brt.BundleRefPath;
                    ebx.ParentBundleRefPath = Brt.ParentBundleRefPath;
                    // The table entry is added once per key; the first BrtResName registered under
                    // a key is the one stored.
                    if (!doc.BundleRefTables.Any(b => b.Key == brtKey))
                        doc.BundleRefTables.Add(new DocBrt { Key = brtKey, Value = Brt.BrtResName });
                }
                doc.Ebx.Add(ebx);
                break;

            case AddedResourceKind.Res:
                if (ResMeta.Length != 16)
                    throw new InvalidDataException("AddedAssetEdit(Res).ResMeta must be 16 bytes.");
                doc.Res.Add(new DocRes
                {
                    Name = EbxName ?? AssetId,
                    Flags = ResFlags.IsAdded | ResFlags.HasAddedBundles | ResFlags.BundleAssignmentOnly,
                    Sha1 = Sha1Of(compressed),
                    Payload = compressed,
                    OriginalSize = checked((uint)Data.Length),
                    ResType = ResType,
                    ResRid = ResRid,
                    ResMeta = ResMeta,
                    AddedBundleHashes = addedHashes,
                });
                break;

            default:
                // This branch covers AddedResourceKind.Chunk and any other kind value, including
                // unknown bytes read back from the log.
                ChunkFlags cFlags = ChunkFlags.IsAdded | ChunkFlags.HasLogicalSize | ChunkFlags.HasH32 | ChunkFlags.HasAddedBundles | ChunkFlags.BundleAssignmentOnly;
                if (LogicalOffset != 0) cFlags |= ChunkFlags.HasLogicalOffset;
                doc.Chunks.Add(new DocChunk
                {
                    Id = ChunkId,
                    Sha1 = Sha1Of(compressed),
                    Flags = cFlags,
                    Payload = compressed,
                    Length = compressed.Length,
                    LogicalOffset = LogicalOffset,
                    LogicalSize = LogicalSize == 0 ? checked((uint)Data.Length) : LogicalSize,
                    H32 = H32,
                    AddedBundleHashes = addedHashes,
                });
                break;
        }
    }

    public override void Write(FifaBinaryWriter w)
    {
        // Every field is written for every kind, whatever is relevant, so the record layout is
        // fixed and Read never branches on the kind.
        w.WriteByte((byte)ResourceKind);
        // A null EbxName is stored as an empty string, and Read turns an empty string back into
        // null.
        w.WriteLengthPrefixedString(EbxName ?? "");
        w.WriteUInt64LittleEndian(ResRid);
        w.WriteUInt32LittleEndian(ResType);
        w.WriteBytes(ResMeta.Length == 16 ? ResMeta : new byte[16]);
        w.WriteGuid(ChunkId);
        w.WriteUInt32LittleEndian(LogicalOffset);
        w.WriteUInt32LittleEndian(LogicalSize);
        w.WriteUInt64LittleEndian(H32);
        WriteBlob(w, Data);

        // The membership count is written as a 7-bit encoded int, and Read uses it to size its
        // loop.
        w.Write7BitEncodedInt(Memberships.Count);
        foreach (BundleMembership m in Memberships)
        {
            w.WriteLengthPrefixedString(m.BundleName);
            w.WriteByte(m.DeclareNewBundle ? (byte)1 : (byte)0);
            w.WriteLengthPrefixedString(m.SuperBundleName);
        }
        bool hasBrt = Brt is not null;
        w.WriteByte(hasBrt ? (byte)1 : (byte)0);
        if (hasBrt)
        {
            w.WriteLengthPrefixedString(Brt!.BrtResName);
            w.WriteLengthPrefixedString(Brt.BundleRefPath);
            // A presence byte plus an always-written string keeps the layout fixed; Read uses the
            // byte to restore null rather than an empty parent path.
            w.WriteByte(Brt.ParentBundleRefPath is not null ? (byte)1 : (byte)0);
            w.WriteLengthPrefixedString(Brt.ParentBundleRefPath ?? "");
            w.WriteByte(Brt.BundleRefOnly ? (byte)1 : (byte)0);
        }
    }

    public static AddedAssetEdit Read(FifaBinaryReader r)
    {
        // The byte is cast without validation, so an out-of-range value is accepted and later
        // emits as a chunk.
        var kind = (AddedResourceKind)r.ReadByte();
        string ebxName = r.ReadLengthPrefixedString();
        ulong rid = r.ReadUInt64LittleEndian();
        uint rt = r.ReadUInt32LittleEndian();
        byte[] meta = r.ReadBytes(16);
        var chunkId = r.ReadGuid();
        uint off = r.ReadUInt32LittleEndian();
        uint sz = r.ReadUInt32LittleEndian();
        ulong h32 = r.ReadUInt64LittleEndian();
        byte[] data = ReadBlob(r);

        int n = r.Read7BitEncodedInt();
        var memberships = new List<BundleMembership>(n);
        for (int i = 0; i < n; i++)
        {
            string name = r.ReadLengthPrefixedString();
            bool declare = r.ReadByte() != 0;
            string sb = r.ReadLengthPrefixedString();
            memberships.Add(new BundleMembership(name, declare, sb));
        }
        BrtTarget? brt = null;
        // A nonzero byte means the five BRT fields follow in the order Write emitted them.
        if (r.ReadByte() != 0)
        {
            string res = r.ReadLengthPrefixedString();
            string path = r.ReadLengthPrefixedString();
            bool hasParent = r.ReadByte() != 0;
            string parent = r.ReadLengthPrefixedString();
            bool refOnly = r.ReadByte() != 0;
            brt = new BrtTarget(res, path, hasParent ? parent : null, refOnly);
        }
        return new AddedAssetEdit
        {
            ResourceKind = kind,
            EbxName = string.IsNullOrEmpty(ebxName) ? null : ebxName,
            ResRid = rid,
            ResType = rt,
            ResMeta = meta,
            ChunkId = chunkId,
            LogicalOffset = off,
            LogicalSize = sz,
            H32 = h32,
            Data = data,
            Memberships = memberships,
            Brt = brt,
        };
    }
}

/// <summary>Localised LocaleINI text blob, serialized as a standalone (non-GUID, non-compressed) pack entry.</summary>
public sealed class LocaleIniEdit : PendingEdit
{
    public required string Description { get; init; }   // unique key, conventionally "locale/en/resource/manifest/fifa/..."
    public required string Contents { get; init; }

    /// <summary>
    /// The key is lowercased, so descriptions differing only in case produce the same AssetId.
    /// </summary>
    public override string AssetId => "localeini:" + Description.ToLowerInvariant();
    public override EditKind Kind => EditKind.LocaleIni;

    /// <summary>
    /// The contents go into the document as given: not compressed, not hashed and not given a Guid.
    /// </summary>
    public override void Emit(FifaModDocument doc) =>
        doc.LocaleIni.Add(new Format.LocaleIniFile(Description, Contents));

    public override void Write(FifaBinaryWriter w)
    {
        w.WriteLengthPrefixedString(Description);
        w.WriteLengthPrefixedString(Contents);
    }

    /// <summary>
    /// Object initializer members are evaluated in source order, so Description is read before
    /// Contents, matching Write.
    /// </summary>
    public static LocaleIniEdit Read(FifaBinaryReader r) => new()
    {
        Description = r.ReadLengthPrefixedString(),
        Contents = r.ReadLengthPrefixedString(),
    };
}
