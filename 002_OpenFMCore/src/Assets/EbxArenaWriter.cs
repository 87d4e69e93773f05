/*
 * Rewrites a string or a primitive array inside the EBXD chunk of a RIFF/EBX buffer. It appends a
 * fresh block to the end of that chunk's payload and repoints the property's 4-byte relative
 * offset word at it, leaving the old bytes in place but unreferenced. Both entry points first find
 * the arena with Frame.Parse on the original bytes, then split the file into chunk copies with
 * RiffChunks.Parse. They swap in a grown EBXD payload (array appends also patch EBXX in place) and
 * rebuild the file with RiffChunks.Emit. A payload index is an arena offset plus 12, because the
 * arena starts 12 bytes into the EBXD payload.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

/// <summary>
/// Arena-relocate writer: grows in-arena data (strings, primitive array payloads) by
/// appending a new block at the end of the EBXD payload and repointing the property's
/// relative offset word at it. The original block is left in place.
///
/// Writer modes:
///  - `SetString`: no-op when the content is unchanged; otherwise the new UTF-8 bytes
///    + NUL are appended (after padding the payload to 4) and the string's offset word
///    is rewritten relative to the property.
///  - `AppendArrayElement`: appends `[count][old elements][new element]` (after padding
///    the payload to 4), repoints the array's offset word at the new data and patches
///    the matching EBXX entry when one exists.
///
/// The RIFF container is rebuilt with updated chunk and file sizes.
/// </summary>
public static class EbxArenaWriter
{
    /// <param name="originalEbxBytes">Full RIFF buffer returned by EbxReader.LastBuffer.</param>
    /// <param name="doc">Document parsed from those same bytes.</param>
    /// <param name="sdk">SDK the document was parsed against.</param>
    /// <param name="stringProp">A property from any instance of <paramref name="doc"/>, currently a string (String/CString/FileRef).</param>
    /// <param name="newValue">New UTF-8 string content.</param>
    /// <returns>New file bytes; a copy of the original when the value is unchanged, otherwise the string is relocated to the arena end.</returns>
    public static byte[] SetString(byte[] originalEbxBytes, EbxDocument doc, EbxTypeSdk sdk, EbxProperty stringProp, string newValue)
        => SetStringVerbose(originalEbxBytes, doc, sdk, stringProp, newValue).Bytes;

    public static EbxArenaResult SetStringVerbose(byte[] originalEbxBytes, EbxDocument doc, EbxTypeSdk sdk, EbxProperty stringProp, string newValue)
    {
        var notes = new List<string>();
        if (!IsStringField(stringProp.Field.BaseType))
            throw new ArgumentException($"field {stringProp.Field.Name} is {stringProp.Field.BaseType}, not a string");
        if (stringProp.ByteOffset < 0)
            throw new ArgumentException("string property has no byte offset (was it read from a real buffer?)");

        var f = Frame.Parse(originalEbxBytes) ?? throw new InvalidOperationException("not a RIFF/EBX container with EBXD chunk");
        int prop = stringProp.ByteOffset;
        // The stored word is relative to the property itself, so target is an absolute file
        // position; a zero word marks a null string.
        int off = BinaryPrimitives.ReadInt32LittleEndian(originalEbxBytes.AsSpan(prop));
        int arenaOff = prop - f.Arena;
        int target = prop + off;

        // old bytes length (to detect a no-op)
        int oldLen = 0;
        // The old length is the run of bytes up to the first NUL, or to the buffer end if none
        // appears; a null string or an out-of-range target leaves it at 0.
        if (off != 0 && target >= 0 && target < originalEbxBytes.Length)
            while (target + oldLen < originalEbxBytes.Length && originalEbxBytes[target + oldLen] != 0) oldLen++;

        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(newValue);
        // Only an existing string with identical bytes returns early; a null string always
        // relocates, even when the new value is empty, and then points at a lone NUL.
        if (off != 0 && utf8.Length == oldLen && originalEbxBytes.AsSpan(target, oldLen).SequenceEqual(utf8))
            return new() { Bytes = (byte[])originalEbxBytes.Clone(), Mode = "no-op", ArenaDelta = 0, Fixups = 0, Notes = notes };

        // work directly on the EBXD chunk payload; rebuild the container at emit time
        var chunks = RiffChunks.Parse(originalEbxBytes);
        RiffChunk ebxd = chunks.First(c => c.Id == "EBXD");
        byte[] a = ebxd.Payload;
        // origPayload is the arena length, and since the arena starts 12 bytes in, padding it to 4
        // also aligns the payload index. Example: a 0x10D-byte payload gives arena length 0x101,
        // pad 3 and newStart 0x104.
        int origPayload = a.Length - 12;
        int pad = (4 - (origPayload & 3)) & 3;
        int newStart = origPayload + pad;

        var na = new byte[a.Length + pad + utf8.Length + 1];
        a.CopyTo(na, 0);
        Array.Copy(utf8, 0, na, a.Length + pad, utf8.Length);
        na[a.Length + pad + utf8.Length] = 0;

        // the offset word is relative to the property itself
        int newOff = newStart - arenaOff;
        // Example: with the property at arena offset 0x40 and newStart 0x104 the word becomes
        // 0xC4; it is written into the new payload, not the original buffer.
        BinaryPrimitives.WriteInt32LittleEndian(na.AsSpan(arenaOff + 12), newOff);
        ebxd.Payload = na;

        byte[] file = RiffChunks.Emit(chunks, originalEbxBytes);
        // Any new length not greater than the old one, equal included, is labelled
        // shrink-relocate.
        string mode = off == 0 ? "set-relocate(null)" : utf8.Length > oldLen ? "grow-relocate" : "shrink-relocate";
        return new()
        {
            Bytes = file,
            Mode = mode,
            ArenaDelta = na.Length - a.Length,
            Fixups = 1,
            Notes = notes
        };
    }

    /// <param name="originalEbxBytes">Original buffer.</param>
    /// <param name="doc">Parsed document.</param>
    /// <param name="sdk">SDK.</param>
    /// <param name="arrayProp">A property with Field.BaseType == Array whose Value is a List; newElement is appended.</param>
    /// <param name="newElement">C# value to append, matching the array's element type.</param>
    /// <returns>New file bytes with the array relocated to the arena end (count word written little-endian before the data).</returns>
    public static byte[] AppendArrayElement(byte[] originalEbxBytes, EbxDocument doc, EbxTypeSdk sdk, EbxProperty arrayProp, object newElement)
        => AppendArrayElementVerbose(originalEbxBytes, doc, sdk, arrayProp, newElement).Bytes;

    /// <summary>
    /// Copies the whole array into a new block with one extra element; the result counts two
    /// fixups (count and offset word), plus two more when an EBXX entry was rewritten.
    /// </summary>
    public static EbxArenaResult AppendArrayElementVerbose(byte[] originalEbxBytes, EbxDocument doc, EbxTypeSdk sdk, EbxProperty arrayProp, object newElement)
    {
        var notes = new List<string>();
        if (arrayProp.Field.BaseType != EbxBaseType.Array)
            throw new ArgumentException($"field {arrayProp.Field.Name} is {arrayProp.Field.BaseType}, not an array");
        if (arrayProp.ByteOffset < 0)
            throw new ArgumentException("array property has no byte offset");

        var list = arrayProp.Value as System.Collections.IList
            ?? throw new ArgumentException("array property value is not a list (unresolved/diagnostic array)");
        // The element type is the last dotted segment of RefType looked up in the SDK; when
        // RefType is empty or the lookup fails, elements are treated as Int32.
        EbxBaseType elemType = EbxBaseType.Int32;
        if (!string.IsNullOrEmpty(arrayProp.Field.RefType))
        {
            var rt = arrayProp.Field.RefType!;
            var et = sdk.ByName(rt[(rt.LastIndexOf('.') + 1)..]);
            if (et != null) elemType = et.BaseType;
        }
        if (elemType is EbxBaseType.Array or EbxBaseType.Pointer or EbxBaseType.Struct)
            throw new NotSupportedException($"array element base {elemType} is not primitive (struct/pointer arrays need element-internal relocation)");

        var f = Frame.Parse(originalEbxBytes)!;
        int prop = arrayProp.ByteOffset;
        int arenaOff = prop - f.Arena;
        int off = BinaryPrimitives.ReadInt32LittleEndian(originalEbxBytes.AsSpan(prop));
        if (off == 0 && list.Count == 0)
            throw new NotSupportedException("appending to a null/empty array (no allocation) is not supported yet");

        // Unlike SetString's target, this one is arena-relative: it is both the source of the
        // copied elements (payload index 12 + target) and the key searched for in EBXX.
        int target = prop + off - f.Arena;
        // current count comes from the parsed list
        int count1 = list.Count;

        var chunks = RiffChunks.Parse(originalEbxBytes);
        RiffChunk ebxd = chunks.First(c => c.Id == "EBXD")!;
        byte[] a = ebxd.Payload;
        int origPayload = a.Length - 12;
        // RELOCATE: block = [4B count][old elements][new element], appended after padding to 4.
        int pad = (4 - (origPayload & 3)) & 3;
        // The count word goes at arena offset origPayload + pad, and the offset word points 4
        // bytes later at the data. Example: 3 elements, arena length 0x200, pad 0 gives count 4 at
        // 0x200, data at 0x204 and the new element at 0x210, and EBXD grows by 20 bytes for Int32.
        int newDataOff = origPayload + pad + 4;
        int newCount = count1 + 1;
        int width = EbxWriter.Width(elemType);
        int oldBytes = count1 * width;
        var na = new byte[a.Length + pad + 4 + oldBytes + width];
        a.CopyTo(na, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(na.AsSpan(a.Length + pad), (uint)newCount);
        Array.Copy(a, 12 + target, na, a.Length + pad + 4, oldBytes);
        EncodePrimitive(elemType, newElement, na.AsSpan(a.Length + pad + 4 + oldBytes, width));
        int newOff = newDataOff - arenaOff;
        BinaryPrimitives.WriteInt32LittleEndian(na.AsSpan(arenaOff + 12), newOff);
        ebxd.Payload = na;

        int fix = 2;
        var ebxx = chunks.FirstOrDefault(c => c.Id == "EBXX");
        // EBXX is patched in place on its chunk copy, so Emit writes the change. If EBXX exists
        // but has no entry keyed by the old data offset, only a note is added and fixups stay 2;
        // with no EBXX chunk, nothing is noted.
        if (ebxx is not null
            && !UpdateEbxxEntry(ebxx.Payload, (uint)target, (uint)newDataOff, (uint)newCount))
        {
            notes.Add($"EBXX had no entry for old array offset 0x{target:X}; count comes from the inline word (still valid)");
        }
        else if (ebxx is not null) fix += 2;
        byte[] file = RiffChunks.Emit(chunks, originalEbxBytes);
        return new() { Bytes = file, Mode = "array-append-relocate", ArenaDelta = na.Length - a.Length, Fixups = fix, Notes = notes };
    }

    static bool IsStringField(EbxBaseType t) =>
        t is EbxBaseType.String or EbxBaseType.CString or EbxBaseType.FileRef;

    /// <summary>
    /// Writes the element's little-endian bytes through Convert, which throws for values it
    /// cannot convert or that are out of range; Enum and any unlisted base type share the Int32
    /// path.
    /// </summary>
    static void EncodePrimitive(EbxBaseType t, object v, Span<byte> dst)
    {
        switch (t)
        {
            case EbxBaseType.Boolean: dst[0] = (byte)(Convert.ToBoolean(v) ? 1 : 0); break;
            case EbxBaseType.Int8: dst[0] = (byte)Convert.ToSByte(v); break;
            case EbxBaseType.UInt8: dst[0] = Convert.ToByte(v); break;
            case EbxBaseType.Int16: BinaryPrimitives.WriteInt16LittleEndian(dst, Convert.ToInt16(v)); break;
            case EbxBaseType.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(dst, Convert.ToUInt16(v)); break;
            case EbxBaseType.Int64: BinaryPrimitives.WriteInt64LittleEndian(dst, Convert.ToInt64(v)); break;
            case EbxBaseType.UInt64: case EbxBaseType.ResourceRef: case EbxBaseType.TypeRef: BinaryPrimitives.WriteUInt64LittleEndian(dst, Convert.ToUInt64(v)); break;
            case EbxBaseType.Float64: BinaryPrimitives.WriteDoubleLittleEndian(dst, Convert.ToDouble(v)); break;
            case EbxBaseType.Guid: case EbxBaseType.Sha1: ((Guid)v).TryWriteBytes(dst); break;
            case EbxBaseType.Float32: BinaryPrimitives.WriteSingleLittleEndian(dst, Convert.ToSingle(v)); break;
            case EbxBaseType.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(dst, Convert.ToUInt32(v)); break;
            case EbxBaseType.Int32:
            case EbxBaseType.Enum:
            default: BinaryPrimitives.WriteInt32LittleEndian(dst, Convert.ToInt32(v)); break;
        }
    }

    /// <summary>
    /// Finds the EBXX entry whose first word equals <paramref name="oldOff"/> and rewrites
    /// its (offset, count) pair. EBXX payload: an 8-byte header whose first word is the
    /// entry count, then 16-byte entries.
    /// </summary>
    static bool UpdateEbxxEntry(byte[] ebxxPayload, uint oldOff, uint newOff, uint newCount)
    {
        // A payload shorter than the header has no entries. The loop stops at the header's count
        // or at the last whole 16-byte entry, whichever comes first; only the first match is
        // rewritten, and the entry's other 8 bytes are left as they were.
        if (ebxxPayload.Length < 8) return false;
        uint expCount = BinaryPrimitives.ReadUInt32LittleEndian(ebxxPayload);
        for (int p = 8, i = 0; i < expCount && p + 16 <= ebxxPayload.Length; i++, p += 16)
        {
            uint off = BinaryPrimitives.ReadUInt32LittleEndian(ebxxPayload.AsSpan(p));
            if (off != oldOff) continue;
            BinaryPrimitives.WriteUInt32LittleEndian(ebxxPayload.AsSpan(p), newOff);
            BinaryPrimitives.WriteUInt32LittleEndian(ebxxPayload.AsSpan(p + 4), newCount);
            return true;
        }
        return false;
    }

    /// <summary>RIFF container view: where the EBXD chunk's payload starts → the data arena starts 12 bytes in.</summary>
    sealed class Frame
    {
        public int Arena;
        /// <summary>
        /// Walks chunk headers from byte 12, reading each id big-endian so its ASCII letters
        /// compare as one number, and the first EBXD found wins. An odd chunk end is rounded up to
        /// keep chunks on even offsets, and the walk stops when the next offset fails to advance or
        /// passes the buffer end.
        /// </summary>
        public static Frame? Parse(byte[] b)
        {
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                uint id = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
                uint sz = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
                int payload = p + 8;
                if (id == 0x45425844) /* 'EBXD' */
                    return new Frame { Arena = payload + 12 };
                long next = payload + sz;
                if ((next & 1) == 1) next++;
                if (next <= p || next > b.Length) break;
                p = (int)next;
            }
            return null;
        }
    }

    sealed class RiffChunk
    {
        public required string Id { get; init; }
        public required byte[] Payload { get; set; }
    }
    static class RiffChunks
    {
        /// <summary>
        /// Same walk as Frame.Parse, but every chunk is copied out; a chunk whose declared size
        /// runs past the buffer is kept, truncated to the bytes present, and the walk then stops.
        /// </summary>
        public static List<RiffChunk> Parse(byte[] b)
        {
            var chunks = new List<RiffChunk>();
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                uint sz = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
                int payload = p + 8;
                int copy = (int)Math.Min(sz, (uint)Math.Max(0, b.Length - payload));
                chunks.Add(new()
                {
                    Id = id,
                    Payload = b.AsSpan(payload, copy).ToArray()
                });
                long next = payload + sz;
                if ((next & 1) == 1) next++;
                if (next <= p || next > b.Length) break;
                p = (int)next;
            }
            return chunks;
        }
        public static byte[] Emit(List<RiffChunk> chunks, byte[] orig)
        {
            using var ms = new MemoryStream();
            // The header is the original RIFF tag, a size placeholder, and the original form type
            // from bytes 8 to 11.
            ms.Write(orig, 0, 4); ms.Write(new byte[4]); ms.Write(orig, 8, 4);
            Span<byte> h = stackalloc byte[8];
            foreach (var c in chunks)
            {
                h.Clear();
                System.Text.Encoding.ASCII.GetBytes(c.Id).CopyTo(h);
                BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)c.Payload.Length);
                ms.Write(h);
                ms.Write(c.Payload);
                if ((c.Payload.Length & 1) == 1) ms.WriteByte(0);
            }
            byte[] f = ms.ToArray();
            // The RIFF size excludes the 8-byte tag and size field.
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(4), (uint)(f.Length - 8));
            return f;
        }
    }
}
