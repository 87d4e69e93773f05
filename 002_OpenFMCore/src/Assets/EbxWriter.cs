/*
 * Writes edited field values back onto an original EBX byte image without moving anything, so
 * bytes that were not edited stay identical. Open pairs a document with its source bytes in a weak
 * table, and Write(doc, sdk) looks those bytes up later. Write and WriteVerbose walk the
 * document's properties, while Patch applies explicit instance/field edits. Each path first runs
 * TryFrame to check the container and find the instance offset table, then encodes values through
 * TryEncode into a 16-byte scratch and copies them over the old bytes. Anything that cannot be
 * written is skipped and reported as a note rather than thrown.
 */
using System.Buffers.Binary;
using System.Text;
using System.Runtime.CompilerServices;
using OpenFM.Core.Assets;

namespace OpenFM.Core.Assets;

public static class EbxWriter
{
    // Keep source bytes around keyed by doc, and offer two in-place patch modes:
    //   Write(original, doc, sdk) — in-place field patch of the given original bytes
    //   Write(doc, sdk)           — same, using the bytes remembered by Open(); throws otherwise
    //
    // The editing path is: Open() to get doc + original bytes, mutate,
    // then Write(doc, sdk) or Write(original, mutatedDoc, sdk).
    private static readonly ConditionalWeakTable<EbxDocument, byte[]> s_source = new();

    /// <summary>
    /// Copies the input so later changes to the caller's memory cannot alter the remembered
    /// original. AddOrUpdate replaces bytes already stored for the same document, and the table
    /// holds documents weakly, so an entry goes away once its document is collected.
    /// </summary>
    public static EbxDocument Open(ReadOnlySpan<byte> ebx, EbxTypeSdk sdk)
    {
        byte[] buf = ebx.ToArray();
        var doc = EbxReader.Read(buf, sdk);
        s_source.AddOrUpdate(doc, buf);
        return doc;
    }

    /// Doc-only path. Needs the original bytes remembered by Open(); throws otherwise.
    public static byte[] Write(EbxDocument doc, EbxTypeSdk sdk)
    {
        // Only documents returned by Open have an entry here; a document read any other way ends
        // in the exception.
        if (!s_source.TryGetValue(doc, out var original))
            throw new InvalidOperationException(
                "EbxWriter.Write(doc, sdk) needs the original bytes. Obtain the doc via EbxWriter.Open(bytes, sdk), " +
                "or call Write(original, doc, sdk). A byte-exact full rebuild from a doc alone is not possible " +
                "(type signatures / imports / padding are not retained by the reader).");
        // WriteFromDoc patches its buffer in place, so it gets a clone; the remembered bytes stay
        // the original, and each repeated write of the same document starts from them.
        return WriteFromDoc((byte[])original.Clone(), doc, sdk).Bytes;
    }

    /// <summary>In-place write: start from the original EBX bytes, patch fields in place, emit a valid EBX.</summary>
    public static byte[] Write(ReadOnlySpan<byte> original, EbxDocument doc, EbxTypeSdk sdk)
        => WriteFromDoc(original.ToArray(), doc, sdk).Bytes;

    /// <summary>
    /// Same patching as Write, but it returns the full result so callers can see FieldsWritten, the
    /// skip notes and whether the output is an unmodified copy.
    /// </summary>
    public static EbxWriteResult WriteVerbose(ReadOnlySpan<byte> original, EbxDocument doc, EbxTypeSdk sdk)
        => WriteFromDoc(original.ToArray(), doc, sdk);

    /// Lower-level patch of a source buffer with explicit field edits (arbitrary instance index).
    public static EbxWriteResult Patch(ReadOnlySpan<byte> original, EbxTypeSdk sdk, IReadOnlyList<EbxFieldEdit> edits)
    {
        byte[] buf = original.ToArray();
        var notes = new List<string>();
        if (!TryFrame(buf, out int arena, out uint[] instOffsets, notes)) return new EbxWriteResult { Bytes = buf, Notes = notes, ByteExactCopy = true };
        int written = 0;
        // Sixteen bytes is the widest encoding TryEncode produces (Guid and Sha1), so one scratch
        // buffer serves every edit.
        Span<byte> scratch = stackalloc byte[16];
        foreach (var e in edits)
        {
            if (e.InstanceIndex < 0 || e.InstanceIndex >= instOffsets.Length) { notes.Add($"edit skipped: instance index {e.InstanceIndex} out of range (0..{instOffsets.Length - 1})"); continue; }
            // Position is arena start plus the instance's table offset plus the field offset, e.g.
            // arena 0x40, instance offset 0x20 and field offset 0x8 give 0x68.
            int dst = arena + (int)instOffsets[e.InstanceIndex] + (int)e.Field.Offset;
            var err = TryEncode(e.Field, e.NewValue, scratch, out int w);
            if (err != null) { notes.Add($"edit skipped: {e.Field.Name} ({e.Field.BaseType}) — {err}"); continue; }
            // Offsets above int.MaxValue turn negative in the casts, so dst < 0 rejects them along
            // with writes that would run past the buffer end.
            if (dst < 0 || dst + w > buf.Length) { notes.Add($"edit skipped: {e.Field.Name} — offset 0x{dst:X} out of range"); continue; }
            scratch.Slice(0, w).CopyTo(buf.AsSpan(dst, w));
            written++;
        }
        // Nothing is compared with the existing bytes here, so an edit that writes the same value
        // still counts as written and clears ByteExactCopy.
        return new EbxWriteResult { Bytes = buf, FieldsWritten = written, Notes = notes, ByteExactCopy = written == 0 };
    }

    // ------------------------------------------------------------------
    // core: patch fixed-width primitive fields and strings in place from the doc

    private static EbxWriteResult WriteFromDoc(byte[] buf, EbxDocument doc, EbxTypeSdk sdk)
    {
        var notes = new List<string>();
        // A buffer that fails framing comes back untouched, with the reason in Notes; properties
        // are then located by their absolute ByteOffset.
        if (!TryFrame(buf, out int arena, out uint[] instOffsets, notes)) return new EbxWriteResult { Bytes = buf, Notes = notes, ByteExactCopy = true };

        // Snapshot the source bytes before any in-place edits (string diff vs baseline).
        byte[] baseline = (byte[])buf.Clone();

        // Track which instances come from the main doc list vs nested children.
        var flat = new HashSet<EbxInstance>(doc.Instances);
        var tmp = new byte[16];
        int changed = 0;
        // Walks one instance's properties and recurses into nested structs and list items that are
        // not top-level instances, because the final loop visits those itself. path builds a
        // dotted name such as Stats.Items[2].Speed for notes.
        void PatchInstance(EbxInstance inst, string path)
        {
            foreach (var prop in inst.Properties)
            {
                object? v = prop.Value;
                var bt = prop.Field.BaseType;
                // Recurse into nested structs that aren't in the top-level instance list
                // (those are patched on their own).
                if (v is EbxInstance nested)
                {
                    if (bt == EbxBaseType.Struct && !flat.Contains(nested))
                        PatchInstance(nested, path + prop.Field.Name + ".");
                    continue;
                }
                // Lists are only searched for nested instances; primitive list elements are never
                // written.
                if (v is System.Collections.IList list)
                {
                    int li = 0;
                    foreach (var item in list)
                    {
                        if (item is EbxInstance child && !flat.Contains(child))
                            PatchInstance(child, $"{path}{prop.Field.Name}[{li}].");
                        li++;
                    }
                    continue;
                }

                // ---- STRING FIELDS (String / CString / FileRef) are stored in the
                // EBX arena, referenced by a relative int32 offset. A string of the same
                // or shorter length is rewritten in place; growing the arena is not
                // supported, so longer strings are refused with a note.
                if (IsStringField(bt) && v is string s && prop.ByteOffset >= 0)
                {
                    // ByteOffset points at a 4-byte relative offset, not at the text: an offset
                    // stored at 0x100 holding 0x40 puts the text at 0x140.
                    int prefPos = prop.ByteOffset;
                    if (prefPos + 4 > baseline.Length) continue;
                    // Pointer and old text are read from baseline, so writes made earlier in this
                    // pass cannot change what is measured or compared.
                    int rel = BinaryPrimitives.ReadInt32LittleEndian(baseline.AsSpan(prefPos));
                    if (rel == 0) { notes.Add($"{path}{prop.Field.Name}: cannot set a value on a null string (needs allocation) — skipped"); continue; }
                    int sPos = prefPos + rel;
                    if (sPos < 0 || sPos >= baseline.Length) continue;
                    // origLen counts bytes up to the NUL, or up to the buffer end if no NUL is
                    // found.
                    int origLen = 0; while (sPos + origLen < baseline.Length && baseline[sPos + origLen] != 0) origLen++;
                    // Lengths are compared in UTF-8 bytes, not characters: "é" takes two bytes, so
                    // it replaces a one-letter ASCII string only as growth.
                    var after = Encoding.UTF8.GetBytes(s);
                    if (after.Length == origLen && baseline.AsSpan(sPos, origLen).SequenceEqual(after)) continue; // truly unchanged
                    if (after.Length > origLen)
                    {
                        notes.Add($"{path}{prop.Field.Name}: new string is {after.Length} bytes > original {origLen}; " +
                                  "growing the arena is not supported yet — shorten it or keep the length");
                        continue;
                    }
                    // Shrink (or equal) fits in place: write new bytes + null terminator.
                    if (sPos + after.Length + 1 > buf.Length) continue;
                    after.CopyTo(buf.AsSpan(sPos));
                    buf[sPos + after.Length] = 0;
                    changed++;
                    continue;
                }

                // ---- FIXED-WIDTH PRIMITIVE FIELDS: write in place.
                if (!IsEditablePrimitive(bt) || v is null || v is string || prop.ByteOffset < 0) continue;    // non-editable or index-relative
                var err = TryEncode(prop.Field, v, tmp.AsSpan(), out int bytesWritten);
                if (err != null) { notes.Add(path + prop.Field.Name + ": " + err); continue; }
                int dst = prop.ByteOffset;
                if (dst < 0 || dst + bytesWritten > buf.Length) { notes.Add($"{path}{prop.Field.Name}: offset 0x{dst:X} out of range"); continue; }
                if (tmp.AsSpan(0, bytesWritten).SequenceEqual(baseline.AsSpan(dst, bytesWritten))) continue; // no-op edit — don't claim "written", keep it byte-exact
                tmp.AsSpan(0, bytesWritten).CopyTo(buf.AsSpan(dst, bytesWritten));
                changed++;
            }
        }
        foreach (var inst in doc.Instances) PatchInstance(inst, "");

        // Skipped no-op edits do not count, so ByteExactCopy stays true when every value already
        // matched.
        return new EbxWriteResult { Bytes = buf, FieldsWritten = changed, Notes = notes, ByteExactCopy = changed == 0 };
    }

    // Locate the EBXD arena and the EFIX instance-offset table inside a RIFF/EBX container.
    private static bool TryFrame(byte[] b, out int arena, out uint[] instanceOffsets, List<string> notes)
    {
        arena = 0; instanceOffsets = Array.Empty<uint>();
        if (b.Length < 12 || b[0] != (byte)'R' || b[1] != (byte)'I' || b[2] != (byte)'F' || b[3] != (byte)'F') { notes.Add("not a RIFF/EBX container — returning source unchanged"); return false; }
        int ebxd = -1, efix = -1, efixLen = 0;
        // After the 12-byte RIFF header, each chunk is a 4-byte tag, a 4-byte little-endian length
        // and a payload; the loop needs a whole 8-byte chunk header before it reads.
        for (int pos = 12; pos + 8 <= b.Length; )
        {
            uint fourcc = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(pos));
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + 4));
            int payload = pos + 8;
            // pl clamps the declared length to the bytes actually present, so an oversized EFIX
            // length gives a shorter read range instead of reads past the end.
            int pl = (int)Math.Min(len, (uint)Math.Max(0, b.Length - payload));
            if (fourcc == 0x45425844u) ebxd = payload;
            else if (fourcc == 0x45464958u) { efix = payload; efixLen = pl; }
            // Payloads are padded to even length: a chunk at 12 with length 5 has its payload at
            // 20–24, and the next chunk starts at 26.
            long next = payload + len; if ((next & 1) == 1) next++;
            // A next position that does not move forward or overruns the buffer ends the walk, so
            // a corrupt length cannot cause a loop.
            if (next <= pos || next > b.Length) break;
            pos = (int)next;
        }
        if (ebxd < 0 || efix < 0) { notes.Add("missing EBXD/EFIX chunk — returning source unchanged"); return false; }

        int tp = efix, end = efix + efixLen;
        tp += 16; // skip the 16-byte EFIX preamble
        uint typeCount = ReadU32(b, ref tp, end);
        if (typeCount > 65536) { notes.Add($"insane typeCount {typeCount}"); return false; }
        tp += (int)typeCount * 16;
        uint expt = ReadU32(b, ref tp, end);
        // Export entries are 4 bytes each. The skip is clamped to the whole entries left before
        // end, so a huge count cannot push tp far past the chunk.
        tp += (int)Math.Min(expt, (uint)Math.Max(0, (end - tp) / 4)) * 4;
        _ = ReadU32(b, ref tp, end); // skip unknown
        uint instCount = ReadU32(b, ref tp, end);
        // The cap bounds the array allocated next; a truncated table still fills, with zeros,
        // through ReadU32.
        if (instCount > 262144) { notes.Add($"insane instanceCount {instCount}"); return false; }
        var offs = new uint[(int)instCount];
        for (int i = 0; i < (long)instCount; i++) offs[i] = ReadU32(b, ref tp, end);

        arena = ebxd + 12; // arena starts right after the 12-byte EBXD header
        instanceOffsets = offs;
        return true;
    }

    private static bool IsStringField(EbxBaseType t) => t is EbxBaseType.String or EbxBaseType.CString or EbxBaseType.FileRef;

    // Field types that can be patched in place.
    private static bool IsEditablePrimitive(EbxBaseType t) => t is
        EbxBaseType.Boolean or
        EbxBaseType.Int8 or EbxBaseType.UInt8 or EbxBaseType.Int16 or EbxBaseType.UInt16 or
        EbxBaseType.Int32 or EbxBaseType.UInt32 or EbxBaseType.Enum or EbxBaseType.Int64 or EbxBaseType.UInt64 or
        EbxBaseType.Float32 or EbxBaseType.Float64 or EbxBaseType.ResourceRef or EbxBaseType.TypeRef or
        EbxBaseType.Guid or EbxBaseType.Sha1;

    /// <summary>
    /// Gives the byte count of a value of each type, as TryEncode writes it and as an array
    /// element takes it; anything not listed, such as the 32-bit integers and Enum, takes 4.
    /// </summary>
    internal static int Width(EbxBaseType t) => t switch
    {
        EbxBaseType.Boolean or EbxBaseType.Int8 or EbxBaseType.UInt8 => 1,
        EbxBaseType.Int16 or EbxBaseType.UInt16 => 2,
        EbxBaseType.Guid or EbxBaseType.Sha1 => 16,
        EbxBaseType.Int64 or EbxBaseType.UInt64 or EbxBaseType.ResourceRef or EbxBaseType.TypeRef => 8,
        EbxBaseType.Float64 => 8,
        _ => 4,
    };

    // Produce the exact byte image for a value of a primitive field; returns an error message, or null on success.
    private static string? TryEncode(EbxField f, object? value, Span<byte> dst, out int width)
    {
        var t = f.BaseType; width = 0;
        if (!IsEditablePrimitive(t)) return "not a fixed-width primitive (string/pointer/array/struct edits need arena relocation — unsupported in v1)";
        if (value is null) return "value is null";
        if (value is string) return "value is a reader diagnostic string, not a primitive";
        int w = Width(t);
        // The slice is taken outside the try, so a destination narrower than the width throws
        // instead of becoming a note; both callers pass 16 bytes.
        var d = dst[..w];
        try
        {
            // Convert throws on out-of-range or unconvertible values, e.g. 300 for UInt8 raises
            // OverflowException, and the catch turns that into the returned message with width
            // left at 0.
            switch (t)
            {
                case EbxBaseType.Boolean: d[0] = (byte)(ToBool(value) ? 1 : 0); break;
                case EbxBaseType.Int8: d[0] = (byte)Convert.ToSByte(value); break;
                case EbxBaseType.UInt8: d[0] = Convert.ToByte(value); break;
                case EbxBaseType.Int16: BinaryPrimitives.WriteInt16LittleEndian(d, Convert.ToInt16(value)); break;
                case EbxBaseType.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(d, Convert.ToUInt16(value)); break;
                case EbxBaseType.Int32: BinaryPrimitives.WriteInt32LittleEndian(d, Convert.ToInt32(value)); break;
                case EbxBaseType.Enum: BinaryPrimitives.WriteInt32LittleEndian(d, Convert.ToInt32(value)); break;
                case EbxBaseType.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(d, Convert.ToUInt32(value)); break;
                case EbxBaseType.Int64: BinaryPrimitives.WriteInt64LittleEndian(d, Convert.ToInt64(value)); break;
                case EbxBaseType.UInt64: BinaryPrimitives.WriteUInt64LittleEndian(d, Convert.ToUInt64(value)); break;
                case EbxBaseType.ResourceRef: case EbxBaseType.TypeRef: BinaryPrimitives.WriteUInt64LittleEndian(d, Convert.ToUInt64(value)); break;
                case EbxBaseType.Float64: BinaryPrimitives.WriteDoubleLittleEndian(d, Convert.ToDouble(value)); break; // Float64 field is 8 bytes (double)
                case EbxBaseType.Float32: BinaryPrimitives.WriteSingleLittleEndian(d, Convert.ToSingle(value)); break;   // Float32 field is 4 bytes (float)
                case EbxBaseType.Guid: case EbxBaseType.Sha1:
                    // Only a boxed Guid is accepted here; TryWriteBytes fills the 16 bytes in
                    // Guid's own byte layout.
                    if (value is not Guid g) return "expected Guid, got " + value.GetType().Name;
                    if (!g.TryWriteBytes(d)) return "guid write failed"; break;
                default: return "unhandled primitive";
            }
        }
        catch (Exception ex) { return $"value {value} not convertible to {t}: {ex.GetType().Name}"; }
        width = w; return null;
    }

    /// <summary>
    /// Values other than bool count as true when they convert to a nonzero Int64, e.g. 2 is written
    /// as 1; a failed conversion throws into TryEncode's catch.
    /// </summary>
    private static bool ToBool(object v) => v is bool b ? b : Convert.ToInt64(v) != 0;

    /// <summary>
    /// An out-of-range read returns 0 but still advances p by 4, so later fields keep their
    /// positions and a truncated table reads as zeros instead of throwing.
    /// </summary>
    private static uint ReadU32(byte[] b, ref int p, int end)
    {
        if (p < 0 || p + 4 > end || p + 4 > b.Length) { p += 4; return 0; }
        uint v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)); p += 4; return v;
    }
}
