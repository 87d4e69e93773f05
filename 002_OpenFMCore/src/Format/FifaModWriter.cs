/*
 * Serializes a mod document into its binary layout: a header, then entry tables, then a data
 * section. Write first runs Layout, which hashes every payload and packs the unique ones into a
 * pool, behind the old data section while captured entries still point into it. It then measures the header and tables to settle DataBase before emitting for real.
 * WriteVerbatim instead re-emits the stored tables, gap and data section as they are. All entry
 * points share WriteHeaderAndTables, whose field order and version checks must match the reader
 * exactly. Write and BuildIndexHeader change the document passed to them.
 */
using System.Security.Cryptography;
using OpenFM.Core.IO;

namespace OpenFM.Core.Format;

/// <summary>
/// Serializes a <see cref="FifaModDocument"/> to a .fifamod byte stream, exactly reversing
/// <see cref="FifaModReader"/> (Frosty's FifaModInterface.Write).
///
/// <para>
/// <b>Re-layout vs. verbatim.</b> <see cref="Write"/> does a self-consistent round-trip: it
/// rebuilds the data pool from the document's payloads (deduping identical ones) and regenerates
/// their offsetDelta/length/sha1; captured entries keep theirs and their bytes, so offsets are self-consistent regardless of how
/// the document was produced. <see cref="WriteVerbatim"/> instead reproduces a read document
/// byte-for-byte by keeping its original offsets (and the data section, unchanged).
/// </para>
/// </summary>
public static class FifaModWriter
{
    /// <summary>Verbatim serialize — preserves the document's original layout (.fifamod bytes).</summary>
    public static void WriteVerbatim(FifaModDocument doc, Stream output)
    {
        var w = new FifaBinaryWriter(output);
        // The start position is recorded so the alignment check measures from where this write
        // began rather than from the start of the stream. On a non-seekable stream the check is
        // skipped entirely.
        long start = output.CanSeek ? output.Position : 0;

        WriteHeaderAndTables(w, doc);

        // The gap bytes between the tables and the data are re-emitted so the stored DataBase
        // offset still points at the data section.
        if (doc.PreDataGap.Length > 0) w.WriteBytes(doc.PreDataGap);

        // Alignment: the data section must land at the same position it was read from, i.e.
        // dataBase == (end of header + gap). Because we re-emitted the same tables the position
        // should already match — verify when seekable, and catch a regression early.
        if (output.CanSeek && output.Position - start != doc.DataBase)
        {
            throw new InvalidDataException(
                $"Verbatim write would place the data section at {output.Position - start} but the " +
                $"document's DataBase is {doc.DataBase}; use FifaModWriter.Write (re-layout) instead.");
        }

        w.WriteBytes(doc.DataSection);
    }

    /// <summary>
    /// Self-consistent write: dedupes payloads by sha1, rebuilds the data pool, regenerates
    /// offsets/lengths/hashes, then emits header+tables+pool.
    /// </summary>
    public static void Write(FifaModDocument doc, Stream output)
    {
        // Layout must run before measuring, because it rewrites the offsets and lengths that are
        // stored as variable-length integers, and those change the size of the tables.
        Layout(doc);

        // dataBase = header+table byte length. Serialize into a counter to measure it.
        using (var counter = new MemoryStream())
        {
            WriteHeaderAndTables(new FifaBinaryWriter(counter), doc);
            // DataBase is written as a fixed four-byte field, so changing its value does not
            // change the block length, and one measuring pass is enough. The checked cast throws
            // OverflowException if the length exceeds uint.
            doc.DataBase = checked((uint)counter.Length);
        }
        // The v2 size field holds the whole container's length: tables plus the data pool.
        if (doc.ModVersion >= 2) doc.DataEndV2 = doc.DataBase + (ulong)doc.DataSection.Length;

        var w = new FifaBinaryWriter(output);
        WriteHeaderAndTables(w, doc);
        w.WriteBytes(doc.DataSection);
    }

    /// <summary>Convenience: <paramref name="verbatim"/> selects <see cref="WriteVerbatim"/> vs <see cref="Write"/>.</summary>
    public static byte[] ToBytes(FifaModDocument doc, bool verbatim = false)
    {
        using var ms = new MemoryStream();
        // The default path goes through Write, so it rewrites the document's hashes, offsets,
        // DataSection and DataBase as a side effect.
        if (verbatim) WriteVerbatim(doc, ms); else Write(doc, ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The serialized header+tables block with the final dataBase — i.e. the
    /// bytes the game needs to index a mod WITHOUT writing the payload section.
    /// Serializes the table block, sets DataBase to its length, then serializes again so
    /// the embedded dataBase matches the block's size.
    /// </summary>
    public static byte[] BuildIndexHeader(FifaModDocument doc)
    {
        using var counter = new MemoryStream();
        WriteHeaderAndTables(new FifaBinaryWriter(counter), doc);
        // Here too the length does not depend on the DataBase value written in the first pass,
        // because that field has a fixed width.
        doc.DataBase = checked((uint)counter.Length);

        // Second, authoritative pass with the settled dataBase in place.
        counter.Position = 0;
        // This rewrite starts at position 0 and overwrites the first pass. Only the fixed-width
        // DataBase value differs, so the length is identical and ToArray returns exactly one block
        // with no leftover bytes.
        WriteHeaderAndTables(new FifaBinaryWriter(counter), doc);
        return counter.ToArray();
    }

    /// <summary>
    /// Recompute the offsetDelta/length/sha1 of every entry with a payload by concatenating each unique payload.
    /// Payloads with identical sha1 share one copy in the data pool.
    /// </summary>
    private static void Layout(FifaModDocument doc)
    {
        Dictionary<string, long> seen;
        // The pool buffer's current position is always the offset that the next unique payload
        // will receive. Entries without a payload (those of a captured mod) keep their offsets
        // into the old data section, so while any is left the pool starts with that section and
        // the new payloads follow it.
        var data = new MemoryStream();
        if (doc.Ebx.Concat<DocResourceEntry>(doc.Res).Concat(doc.Chunks).Any(h => h.Payload is null))
            data.Write(doc.DataSection);

        void Place(DocResourceEntry h)
        {
            // Entries without a payload keep their existing Sha1, Length and OffsetDelta; their
            // bytes stay where they were in the old data section at the pool's start.
            if (h.Payload is null) return;

            h.Sha1 = SHA1.HashData(h.Payload);
            h.Length = h.Payload.Length;

            // The hex form of the hash, compared ordinally, is the dedup key. Identical payloads
            // therefore collapse to one copy whatever table they come from.
            string key = Convert.ToHexString(h.Sha1);
            if (seen.TryGetValue(key, out var existing))
            {
                h.OffsetDelta = existing;            // dedup: reference the first copy
                return;
            }

            // Offsets are positions within the pool, not within the file. For example, in a new
            // document a 10-byte payload A, a 20-byte payload B, then A again get offsets 0, 10
            // and 0, and the pool is 30 bytes.
            long offset = data.Position;
            seen[key] = offset;
            h.OffsetDelta = offset;
            data.Write(h.Payload);
        }

        try
        {
            seen = new Dictionary<string, long>(StringComparer.Ordinal);
            // The visiting order is ebx, then res, then chunks, and it fixes the offsets. A res or
            // chunk payload equal to an earlier ebx payload points at the ebx copy.
            foreach (var e in doc.Ebx) Place(e);
            foreach (var rs in doc.Res) Place(rs);
            foreach (var c in doc.Chunks) Place(c);

            doc.DataSection = data.ToArray();
        }
        finally { data.Dispose(); }
    }

    private static void WriteHeaderAndTables(FifaBinaryWriter w, FifaModDocument doc)
    {
        var dataVersion = doc.ResolvedDataVersion;

        // ---------------- header ----------------
        w.WriteUInt32LittleEndian(1297368390u);
        w.WriteByte(doc.ModVersion);
        w.WriteLengthPrefixedString(doc.GameName);
        w.WriteUInt24LittleEndian(doc.GameVersion);

        // Fields guarded by ModVersion >= 2 are simply absent in version 1 files. The reader
        // relies on the same test to stay aligned.
        if (doc.ModVersion >= 2) w.WriteUInt32LittleEndian(doc.HeaderExtraV2);

        w.WriteLengthPrefixedString(doc.Title);
        w.WriteLengthPrefixedString(doc.Author);
        w.WriteByte((byte)doc.MainCategory);
        w.WriteByte(doc.SubCategoryId);
        w.WriteLengthPrefixedString(doc.CustomCategory);
        w.WriteLengthPrefixedString(doc.SecondCustomCategory);
        w.WriteLengthPrefixedString(doc.Version);
        w.WriteLengthPrefixedString(doc.Description);
        w.WriteLengthPrefixedString(doc.WebsiteLink);
        w.WriteLengthPrefixedString(doc.DiscordLink);
        w.WriteLengthPrefixedString(doc.PatreonLink);
        w.WriteLengthPrefixedString(doc.TwitterLink);
        w.WriteLengthPrefixedString(doc.YouTubeLink);
        w.WriteLengthPrefixedString(doc.InstagramLink);
        w.WriteLengthPrefixedString(doc.FacebookLink);
        w.WriteLengthPrefixedString(doc.CustomLink);

        w.Write7BitEncodedInt(doc.Icon.Length);
        w.WriteBytes(doc.Icon);

        // The extra icon bytes are written only for version 2 with a non-empty icon, so an empty
        // icon contributes just a zero length.
        if (doc.ModVersion >= 2 && doc.Icon.Length > 0)
            w.WriteBytes(doc.IconExtraV2);

        w.Write7BitEncodedInt(doc.Screenshots.Count);
        foreach (var shot in doc.Screenshots)
        {
            w.Write7BitEncodedInt(shot.Length);
            w.WriteBytes(shot);
        }

        w.Write7BitEncodedInt(doc.LocaleIni.Count);
        foreach (var loc in doc.LocaleIni)
        {
            w.WriteLengthPrefixedString(loc.Description);
            w.WriteLengthPrefixedString(loc.Contents);
        }

        w.Write7BitEncodedInt(doc.InitFs.Count);
        foreach (var script in doc.InitFs)
        {
            w.WriteLengthPrefixedString(script.Name);
            w.Write7BitEncodedInt(script.Bytes.Length);
            w.WriteBytes(script.Bytes);
        }

        // Version 2 writes autorun scripts followed by a single Lua block. Version 1 writes no
        // autorun scripts and two Lua blocks, so PlayerKitLua is never written for version 2.
        if (doc.ModVersion >= 2)
        {
            w.Write7BitEncodedInt(doc.AutorunScripts.Count);
            foreach (var script in doc.AutorunScripts)
            {
                w.WriteLengthPrefixedString(script.FileName);
                w.Write7BitEncodedInt(script.Bytes.Length);
                w.WriteBytes(script.Bytes);
            }

            WriteLuaBlock(w, doc.PlayerLua, doc.ModVersion);
        }
        else
        {
            WriteLuaBlock(w, doc.PlayerLua, doc.ModVersion);
            WriteLuaBlock(w, doc.PlayerKitLua, doc.ModVersion);
        }

        // This fixed-width field is the one Write and BuildIndexHeader set after measuring.
        w.WriteUInt32LittleEndian(doc.DataBase);

        if (doc.ModVersion >= 2) w.WriteUInt64LittleEndian(doc.DataEndV2);

        // ---------------- contents ----------------
        w.WriteUInt24LittleEndian((uint)doc.AddedBundles.Count);
        foreach (var bundle in doc.AddedBundles)
        {
            w.WriteLengthPrefixedString(bundle.Name);
            w.WriteUInt64LittleEndian(bundle.NameHash);
            w.WriteUInt32LittleEndian(bundle.SuperBundleHash);
        }

        w.WriteUInt24LittleEndian((uint)doc.Ebx.Count);
        foreach (var e in doc.Ebx)
        {
            w.WriteLengthPrefixedString(e.Name);
            w.WriteByte((byte)e.Flags);
            w.WriteSha1(e.Sha1);
            // Offset and length are variable-length integers, so the table size depends on their
            // values. This is why Layout has to run before DataBase is measured.
            w.Write7BitEncodedLong(e.OffsetDelta);
            w.Write7BitEncodedInt(e.Length);
            w.Write7BitEncodedInt((int)e.OriginalSize);

            // The flags byte is already written, so the reader can tell whether these optional
            // fields follow. A null path is written as an empty string to keep the field present.
            if (e.Flags.HasFlag(EbxFlags.AddToBundleRefTable))
            {
                w.WriteUInt32LittleEndian(e.BrtNameHash);
                w.WriteLengthPrefixedString(e.BundleRefPath ?? "");

                if (e.Flags.HasFlag(EbxFlags.HasParentBundleRef))
                    w.WriteLengthPrefixedString(e.ParentBundleRefPath ?? "");
            }

            WriteAddedBundleHashes(w, e.Flags.HasFlag(EbxFlags.HasAddedBundles), e.AddedBundleHashes);
        }

        w.WriteUInt24LittleEndian((uint)doc.Res.Count);
        foreach (var rs in doc.Res)
        {
            w.WriteLengthPrefixedString(rs.Name);
            w.WriteByte((byte)rs.Flags);
            w.WriteSha1(rs.Sha1);
            w.Write7BitEncodedLong(rs.OffsetDelta);
            w.Write7BitEncodedInt(rs.Length);
            w.Write7BitEncodedInt((int)rs.OriginalSize);

            // Res entries always carry the addedBundles list (count 0 = absent).
            WriteAddedBundleHashes(w, true, rs.AddedBundleHashes ?? Array.Empty<ulong>());

            // Version 1 always writes ResType and ResRid. Version 2 writes them only when at least
            // one added bundle hash exists, and a null array counts as zero.
            if (doc.ModVersion < 2 || (rs.AddedBundleHashes?.Length ?? 0) > 0)
            {
                w.WriteUInt32LittleEndian(rs.ResType);
                w.WriteUInt64LittleEndian(rs.ResRid);
            }

            // The check runs before the write, so a valid entry always occupies exactly 16 meta
            // bytes.
            if (rs.ResMeta.Length != 16) throw new InvalidDataException("ResMeta must be 16 bytes.");
            w.WriteBytes(rs.ResMeta);
        }

        w.WriteUInt24LittleEndian((uint)doc.Chunks.Count);
        foreach (var chunk in doc.Chunks)
        {
            w.WriteGuid(chunk.Id);
            w.WriteSha1(chunk.Sha1);
            w.WriteUInt16LittleEndian((ushort)chunk.Flags);
            w.Write7BitEncodedLong(chunk.OffsetDelta);
            w.Write7BitEncodedInt(chunk.Length);

            if (chunk.Flags.HasFlag(ChunkFlags.HasLogicalOffset)) w.Write7BitEncodedInt((int)chunk.LogicalOffset);
            if (chunk.Flags.HasFlag(ChunkFlags.HasLogicalSize)) w.Write7BitEncodedInt((int)chunk.LogicalSize);

            if (chunk.Flags.HasFlag(ChunkFlags.HasH32))
            {
                // Older data versions store a four-byte value taken from the low 32 bits. For
                // example, an H32 of 0x100000005 is written as 5. Newer versions store all eight
                // bytes.
                if (!FifaModReader.H32Is64Bit(dataVersion))
                    w.WriteInt32LittleEndian(unchecked((int)chunk.H32));
                else
                    w.WriteUInt64LittleEndian(chunk.H32);
            }

            if (chunk.Flags.HasFlag(ChunkFlags.IsLegacy))
            {
                w.WriteUInt64LittleEndian(chunk.LegacyFileNameHash);
                w.WriteLengthPrefixedString(chunk.LegacyFileName ?? "");
            }

            WriteAddedBundleHashes(w, chunk.Flags.HasFlag(ChunkFlags.HasAddedBundles), chunk.AddedBundleHashes);

            if (chunk.Flags.HasFlag(ChunkFlags.AddToSuperBundle)) w.WriteUInt32LittleEndian(chunk.SuperBundleHash);
        }

        w.Write7BitEncodedInt(doc.Collectors.Count);
        foreach (var collector in doc.Collectors)
        {
            w.WriteLengthPrefixedString(collector.Key);
            w.WriteGuid(collector.ManifestChunkId);
            w.WriteByte(collector.InPatch);
            w.WriteUInt32LittleEndian(collector.SuperBundleHash);
        }

        w.Write7BitEncodedInt(doc.BundleRefTables.Count);
        foreach (var kv in doc.BundleRefTables)
        {
            w.WriteUInt32LittleEndian(kv.Key);
            w.WriteLengthPrefixedString(kv.Value);
        }
    }

    /// <summary>
    /// Writes a target count, then each target's key and script count. Each script is written as a
    /// string, and in version 2 it is followed by its argument list.
    /// </summary>
    private static void WriteLuaBlock(FifaBinaryWriter w, List<LuaTarget> targets, byte modVersion)
    {
        w.Write7BitEncodedInt(targets.Count);
        foreach (var t in targets)
        {
            w.WriteLengthPrefixedString(t.Key);
            w.Write7BitEncodedInt(t.Scripts.Count);
            for (int i = 0; i < t.Scripts.Count; i++)
            {
                w.WriteLengthPrefixedString(t.Scripts[i]);

                if (modVersion >= 2)
                {
                    // Argument lists are matched to scripts by index, and missing ones are written
                    // as a zero count. With three scripts and one argument list, scripts two and
                    // three each get count 0.
                    var args = i < t.Args.Count ? t.Args[i] : new List<string>();
                    w.Write7BitEncodedInt(args.Count);
                    foreach (var a in args) w.WriteLengthPrefixedString(a);
                }
            }
        }
    }

    /// <summary>
    /// When the flag is absent nothing is written, not even a zero count. The reader must use the
    /// same flag to know whether the list follows.
    /// </summary>
    private static void WriteAddedBundleHashes(FifaBinaryWriter w, bool present, ulong[] hashes)
    {
        if (!present) return;
        w.Write7BitEncodedInt(hashes.Length);
        foreach (var h in hashes) w.WriteUInt64LittleEndian(h);
    }
}
