/*
 * Finds the EBXD, EFIX and EBXX chunks of a RIFF EBX file, decodes the EFIX payload into its
 * count-prefixed tables, and can write that payload back or patch import GUIDs in a copy of the
 * file. TryParse walks the chunk list, then reads every EFIX field strictly in sequence through U
 * and ReadU32, which throw on truncation so the catch can turn the failure into an error string;
 * Parse wraps it and throws instead. SerializeEfix writes the same fields in the same order, which
 * is what lets RoundTripsEfix compare byte for byte. The two rewrite methods parse, clone, and
 * overwrite GUIDs at ImportTableOffset plus 32 bytes per record, leaving every other byte as it
 * was.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Assets;

/// <summary>
/// Reader for the EBX EFIX chunk (EBX fixup table).
///
/// Lets a caller locate an existing EFIX, parse it faithfully and re-emit it unchanged,
/// or selectively rewrite the GUIDs inside the import table without disturbing any other byte.
/// </summary>
public sealed class EbxFixup
{
    /// <summary>This file's GUID (binary 16 bytes, same byte order as
    /// <see cref="EbxDocument.FileGuid"/>).</summary>
    public Guid PartitionGuid { get; private set; }

    /// <summary>Type GUIDs listed in the EFIX chunk; instances refer to them by index.</summary>
    public Guid[] TypeGuids { get; private init; } = Array.Empty<Guid>();

    /// <summary>Type signature words, one u32 per entry.</summary>
    public uint[] TypeSignatures { get; private init; } = Array.Empty<uint>();

    /// <summary>
    /// Kept verbatim and not checked against the instance count; EbxReader treats instance indices
    /// below this value as exported.
    /// </summary>
    public uint ExportedCount { get; private init; }

    /// <summary>Arena-relative instance offsets, one per instance.</summary>
    public uint[] InstanceOffsets { get; private init; } = Array.Empty<uint>();

    /// <summary>
    /// Arena-relative tables kept verbatim; only AllOffsetsInRange checks them against ArenaSize,
    /// and SerializeEfix writes them back count-prefixed in this position.
    /// </summary>
    public uint[] PointerOffsets { get; private init; } = Array.Empty<uint>();
    public uint[] ResourceRefOffsets { get; private init; } = Array.Empty<uint>();

    /// <summary>
    /// Instance imports (referenced EBX): (FileGuid, ClassGuid) pairs in 32-byte records.
    /// </summary>
    public (Guid FileGuid, Guid ClassGuid)[] Imports { get; private set; } =
        Array.Empty<(Guid, Guid)>();

    /// <summary>Absolute byte offset of the first import record. In-place rewrites
    /// patch record <c>i</c> at <c>ImportTableOffset + i*32</c> for FileGuid and
    /// <c>ImportTableOffset + i*32 + 16</c> for ClassGuid.</summary>
    public int ImportTableOffset { get; private init; }

    /// <summary>
    /// Also arena-relative and kept verbatim, in the order SerializeEfix must write them.
    /// </summary>
    public uint[] ImportRefOffsets { get; private init; } = Array.Empty<uint>();
    public uint[] ArrayOffsets { get; private init; } = Array.Empty<uint>();

    /// <summary>
    /// Three opaque u32s between the array offsets and the boxed-value offsets, kept verbatim.
    /// </summary>
    public uint RegionWord0 { get; private init; }
    public uint RegionWord1 { get; private init; }
    public uint RegionWord2 { get; private init; }

    public uint[] BoxedValueOffsets { get; private init; } = Array.Empty<uint>();

    /// <summary>Parse position after the last byte read from the EFIX chunk.</summary>
    public int Cursor { get; private init; }

    /// <summary>
    /// TryParse sets fixup before its exact-consumption check, so a caller that got false may still
    /// hold an object, and this is false on it.
    /// </summary>
    public bool ConsumedExactly => Cursor == EfixOffset + EfixSize;

    // ---- Chunk offsets ----

    /// <summary>Absolute offset of the EFIX chunk payload.</summary>
    public int EfixOffset { get; private init; }

    /// <summary>Size field of the EFIX chunk.</summary>
    public int EfixSize { get; private init; }

    /// <summary>Absolute offset of the EBXD chunk payload.</summary>
    public int EbxdOffset { get; private init; }

    /// <summary>Size field of the EBXD chunk.</summary>
    public int EbxdSize { get; private init; }

    /// <summary>Absolute offset of the EBXX chunk payload, or -1 when there is none.</summary>
    public int EbxxOffset { get; private init; }

    /// <summary>Size field of the EBXX chunk.</summary>
    public int EbxxSize { get; private init; }

    /// <summary>
    /// Arena size (EBXD size - 12), the bound of every relative offset
    /// (instances, pointers, resource refs, imports, arrays, boxed values).
    /// </summary>
    public int ArenaSize => EbxdSize - 12;

    /// <summary>True if every relative offset table stays within <see cref="ArenaSize"/>.</summary>
    public bool AllOffsetsInRange()
    {
        // uint against int compares as long, so an arena below zero (EBXD size under 12) fails any
        // non-empty table while empty tables pass; a value equal to the arena size passes.
        bool Ok(uint[] arr, int max)
        {
            foreach (uint v in arr)
                if (v > max) return false;
            return true;
        }
        int arena = ArenaSize;
        return Ok(InstanceOffsets, arena) && Ok(PointerOffsets, arena) && Ok(ResourceRefOffsets, arena)
            && Ok(ImportRefOffsets, arena) && Ok(ArrayOffsets, arena) && Ok(BoxedValueOffsets, arena);
    }

    // ------------------------------------------------------------------
    // Parse
    // ------------------------------------------------------------------

    /// <summary>Throwing companion to <see cref="TryParse"/>.</summary>
    public static EbxFixup Parse(byte[] ebxBytes)
    {
        // Null is rejected here so the caller gets ArgumentNullException rather than TryParse's
        // "missing RIFF header".
        ArgumentNullException.ThrowIfNull(ebxBytes);
        if (!TryParse(ebxBytes, out var fixup, out var err))
            throw new ArgumentException($"not a decodable EBX EFIX: {err}", nameof(ebxBytes));
        // TryParse returned true, so fixup is non-null here.
        return fixup!;
    }

    /// <summary>Non-throwing parse: walks the RIFF chunks for EBXD, EFIX and EBXX, then
    /// reads the EFIX payload and requires it to be consumed exactly.</summary>
    public static bool TryParse(byte[] b, out EbxFixup? fixup, out string? error)
    {
        fixup = null;
        error = null;
        // Twelve bytes is the RIFF header, which is why the chunk walk below starts at offset 12.
        if (b is null || b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
        {
            error = "missing RIFF header";
            return false;
        }

        // -1 marks a chunk not seen; EBXD and EFIX are required below, EBXX may stay -1.
        int ebxdOffset = -1, efixOffset = -1, ebxxOffset = -1;
        int ebxdSize = 0, efixSize = 0, ebxxSize = 0;

        int p = 12;
        while (p + 8 <= b.Length)
        {
            // The tag is read big-endian so the four ASCII bytes compare in file order against the
            // constants; the size is little-endian.
            uint type = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
            int dataOff = p + 8;

            // If a tag repeats, the later chunk overwrites the earlier one.
            if (type == 0x45425844) { ebxdOffset  = dataOff; ebxdSize = (int)size; }      // "EBXD"
            else if (type == 0x45464958) { efixOffset = dataOff; efixSize = (int)size; }  // "EFIX"
            else if (type == 0x45425858) { ebxxOffset = dataOff; ebxxSize = (int)size; }  // "EBXX"

            // Chunks are padded to an even length: a chunk at 12 with size 5 has data at 20 and
            // the next chunk at 25 rounded to 26. dataOff + size is computed in long, so a huge
            // size cannot wrap.
            long next = dataOff + size;
            if ((next & 1) == 1) next++;
            // The walk stops when the next position does not move forward or lies past the buffer;
            // a chunk whose payload overruns is still recorded before the break.
            if (next <= p || next > b.Length) break;
            p = (int)next;
        }

        if (ebxdOffset < 0) { error = "no EBXD chunk"; return false; }
        if (efixOffset < 0) { error = "no EFIX chunk"; return false; }
        // Only EFIX is checked against the file length; EBXD's size is kept as declared.
        if (efixOffset + efixSize > b.Length)
        {
            error = "EFIX chunk overruns file";
            return false;
        }
        // i is the cursor for every EFIX read and end the bound that U and ReadU32 enforce.
        int i = efixOffset;
        int end = efixOffset + efixSize;

        try
        {
            // AsSpan throws if fewer than 16 bytes remain in the buffer, and the catch below turns
            // that into the error text.
            var  partitionGuid = new Guid(b.AsSpan(i, 16));
            i += 16;

            uint classCount = U(b, ref i, end);
            if (i + (long)classCount * 16 > end)
            {
                error = "class count out of range";
                return false;
            }
            var typeGuids   = new Guid[classCount];
            for (int k = 0; k < classCount; k++)
            {
                typeGuids[k] = new Guid(b.AsSpan(i, 16));
                i += 16;
            }

            // ReadU32 checks the count against the remaining bytes before allocating, so a corrupt
            // count fails instead of allocating a huge array.
            uint sigCount = U(b, ref i, end);
            var typeSignatures = ReadU32(b, ref i, end, sigCount);

            uint   exportedCount  = U  (b, ref i, end);
            uint   instanceCount  = U  (b, ref i, end);
            var instanceOffsets   = ReadU32(b, ref i, end, instanceCount);

            uint ptrCount          = U(b, ref i, end);
            var pointerOffsets     = ReadU32(b, ref i, end, ptrCount);

            uint resRefCount       = U(b, ref i, end);
            var resRefOffsets      = ReadU32(b, ref i, end, resRefCount);

            // Imports: Guid FileGuid + Guid ClassGuid per record.
            uint       importCount  = U(b, ref i, end);
            // The bound uses long so count × 32 cannot overflow: with i = 100 and end = 164, two
            // records end at 164 and pass, three reach 196 and fail.
            if (importCount > 4_000_000 || i + (long)importCount * 32 > end)
            {
                error = "import count out of range";
                return false;
            }
            // Absolute file offset recorded before the records are read; the rewrite methods patch
            // the cloned file at exactly this position.
            int importTableOffset   = i;
            var imports             = new (Guid, Guid)[importCount];
            for (int k = 0; k < importCount; k++)
            {
                var fileGuid  = new Guid(b.AsSpan(i, 16)); i += 16;
                var classGuid = new Guid(b.AsSpan(i, 16)); i += 16;
                imports[k] = (fileGuid, classGuid);
            }

            uint impRefCount          = U(b, ref i, end);
            var  impRefOffsets        = ReadU32(b, ref i, end, impRefCount);

            uint arrayCount            = U(b, ref i, end);
            var  arrayOffsets          = ReadU32(b, ref i, end, arrayCount);

            // These three words are read only so SerializeEfix can write them back in the same
            // place.
            uint region0 = U(b, ref i, end);
            uint region1 = U(b, ref i, end);
            uint region2 = U(b, ref i, end);

            uint boxedCount          = U(b, ref i, end);
            var  boxedOffsets        = ReadU32(b, ref i, end, boxedCount);

            // Built before the exact-consumption check, so the false path below still hands back a
            // populated object.
            fixup = new EbxFixup
            {
                EfixOffset          = efixOffset,
                EfixSize            = efixSize,
                EbxdOffset          = ebxdOffset,
                EbxdSize            = ebxdSize,
                EbxxOffset          = ebxxOffset,
                EbxxSize            = ebxxSize,
                PartitionGuid       = partitionGuid,
                TypeGuids           = typeGuids,
                TypeSignatures      = typeSignatures,
                ExportedCount       = exportedCount,
                InstanceOffsets     = instanceOffsets,
                PointerOffsets      = pointerOffsets,
                ResourceRefOffsets  = resRefOffsets,
                Imports             = imports,
                ImportTableOffset   = importTableOffset,
                ImportRefOffsets    = impRefOffsets,
                ArrayOffsets        = arrayOffsets,
                RegionWord0         = region0,
                RegionWord1         = region1,
                RegionWord2         = region2,
                BoxedValueOffsets   = boxedOffsets,
                Cursor              = i,
            };
            // Trailing bytes after the boxed-value table make the parse fail, since SerializeEfix
            // could not reproduce them.
            if (i != end)
            {
                error = $"parse did not consume EFIX exactly (left {end - i} bytes)";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Truncation from U, ReadU32 or AsSpan lands here; fixup stays null because the
            // assignment above was not reached.
            error = ex.Message;
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Serialize
    // ------------------------------------------------------------------

    /// <summary>Re-emit the EFIX chunk payload from this object, in the same layout
    /// the parser walks, so parse→serialize is identity for every well-formed EFIX.</summary>
    public byte[] SerializeEfix()
    {
        // EfixSize is only a capacity hint; the stream grows if the tables are larger.
        using var ms = new MemoryStream(EfixSize);
        var guidBuf  = new byte[16];
        var u32Buf   = new byte[4];

        // TryWriteBytes writes the same 16-byte layout the Guid(span) constructor reads, so GUIDs
        // round-trip unchanged.
        void WGuid(Guid g) { g.TryWriteBytes(guidBuf); ms.Write(guidBuf); }
        void WU   (uint v) { BinaryPrimitives.WriteUInt32LittleEndian(u32Buf, v); ms.Write(u32Buf); }
        // Count then values, mirroring a U call followed by ReadU32 in the parser.
        void WArr (uint[] a) { WU((uint)a.Length); foreach (uint v in a) WU(v); }

        WGuid(PartitionGuid);
        // Type GUIDs cannot go through WArr because their elements are 16 bytes, not u32.
        WU((uint)TypeGuids.Length); foreach (var t in TypeGuids) WGuid(t);
        WArr(TypeSignatures);
        WU(ExportedCount);
        WArr(InstanceOffsets);
        WArr(PointerOffsets);
        WArr(ResourceRefOffsets);
        // Each import is written as 32 bytes, FileGuid first, matching the stride the rewrite
        // methods rely on.
        WU((uint)Imports.Length); foreach (var (fg, ref_) in Imports) { WGuid(fg); WGuid(ref_); }
        WArr(ImportRefOffsets);
        WArr(ArrayOffsets);
        WU(RegionWord0); WU(RegionWord1); WU(RegionWord2);
        WArr(BoxedValueOffsets);

        return ms.ToArray();
    }

    /// <summary>Length and byte equality against the source ebxBytes starting at EfixOffset.</summary>
    public bool RoundTripsEfix(byte[] originalEbxBytes)
    {
        // A 200-byte payload must re-serialize to exactly 200 identical bytes; the length test
        // runs first and short-circuits the comparison.
        var serialized = SerializeEfix();
        return serialized.Length == EfixSize
            && serialized.AsSpan().SequenceEqual(originalEbxBytes.AsSpan(EfixOffset, EfixSize));
    }

    // ------------------------------------------------------------------
    // Targeted rewrites
    // ------------------------------------------------------------------

    /// <summary>In-place rewrite of whole import records.</summary>
    /// <param name="ebxBytes">Original EBX file bytes.</param>
    /// <param name="remap">Key is the original (FileGuid, ClassGuid) pair, value the
    /// replacement pair; both slots of a matching record are patched.</param>
    /// <param name="rewritten">Number of import records that were patched.</param>
    public static byte[] RewriteImports(byte[] ebxBytes,
                                        IReadOnlyDictionary<(Guid FileGuid, Guid ClassGuid),
                                                            (Guid FileGuid, Guid ClassGuid)> remap,
                                        out int rewritten)
    {
        // Parse throws on undecodable input, so no patch is attempted on a file whose EFIX did not
        // parse exactly.
        ArgumentNullException.ThrowIfNull(ebxBytes);
        ArgumentNullException.ThrowIfNull(remap);
        var fixup = Parse(ebxBytes);
        // The input array is never written; all patches go to this clone.
        var patched = (byte[])ebxBytes.Clone();
        int n = 0;
        // With ImportTableOffset 400, record 2 sits at 464, its FileGuid at 464..479 and ClassGuid
        // at 480..495.
        int pos = fixup.ImportTableOffset;
        for (int k = 0; k < fixup.Imports.Length; k++)
        {
            // The key is the whole tuple, so both GUIDs must match; duplicate records that match
            // are each patched and counted.
            if (remap.TryGetValue(fixup.Imports[k], out var repl))
            {
                repl.FileGuid.TryWriteBytes(patched.AsSpan(pos, 16));
                repl.ClassGuid.TryWriteBytes(patched.AsSpan(pos + 16, 16));
                n++;
            }
            // The position advances for every record, matched or not, to stay aligned with the
            // 32-byte stride.
            pos += 32;
        }
        rewritten = n;
        return patched;
    }

    /// <summary>Selective rewrite: replace the FileGuid of every import whose FileGuid matches
    /// a key, leaving its ClassGuid untouched.</summary>
    public static byte[] RewriteImportFileGuids(byte[] ebxBytes,
                                                IReadOnlyDictionary<Guid, Guid> fileGuidRemap,
                                                out int rewritten)
    {
        ArgumentNullException.ThrowIfNull(ebxBytes);
        ArgumentNullException.ThrowIfNull(fileGuidRemap);
        // Same parse-then-clone sequence as RewriteImports, so the input array is never modified.
        var fixup = Parse(ebxBytes);
        var patched = (byte[])ebxBytes.Clone();
        int n = 0;
        int pos = fixup.ImportTableOffset;

        // FileGuid is the first Guid of the pair.
        for (int k = 0; k < fixup.Imports.Length; k++)
        {
            // Only the FileGuid is compared; records sharing a FileGuid are all patched and each
            // one counts.
            if (fileGuidRemap.TryGetValue(fixup.Imports[k].FileGuid, out var repl))
            {
                // Writes just the first 16 bytes of the record, leaving the ClassGuid at pos + 16
                // untouched.
                repl.TryWriteBytes(patched.AsSpan(pos, 16));
                n++;
            }
            pos += 32;
        }
        rewritten = n;
        return patched;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>Read a little-endian u32 at <paramref name="p"/>, advancing p; throws past
    /// <paramref name="end"/>.</summary>
    private static uint U(byte[] b, ref int p, int end)
    {
        // Throwing here lets TryParse's catch report truncation instead of reading past the EFIX
        // payload.
        if (p + 4 > end) throw new IndexOutOfRangeException("EFIX truncated reading u32");
        uint v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
        p += 4;
        return v;
    }

    /// <summary>Read <paramref name="count"/> u32s (count already consumed), advancing p.</summary>
    private static uint[] ReadU32(byte[] b, ref int p, int end, uint count)
    {
        // Count is capped and size-checked in long before allocating: at p = 1000 with end = 1012,
        // a count of 3 fits and 4 throws.
        if (count > 8 * 1_000_000 || p + (long)count * 4 > end)
            throw new IndexOutOfRangeException("EFIX table count out of range");
        var arr = new uint[count];
        for (uint k = 0; k < count; k++)
        {
            arr[k] = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
            p += 4;
        }
        return arr;
    }
}
