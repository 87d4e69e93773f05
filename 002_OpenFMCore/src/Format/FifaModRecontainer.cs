/*
 * Converts a .fifamod into the OFMI container and reads OFMI back. Prepare parses only the source
 * index through FifaModDocument.CaptureFrom and checks that every payload fits in the data
 * section. It then re-encodes the index as length-prefixed records, wraps them in deflate
 * (compressed or stored blocks) and builds the 10-byte header. WriteTo writes header and index and
 * streams the source data section across unchanged. Reading goes through DecodeIndex, which checks
 * the header, inflates the index and has DecodeIndexBytes read fields in exactly the order
 * EncodeIndex wrote them. ToMod or Capture then build the result, so any field change must be made
 * on both sides in lockstep.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace OpenFM.Core.Format;

/// <summary>
/// The OFMI container, the converted form of a <see cref="FifaModDocument"/>. Every index field is
/// re-encoded as self-describing records, that index is either deflate-compressed or wrapped in stored
/// deflate blocks, and the data section follows byte-identical behind it.
///
/// Header (<see cref="HeaderLength"/> bytes):
/// [4]   magic "OFMI"
/// [1]   u8  format generation
/// [1]   u8  flags: bit 0 = the index is stored rather than compressed
/// [4]   u32 length of the index that follows the header
/// </summary>
public static class FifaModRecontainer
{
    /// <summary>
    /// Written little-endian, so the bytes on disk come out in the order 'O','F','M','I'.
    /// </summary>
    public const uint Magic = 0x494D464F; // "OFMI"

    /// <summary>The format generation this reader and writer understand.</summary>
    public const byte CurrentFmtGen = 1;
    /// <summary>
    /// Bit 0 of the flags byte. DecodeIndex never reads the flags, because Inflate accepts
    /// compressed and stored indexes alike.
    /// </summary>
    public const byte FlagStoredIndex = 1;
    /// <summary>
    /// 4 bytes magic + 1 generation + 1 flags + 4 index length = 10.
    /// </summary>
    public const int HeaderLength = 10;

    /// <summary>
    /// Length-prefix sentinel that marks a null value in NStr fields; RStr rejects it, so only
    /// RNStr may meet it.
    /// </summary>
    const uint NullString = 0xFFFF_FFFF;
    /// <summary>
    /// Largest payload one stored deflate block can carry, since its LEN field is 16 bits.
    /// </summary>
    const int StoredBlockMax = 65535;

    // === converter surface ===========================================================================

    /// <summary>One parsed .fifamod, with its data section NOT copied. The converted container is
    /// Header + Index + DataLength bytes; the data section sits at <see cref="DataOffset"/> in the source.</summary>
    public sealed class ConvertedMod
    {
        /// <summary>
        /// Ten bytes from BuildHeader, holding the index length of Index below.
        /// </summary>
        public required byte[] Header { get; init; }
        public required byte[] Index { get; init; }
        /// <summary>
        /// Absolute position of the data section in the source stream (baseOffset plus the parsed
        /// DataBase), not relative to the mod start.
        /// </summary>
        public required long DataOffset { get; init; }
        /// <summary>
        /// Runs from DataOffset to the mod end, so it may include trailing bytes past the furthest
        /// payload.
        /// </summary>
        public required long DataLength { get; init; }

        /// <summary>
        /// Final container size; the data section is counted but never loaded.
        /// </summary>
        public long Length => Header.Length + Index.Length + DataLength;

        /// <summary>Where the data section starts in a converted file: right after the header and the index.</summary>
        public long DataBase => Header.Length + Index.Length;

        /// <summary>
        /// src must be the same stream Prepare parsed, because DataOffset is a position in it;
        /// src.Position is left at the end of the data section.
        /// </summary>
        public void WriteTo(Stream dst, Stream src)
        {
            // Header and index go first so the data starts at DataBase, which is where ToMod
            // expects every OffsetDelta to count from.
            dst.Write(Header); dst.Write(Index);
            src.Position = DataOffset;
            // 1 MiB copy buffer, so memory use stays flat however large the data section is.
            var buf = new byte[1 << 20]; long left = DataLength;
            // ReadExactly throws if the source ends before DataLength bytes, so a short source
            // never yields a silently truncated copy.
            while (left > 0) { int n = (int)Math.Min(buf.Length, left); src.ReadExactly(buf, 0, n); dst.Write(buf, 0, n); left -= n; }
        }
    }

    /// <summary>Parse + compress in one pass. modEnd is the END of the mod (defaults to the stream length).</summary>
    public static ConvertedMod Prepare(Stream src, long baseOffset, long? modEnd = null, byte fmtGen = CurrentFmtGen, bool compressIndex = false)
    {
        // Prepare only reads src; the caller keeps ownership and must keep it open until WriteTo
        // has run.
        ArgumentNullException.ThrowIfNull(src);
        // With no modEnd the mod is taken to run to the end of the stream.
        long end = modEnd ?? src.Length;
        // Only the index is parsed; the data section stays in src and is copied later by WriteTo.
        var doc = FifaModDocument.CaptureFrom(src, baseOffset, end, captureDataSection: false);
        // doc.DataBase counts from baseOffset; adding baseOffset makes it an absolute stream
        // position.
        long dataBase = baseOffset + doc.DataBase;
        long dataLen = end - dataBase;
        if (dataLen < 0) throw new InvalidDataException($"Mod data section starts past its end (dataBase {doc.DataBase}).");
        // every payload must lie inside the data section
        long payloadEnd = MaxPayloadEnd(doc);
        if (payloadEnd > dataLen) throw new InvalidDataException($"Mod index references {payloadEnd} data bytes but only {dataLen} are present — truncated source.");
        // The same fmtGen is stamped into the index body and into the header; DecodeIndex only
        // accepts CurrentFmtGen in both places.
        byte[] index = CompressIndex(EncodeIndex(doc, fmtGen), compressIndex);
        // The flag records the choice, but reading does not depend on it.
        byte flags = compressIndex ? (byte)0 : FlagStoredIndex;
        return new ConvertedMod { Header = BuildHeader(fmtGen, flags, index.Length), Index = index, DataOffset = dataBase, DataLength = dataLen };
    }

    /// <summary>Stream convert: parse the index, write a converted copy.</summary>
    public static void Convert(Stream src, long baseOffset, Stream dst, long? modEnd = null, byte fmtGen = CurrentFmtGen, bool compressIndex = false) =>
        Prepare(src, baseOffset, modEnd, fmtGen, compressIndex).WriteTo(dst, src);

    /// <summary>Convert a .fifamod file on disk to an OFMI byte stream.</summary>
    public static void Convert(string fifamodPath, Stream dst, byte fmtGen = CurrentFmtGen, bool compressIndex = false)
    {
        // FileShare.Read lets other readers open the file while it is being converted.
        using var src = new FileStream(fifamodPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file is one whole mod: baseOffset 0 and end at the file length.
        Convert(src, 0, dst, src.Length, fmtGen, compressIndex);
    }

    /// <summary>Length of the converted container without writing it.</summary>
    public static long MeasureConverted(Stream src, long baseOffset, long? modEnd = null, byte fmtGen = CurrentFmtGen, bool compressIndex = false)
        => Prepare(src, baseOffset, modEnd, fmtGen, compressIndex).Length;

    /// <summary>
    /// Does all the parsing, encoding and compressing work of a conversion and only skips copying
    /// the data section.
    /// </summary>
    public static long MeasureConverted(string fifamodPath, byte fmtGen = CurrentFmtGen, bool compressIndex = false)
    {
        using var src = new FileStream(fifamodPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return MeasureConverted(src, 0, src.Length, fmtGen, compressIndex);
    }

    /// <summary>
    /// Returns 0 when there are no entries, which passes the check in Prepare for any data length.
    /// </summary>
    static long MaxPayloadEnd(FifaModDocument doc)
    {
        long max = 0;
        foreach (var e in doc.Ebx) max = Math.Max(max, e.OffsetDelta + e.Length);
        foreach (var r in doc.Res) max = Math.Max(max, r.OffsetDelta + r.Length);
        foreach (var c in doc.Chunks) max = Math.Max(max, c.OffsetDelta + c.Length);
        return max;
    }

    /// <summary>
    /// Byte layout: 0–3 magic, 4 generation, 5 flags, 6–9 index length, all little-endian.
    /// </summary>
    static byte[] BuildHeader(byte fmtGen, byte flags, int indexLength)
    {
        var h = new byte[HeaderLength];
        BinaryPrimitives.WriteUInt32LittleEndian(h, Magic);
        h[4] = fmtGen; h[5] = flags;
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(6), (uint)indexLength);
        return h;
    }

    /// <summary>True when the data at offset already leads with a recognised OFMI header — guards against double-converting.</summary>
    public static bool IsOfmi(ReadOnlySpan<byte> data, int offset = 0) =>
        data.Length >= offset + 4 && BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]) == Magic;

    /// <summary>Parse a converted container into a <see cref="FifaMod"/>.
    /// <paramref name="dataVersion"/> is accepted but not used; screenshot bytes are copied only when <paramref name="includeScreenshots"/> is set.</summary>
    public static FifaMod ReadMod(Stream stream, long baseOffset, string? displayPath = null, DataVersion dataVersion = DataVersion.Unknown, bool includeScreenshots = false, string? expectedGameName = null)
    {
        // dataBase here counts from baseOffset, so the FileOffset values ToMod builds are relative
        // to baseOffset and not absolute stream positions.
        var (doc, dataBase) = DecodeIndex(stream, baseOffset);
        // A null expectedGameName skips the check; otherwise the comparison ignores case.
        if (expectedGameName != null && !doc.GameName.Equals(expectedGameName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Mod game mismatch: expected {expectedGameName}, got {doc.GameName}.");
        return ToMod(doc, dataBase, displayPath, includeScreenshots);
    }

    /// <summary>Parse a converted container and optionally INLINE its data section into the returned document.</summary>
    public static FifaModDocument Capture(Stream stream, long baseOffset, long? modEnd = null, bool captureDataSection = true)
    {
        var (doc, dataBase) = DecodeIndex(stream, baseOffset);
        // checked throws OverflowException if header plus index would not fit in the uint DataBase
        // field.
        doc.DataBase = checked((uint)dataBase);
        if (captureDataSection)
        {
            // The data section is everything from the data start to modEnd, or to the stream end
            // when modEnd is null.
            long length = (modEnd ?? stream.Length) - (baseOffset + dataBase);
            if (length < 0) throw new InvalidDataException("OFMI payload blob starts past the end of the mod.");
            // checked makes a data section over int.MaxValue bytes throw rather than wrap to a bad
            // array size.
            var data = new byte[checked((int)length)];
            stream.Position = baseOffset + dataBase;
            stream.ReadExactly(data);
            doc.DataSection = data;
        }
        return doc;
    }

    /// <summary>Read the header and the index at baseOffset. Returns the document and the length of header + index, i.e. where the data section starts relative to baseOffset.</summary>
    public static (FifaModDocument Doc, long DataBase) DecodeIndex(Stream stream, long baseOffset)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Seeks absolutely, so the caller's stream position before the call does not matter.
        stream.Position = baseOffset;
        var head = new byte[HeaderLength]; stream.ReadExactly(head);
        if (BinaryPrimitives.ReadUInt32LittleEndian(head) != Magic) throw new InvalidDataException("Not an OFMI container.");
        byte fmtGen = head[4];
        // Any other value is rejected, older generations included, not only newer ones.
        if (fmtGen != CurrentFmtGen) throw new InvalidDataException($"OFMI format generation {fmtGen} is newer than this engine understands ({CurrentFmtGen}).");
        uint indexLen = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(6));
        // A length larger than what follows the header fails here, before any buffer is allocated
        // for it.
        if (indexLen > stream.Length - stream.Position)
            throw new InvalidDataException($"OFMI index length {indexLen} exceeds the {stream.Length - stream.Position} bytes that follow the header.");
        // Header length is a u32; checked keeps values above int.MaxValue from becoming a negative
        // array size.
        var raw = new byte[checked((int)indexLen)];
        stream.ReadExactly(raw);
        // Stored blocks are themselves valid deflate, so one Inflate serves both flag settings; an
        // index of 1000 bytes puts the data section at baseOffset + 1010.
        return (DecodeIndexBytes(Inflate(raw)), HeaderLength + indexLen);
    }

    /// <summary>Compressed-index layer: deflate at the smallest size when asked, otherwise stored blocks.</summary>
    static byte[] CompressIndex(byte[] raw, bool compress)
    {
        // Stored mode keeps index bytes readable in place, with positions given by
        // StoredIndexOffset.
        if (!compress) return DeflateStored(raw);
        using var ms = new MemoryStream();
        // The DeflateStream must be disposed before ToArray so it writes its final block;
        // leaveOpen keeps ms usable for that call.
        using (var ds = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            ds.Write(raw);
        return ms.ToArray();
    }

    /// <summary>Wrap raw bytes in STORED deflate blocks (RFC 1951): 5 bytes of framing per block of up to 65535 raw bytes, so the raw
    /// index stays uncompressed and its positions can be found with <see cref="StoredIndexOffset"/>.</summary>
    static byte[] DeflateStored(byte[] raw)
    {
        // Example: 70000 raw bytes give (70000 + 65534) / 65535 = 2 blocks.
        int nBlocks = Math.Max(1, (raw.Length + StoredBlockMax - 1) / StoredBlockMax); // >=1 so empty input stays a valid (one empty STORED block) container
        // Each block costs 5 framing bytes, so 70000 raw bytes need 70010.
        var buf = new byte[raw.Length + nBlocks * 5];
        int c = 0, off = 0;
        for (int b = 0; b < nBlocks; b++)
        {
            // Every block but the last is full; the last of the two above carries 70000 − 65535 =
            // 4465 bytes.
            int len = Math.Min(StoredBlockMax, raw.Length - off);
            // Bit 0 is BFINAL and bits 1–2 are BTYPE 00; a stored block's data starts at the next
            // byte boundary, so the whole header fits in one byte.
            buf[c++] = (byte)(b == nBlocks - 1 ? 0x01 : 0x00);   // BFINAL, BTYPE=00 stored, then byte-aligned
            // LEN, little-endian, the raw byte count of this block.
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(c), (ushort)len); c += 2;
            // NLEN, the one's complement of LEN, which inflaters check against LEN.
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(c), (ushort)~len); c += 2;
            raw.AsSpan(off, len).CopyTo(buf.AsSpan(c)); c += len;
            off += len;
        }
        return buf;
    }

    /// <summary>Where raw index offset <paramref name="rawOffset"/> lands in a stored container.</summary>
    public static long StoredIndexOffset(long rawOffset) => 5L * (rawOffset / StoredBlockMax + 1) + rawOffset;

    static byte[] Inflate(byte[] compressed)
    {
        using var ms = new MemoryStream(compressed, writable: false);
        using var ds = new DeflateStream(ms, CompressionMode.Decompress);
        // Capacity is only a starting guess; the output stream grows as the index inflates.
        using var outMs = new MemoryStream(compressed.Length * 2);
        ds.CopyTo(outMs);
        return outMs.ToArray();
    }

    // === index body ==================================================================================

    static byte[] EncodeIndex(FifaModDocument doc, byte fmtGen)
    {
        using var ms = new MemoryStream();
        // BinaryWriter writes every integer little-endian, matching BinaryReader in
        // DecodeIndexBytes.
        var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        // Placeholder for the total body length, including these 4 bytes; DecodeIndexBytes
        // compares it with the inflated size.
        bw.Write(0u); // index length, patched below
        // The generation is stored again inside the index and checked again on decode.
        bw.Write(fmtGen);
        // The widths here follow the document property types, and DecodeIndexBytes reads them as
        // byte, byte, byte, u32, u32, u64, so these types must not change on one side only.
        bw.Write(doc.ModVersion);
        bw.Write((byte)doc.MainCategory);
        bw.Write(doc.SubCategoryId);
        bw.Write(doc.GameVersion);
        bw.Write(doc.HeaderExtraV2);
        bw.Write(doc.DataEndV2);

        // Str writes null and "" the same way, so absent metadata decodes as an empty string, not
        // null.
        Str(bw, doc.GameName); Str(bw, doc.Title); Str(bw, doc.Author); Str(bw, doc.Version);
        Str(bw, doc.Description); Str(bw, doc.WebsiteLink); Str(bw, doc.DiscordLink); Str(bw, doc.PatreonLink);
        Str(bw, doc.TwitterLink); Str(bw, doc.YouTubeLink); Str(bw, doc.InstagramLink); Str(bw, doc.FacebookLink);
        Str(bw, doc.CustomLink); Str(bw, doc.CustomCategory); Str(bw, doc.SecondCustomCategory);
        // Blob is a u32 length and raw bytes; an empty array costs 4 bytes.
        Blob(bw, doc.Icon); Blob(bw, doc.IconExtraV2);
        // Each list is a u32 count followed by its records, which DecodeIndexBytes reads with the
        // same loop shape.
        bw.Write((uint)doc.Screenshots.Count);
        foreach (var s in doc.Screenshots) Blob(bw, s);
        bw.Write((uint)doc.LocaleIni.Count);
        foreach (var f in doc.LocaleIni) { Str(bw, f.Description); Str(bw, f.Contents); }
        bw.Write((uint)doc.InitFs.Count);
        foreach (var f in doc.InitFs) { Str(bw, f.Name); Blob(bw, f.Bytes); }
        bw.Write((uint)doc.AutorunScripts.Count);
        foreach (var f in doc.AutorunScripts) { Str(bw, f.FileName); Blob(bw, f.Bytes); }
        WriteLua(bw, doc.PlayerLua);
        WriteLua(bw, doc.PlayerKitLua);

        // Chunk record: flags, offset delta, length, logical offset and size, two 64-bit hashes,
        // 16-byte id, 20-byte SHA-1, superbundle hash, bundle hashes, nullable legacy name.
        bw.Write((uint)doc.Chunks.Count);
        foreach (var c in doc.Chunks)
        {
            // The 16-bit flags are widened to u32; the decoder reads u32 and narrows it back to
            // ushort.
            bw.Write((uint)(ushort)c.Flags); bw.Write((ulong)c.OffsetDelta); bw.Write((uint)c.Length);
            bw.Write(c.LogicalOffset); bw.Write(c.LogicalSize); bw.Write(c.H32); bw.Write(c.LegacyFileNameHash);
            // Guid.ToByteArray gives 16 bytes, which new Guid(bytes) turns back into the same
            // value on decode.
            bw.Write(c.Id.ToByteArray()); Sha1(bw, c.Sha1); bw.Write(c.SuperBundleHash);
            Hashes(bw, c.AddedBundleHashes); NStr(bw, c.LegacyFileName);
        }
        bw.Write((uint)doc.Ebx.Count);
        foreach (var e in doc.Ebx)
        {
            // The byte-wide flags are widened to u32 like the chunk flags; OriginalSize follows
            // Length here, which chunks do not store.
            bw.Write((uint)(byte)e.Flags); bw.Write((ulong)e.OffsetDelta); bw.Write((uint)e.Length); bw.Write(e.OriginalSize);
            Sha1(bw, e.Sha1); bw.Write(e.BrtNameHash); Hashes(bw, e.AddedBundleHashes);
            // The two bundle-ref paths are nullable and keep null distinct from empty; the name is
            // not nullable.
            NStr(bw, e.BundleRefPath); NStr(bw, e.ParentBundleRefPath); Str(bw, e.Name);
        }
        bw.Write((uint)doc.Res.Count);
        foreach (var r in doc.Res)
        {
            bw.Write((uint)(byte)r.Flags); bw.Write((ulong)r.OffsetDelta); bw.Write((uint)r.Length); bw.Write(r.OriginalSize);
            Sha1(bw, r.Sha1); bw.Write(r.ResType); bw.Write(r.ResRid);
            // The decoder reads exactly 16 bytes with no length prefix, so any other size would
            // shift every field after it.
            if (r.ResMeta.Length != 16) throw new InvalidDataException("ResMeta must be 16 bytes.");
            bw.Write(r.ResMeta); Hashes(bw, r.AddedBundleHashes); Str(bw, r.Name);
        }
        bw.Write((uint)doc.AddedBundles.Count);
        foreach (var a in doc.AddedBundles) { bw.Write(a.NameHash); bw.Write(a.SuperBundleHash); Str(bw, a.Name); }
        bw.Write((uint)doc.Collectors.Count);
        // InPatch is one raw byte; ToMod treats any non-zero value as true.
        foreach (var c in doc.Collectors) { bw.Write(c.ManifestChunkId.ToByteArray()); bw.Write(c.SuperBundleHash); bw.Write(c.InPatch); Str(bw, c.Key); }
        bw.Write((uint)doc.BundleRefTables.Count);
        foreach (var t in doc.BundleRefTables) { bw.Write(t.Key); Str(bw, t.Value); }

        // Flushes so every write has reached ms before ToArray; the writer itself is never
        // disposed.
        bw.Flush();
        byte[] body = ms.ToArray();
        // Fills the placeholder at offset 0 with the finished body length.
        BinaryPrimitives.WriteUInt32LittleEndian(body, (uint)body.Length);
        return body;
    }

    // One string framing for the whole format: u32 length prefix (0 = empty/absent),
    // with a separate u32.Max sentinel ONLY for the nullable NStr fields.

    static void Str(BinaryWriter w, string? s)
    {
        // Zero is the empty marker, so the u32.Max sentinel never appears in a Str field.
        if (string.IsNullOrEmpty(s)) { w.Write(0u); return; }
        // The prefix counts UTF-8 bytes, not characters: "é" is written as length 2.
        var bytes = Encoding.UTF8.GetBytes(s);
        w.Write((uint)bytes.Length);
        w.Write(bytes);
    }

    static void NStr(BinaryWriter w, string? s)
    {
        // Only null gets the sentinel; "" falls through to Str and is written as length 0.
        if (s is null) { w.Write(NullString); return; }
        Str(w, s);
    }

    static void Blob(BinaryWriter w, byte[] bytes)
    {
        w.Write((uint)bytes.Length);
        w.Write(bytes);
    }

    static void Sha1(BinaryWriter w, byte[] sha1)
    {
        // Fixed 20 bytes with no prefix; the decoder reads exactly 20.
        if (sha1.Length != 20) throw new InvalidDataException("SHA-1 must be 20 bytes.");
        w.Write(sha1);
    }

    static void Hashes(BinaryWriter w, ulong[] hashes)
    {
        // u32 count, then each hash as a little-endian u64.
        w.Write((uint)hashes.Length);
        foreach (var h in hashes) w.Write(h);
    }

    static void WriteLua(BinaryWriter w, List<LuaTarget> targets)
    {
        // Per target: key, script count and scripts, then the number of argument groups and, per
        // group, its count and strings.
        w.Write((uint)targets.Count);
        foreach (var t in targets)
        {
            Str(w, t.Key);
            w.Write((uint)t.Scripts.Count);
            foreach (var s in t.Scripts) Str(w, s);
            w.Write((uint)t.Args.Count);
            foreach (var group in t.Args)
            {
                w.Write((uint)group.Count);
                foreach (var s in group) Str(w, s);
            }
        }
    }

    // === decode ======================================================================================

    static FifaModDocument DecodeIndexBytes(byte[] raw)
    {
        using var ms = new MemoryStream(raw, writable: false);
        var r = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true);
        // The declared length includes these 4 bytes, matching the body length EncodeIndex patched
        // in.
        uint declared = r.ReadUInt32();
        if (declared != raw.Length) throw new InvalidDataException($"OFMI index length mismatch: declared {declared}, inflated {raw.Length}.");
        byte fmtGen = r.ReadByte();
        if (fmtGen != CurrentFmtGen) throw new InvalidDataException($"OFMI index generation {fmtGen} not supported.");

        // Object initializer members are evaluated in textual order, so the reads happen in the
        // order EncodeIndex wrote them.
        var doc = new FifaModDocument { ModVersion = r.ReadByte(), MainCategory = (ModMainCategory)r.ReadByte(), SubCategoryId = r.ReadByte(), GameVersion = r.ReadUInt32(), HeaderExtraV2 = r.ReadUInt32(), DataEndV2 = r.ReadUInt64() };
        doc.GameName = RStr(r); doc.Title = RStr(r); doc.Author = RStr(r); doc.Version = RStr(r);
        doc.Description = RStr(r); doc.WebsiteLink = RStr(r); doc.DiscordLink = RStr(r); doc.PatreonLink = RStr(r);
        doc.TwitterLink = RStr(r); doc.YouTubeLink = RStr(r); doc.InstagramLink = RStr(r); doc.FacebookLink = RStr(r);
        doc.CustomLink = RStr(r); doc.CustomCategory = RStr(r); doc.SecondCustomCategory = RStr(r);
        doc.Icon = RBlob(r); doc.IconExtraV2 = RBlob(r);
        uint n = r.ReadUInt32();
        for (uint i = 0; i < n; i++) doc.Screenshots.Add(RBlob(r));
        n = r.ReadUInt32();
        // Arguments are evaluated left to right, so the description is read before the contents.
        for (uint i = 0; i < n; i++) doc.LocaleIni.Add(new LocaleIniFile(RStr(r), RStr(r)));
        n = r.ReadUInt32();
        for (uint i = 0; i < n; i++) doc.InitFs.Add(new InitFsFile(RStr(r), RBlob(r)));
        n = r.ReadUInt32();
        for (uint i = 0; i < n; i++) doc.AutorunScripts.Add(new AutorunScriptFile(RStr(r), RBlob(r)));
        ReadLua(r, doc.PlayerLua);
        ReadLua(r, doc.PlayerKitLua);

        n = r.ReadUInt32();
        for (uint i = 0; i < n; i++)
        {
            // Flags are read as u32 and truncated to 16 bits, undoing the widening in EncodeIndex.
            var c = new DocChunk { Flags = (ChunkFlags)(ushort)r.ReadUInt32(), OffsetDelta = (long)r.ReadUInt64(), Length = (int)r.ReadUInt32(), LogicalOffset = r.ReadUInt32(), LogicalSize = r.ReadUInt32(), H32 = r.ReadUInt64(), LegacyFileNameHash = r.ReadUInt64(), Id = new Guid(r.ReadBytes(16)), Sha1 = r.ReadBytes(20), SuperBundleHash = r.ReadUInt32() };
            c.AddedBundleHashes = RHashes(r); c.LegacyFileName = RNStr(r);
            doc.Chunks.Add(c);
        }
        n = r.ReadUInt32();
        for (uint i = 0; i < n; i++)
        {
            // Name gets a placeholder because it must be set in the initializer, but its real
            // value follows the bundle-ref paths in the stream, so it is read afterwards.
            var e = new DocEbx { Name = "", Flags = (EbxFlags)(byte)r.ReadUInt32(), OffsetDelta = (long)r.ReadUInt64(), Length = (int)r.ReadUInt32(), OriginalSize = r.ReadUInt32(), Sha1 = r.ReadBytes(20), BrtNameHash = r.ReadUInt32() };
            e.AddedBundleHashes = RHashes(r); e.BundleRefPath = RNStr(r); e.ParentBundleRefPath = RNStr(r); e.Name = RStr(r);
            doc.Ebx.Add(e);
        }
        n = r.ReadUInt32();
        for (uint i = 0; i < n; i++)
        {
            // ResMeta is read as a fixed 16 bytes, matching the size check in EncodeIndex.
            var s = new DocRes { Name = "", Flags = (ResFlags)(byte)r.ReadUInt32(), OffsetDelta = (long)r.ReadUInt64(), Length = (int)r.ReadUInt32(), OriginalSize = r.ReadUInt32(), Sha1 = r.ReadBytes(20), ResType = r.ReadUInt32(), ResRid = r.ReadUInt64(), ResMeta = r.ReadBytes(16) };
            s.AddedBundleHashes = RHashes(r); s.Name = RStr(r);
            doc.Res.Add(s);
        }
        n = r.ReadUInt32();
        // The hash fields are read into locals first so they are taken before the name, as
        // written.
        for (uint i = 0; i < n; i++) { ulong nh = r.ReadUInt64(); uint sh = r.ReadUInt32(); doc.AddedBundles.Add(new DocAddedBundle { NameHash = nh, SuperBundleHash = sh, Name = RStr(r) }); }
        n = r.ReadUInt32();
        // The 16-byte id, superbundle hash and InPatch byte come before the key string.
        for (uint i = 0; i < n; i++) { var cid = new Guid(r.ReadBytes(16)); uint sh = r.ReadUInt32(); byte inPatch = r.ReadByte(); doc.Collectors.Add(new DocCollector { ManifestChunkId = cid, SuperBundleHash = sh, InPatch = inPatch, Key = RStr(r) }); }
        n = r.ReadUInt32();
        for (uint i = 0; i < n; i++) { uint k = r.ReadUInt32(); doc.BundleRefTables.Add(new DocBrt { Key = k, Value = RStr(r) }); }
        return doc;
    }

    static string RStr(BinaryReader r)
    {
        // Zero returns "", the sentinel throws, and any other length is checked against the
        // remaining bytes before reading.
        uint l = r.ReadUInt32();
        if (l == 0) return "";
        if (l == NullString) throw new InvalidDataException("OFMI: null in a non-nullable string field.");
        // GetString decodes the same UTF-8 byte count Str wrote.
        return Encoding.UTF8.GetString(r.ReadBytes(CheckedCount(r, l, 1)));
    }

    static int CheckedCount(BinaryReader r, uint count, int elementSize)
    {
        // Bytes left in the inflated index; the index is a MemoryStream, so Length and Position
        // are always available.
        long left = r.BaseStream.Length - r.BaseStream.Position;
        // Example: 10 bytes left with 8-byte elements allows at most 1, so a count of 2 throws.
        if (count > left / elementSize) throw new InvalidDataException($"OFMI: count {count} exceeds the remaining index data ({left} bytes).");
        // count is at most the remaining bytes of an in-memory array here, so the cast to int
        // cannot go negative.
        return (int)count;
    }

    static string? RNStr(BinaryReader r)
    {
        // Peeks at the prefix; when it is not the sentinel, the position is rewound so RStr reads
        // the same prefix again.
        long p = r.BaseStream.Position;
        if (r.ReadUInt32() == NullString) return null;
        r.BaseStream.Position = p;
        return RStr(r);
    }

    /// <summary>
    /// The length is bounds-checked against the remaining index before the bytes are read.
    /// </summary>
    static byte[] RBlob(BinaryReader r) => r.ReadBytes(CheckedCount(r, r.ReadUInt32(), 1));

    static ulong[] RHashes(BinaryReader r)
    {
        uint n = r.ReadUInt32();
        // Zero hashes share the empty array instead of allocating.
        if (n == 0) return Array.Empty<ulong>();
        // Each hash needs 8 bytes, so the count is checked against remaining bytes divided by 8.
        var h = new ulong[CheckedCount(r, n, sizeof(ulong))];
        for (uint i = 0; i < n; i++) h[i] = r.ReadUInt64();
        return h;
    }

    static void ReadLua(BinaryReader r, List<LuaTarget> into)
    {
        uint n = r.ReadUInt32();
        for (uint i = 0; i < n; i++)
        {
            var t = new LuaTarget { Key = RStr(r) };
            uint sc = r.ReadUInt32();
            for (uint j = 0; j < sc; j++) t.Scripts.Add(RStr(r));
            uint aocs = r.ReadUInt32();
            for (uint j = 0; j < aocs; j++)
            {
                uint ac = r.ReadUInt32();
                // Each argument string has at least a 4-byte prefix, so 4 bytes per element bounds
                // the group size before the list is allocated.
                var group = new List<string>(CheckedCount(r, ac, sizeof(uint)));
                for (uint k = 0; k < ac; k++) group.Add(RStr(r));
                t.Args.Add(group);
            }
            into.Add(t);
        }
    }

    // === FifaMod materialization =====================================================================

    // assemble the FifaMod (resource data, index dictionaries and details) from a decoded document
    internal static FifaMod ToMod(FifaModDocument doc, long dataBase, string? displayPath, bool includeScreenshots)
    {
        // Each entry's FileOffset is dataBase + OffsetDelta: with dataBase 1010 and delta 200 the
        // payload sits at 1210, counted from the same origin as dataBase.
        var ebx = new EbxEntry[doc.Ebx.Count];
        for (int i = 0; i < ebx.Length; i++)
        {
            var d = doc.Ebx[i];
            // BundleRefOnly and BundleAssignmentOnly are not stored separately; they come from the
            // EBX flags.
            ebx[i] = new EbxEntry { Name = d.Name, Flags = d.Flags, BrtNameHash = d.BrtNameHash, BundleRefPath = d.BundleRefPath, ParentBundleRefPath = d.ParentBundleRefPath, BundleRefOnly = d.Flags.HasFlag(EbxFlags.BundleRefOnly), BundleAssignmentOnly = d.Flags.HasFlag(EbxFlags.BundleAssignmentOnly), Data = new ResourceData { Sha1 = d.Sha1, FileOffset = dataBase + d.OffsetDelta, Length = d.Length, OriginalSize = d.OriginalSize, AddedBundleHashes = d.AddedBundleHashes } };
        }
        var res = new ResEntry[doc.Res.Count];
        for (int i = 0; i < res.Length; i++)
        {
            var d = doc.Res[i];
            // Same layout as EBX, with BundleAssignmentOnly taken from the RES flags.
            res[i] = new ResEntry { Name = d.Name, Flags = d.Flags, ResType = d.ResType, ResRid = d.ResRid, ResMeta = d.ResMeta, BundleAssignmentOnly = d.Flags.HasFlag(ResFlags.BundleAssignmentOnly), Data = new ResourceData { Sha1 = d.Sha1, FileOffset = dataBase + d.OffsetDelta, Length = d.Length, OriginalSize = d.OriginalSize, AddedBundleHashes = d.AddedBundleHashes } };
        }
        var chunks = new ChunkEntry[doc.Chunks.Count];
        for (int i = 0; i < chunks.Length; i++)
        {
            var d = doc.Chunks[i];
            // Chunk records store no original size, so OriginalSize is always 0.
            chunks[i] = new ChunkEntry { Id = d.Id, Flags = d.Flags, LogicalOffset = d.LogicalOffset, LogicalSize = d.LogicalSize, H32 = d.H32, LegacyFileName = d.LegacyFileName, LegacyFileNameHash = d.LegacyFileNameHash, SuperBundleHash = d.SuperBundleHash, BundleAssignmentOnly = d.Flags.HasFlag(ChunkFlags.BundleAssignmentOnly), Data = new ResourceData { Sha1 = d.Sha1, FileOffset = dataBase + d.OffsetDelta, Length = d.Length, OriginalSize = 0, AddedBundleHashes = d.AddedBundleHashes } };
        }
        var added = new AddedBundle[doc.AddedBundles.Count];
        for (int i = 0; i < added.Length; i++) added[i] = new AddedBundle { Name = doc.AddedBundles[i].Name, NameHash = doc.AddedBundles[i].NameHash, SuperBundleHash = doc.AddedBundles[i].SuperBundleHash };
        // Keys are compared ignoring case, so two collectors whose keys differ only in case
        // collapse to one, the later one.
        var collectors = new Dictionary<string, CollectorTarget>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in doc.Collectors) collectors[col.Key] = new CollectorTarget { ManifestChunkId = col.ManifestChunkId, InPatch = col.InPatch != 0, SuperBundleHash = col.SuperBundleHash };
        var brt = new Dictionary<uint, string>(doc.BundleRefTables.Count);
        // later table wins for a repeated key
        foreach (var t in doc.BundleRefTables) brt[t.Key] = t.Value;

        // The counts are always filled, even when the lists themselves are not carried over.
        var details = new ModDetails
        {
            Title = doc.Title, Author = doc.Author, MainCategory = doc.MainCategory, SubCategoryId = doc.SubCategoryId,
            CustomCategory = doc.CustomCategory, SecondCustomCategory = doc.SecondCustomCategory, Version = doc.Version,
            Description = doc.Description, WebsiteLink = doc.WebsiteLink, DiscordLink = doc.DiscordLink,
            PatreonLink = doc.PatreonLink, TwitterLink = doc.TwitterLink, YouTubeLink = doc.YouTubeLink,
            InstagramLink = doc.InstagramLink, FacebookLink = doc.FacebookLink, CustomLink = doc.CustomLink,
            Icon = doc.Icon, ScreenshotsCount = (uint)doc.Screenshots.Count,
            LocaleIniFileCount = doc.LocaleIni.Count, InitFsFileCount = doc.InitFs.Count,
            AutorunScriptFileCount = doc.AutorunScripts.Count,
            PlayerLuaTargetCount = doc.PlayerLua.Count, PlayerKitLuaTargetCount = doc.PlayerKitLua.Count,
        };
        // Screenshot bytes are copied only on request, while ScreenshotsCount above always
        // reflects the stored count.
        if (includeScreenshots)
            foreach (var s in doc.Screenshots) details.Screenshots.Add(s);
        // Filename stays "" when no display path is given, rather than calling Path.GetFileName on
        // an empty value.
        return new FifaMod
        {
            FilePath = displayPath ?? "", Filename = string.IsNullOrEmpty(displayPath) ? "" : Path.GetFileName(displayPath),
            GameName = doc.GameName, GameVersion = doc.GameVersion, ModVersion = doc.ModVersion,
            HeaderExtraV2 = doc.HeaderExtraV2, IconExtraV2 = doc.IconExtraV2, DataEndV2 = doc.DataEndV2,
            Details = details,
            AutorunScripts = doc.AutorunScripts.ToList(), PlayerLua = doc.PlayerLua.ToList(), PlayerKitLua = doc.PlayerKitLua.ToList(),
            Ebx = ebx, Res = res, Chunks = chunks, AddedBundles = added, Collectors = collectors, BundleRefTables = brt,
        };
    }
}
