/*
 * Decodes EBX bytes into an EbxDocument without ever throwing: Read copies the input and turns any
 * exception from ReadCore into a diagnostic and a placeholder document. ReadCore finds the chunks,
 * reads the EFIX header and instance offsets leniently, and loads optional array counts from EBXX.
 * It then makes two passes: the first creates every instance with its resolved type and indexes it
 * by arena offset, and the second decodes the fields, so pointers can resolve to instances that
 * come later. ReadFields and ReadValue walk a type's fields by offset, recursing through arrays,
 * structs and pointers with one shared Ctx. Damaged data becomes placeholder strings or
 * diagnostics rather than a failure.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>
/// One decoded EBX object, bound to its SDK type. <see cref="Properties"/> is ordered by
/// the type's field order.
/// </summary>
public sealed class EbxInstance
{
    public required EbxType Type   { get; init; }

    /// <summary>The instance's guid, read from the 16 bytes before an exported instance;
    /// default for non-exported instances.</summary>
    public Guid    InstanceGuid    { get; init; }

    /// <summary>True for exported (top-level) instances; false for referenced-only ones.</summary>
    public bool    IsExported      { get; init; }

    /// <summary>The decoded fields, same order+cardinality as <c>Type.Fields</c>.</summary>
    public List<EbxProperty> Properties { get; } = [];
    /// <summary>
    /// Gives the type name and field count.
    /// </summary>
    public override string ToString() => $"{Type.Name} ({Properties.Count} props)";
}

/// <summary>One decoded field.</summary>
public sealed class EbxProperty
{
    public required EbxField Field { get; init; }
    /// <summary>Decoded value: int/uint/long/ulong/float/double/bool/byte/sbyte/short/ushort,
    /// <see cref="Guid"/> (Guid/Sha1), ulong (ResourceRef/TypeRef), int (Enum), string,
    /// <see cref="EbxInstance"/> (pointer into the file or inline struct),
    /// <see cref="List{T}"/> (Array), a placeholder string for undecodable data, or null for a
    /// null pointer/string.</summary>
    public object? Value { get; set; }

    /// <summary>Absolute offset of this field's bytes in the EBX buffer.</summary>
    public int ByteOffset { get; init; } = -1;
    public override string ToString() => $"{Field.Name} = {Value}";
}

/// <summary>A decoded EBX document: the root instance (first instance), every instance in
/// EFIX order, and reader diagnostics.</summary>
public sealed class EbxDocument
{
    /// <summary>The file guid from the EFIX chunk.</summary>
    public Guid FileGuid { get; init; }
    /// <summary>
    /// Instances[0] when any exist, otherwise an unknown-typed placeholder.
    /// </summary>
    public required EbxInstance Root { get; init; }
    public required IReadOnlyList<EbxInstance> Instances { get; init; }

    /// <summary>True if the root instance's type resolved against the SDK.</summary>
    public bool RootTypeResolved { get; init; }
    /// <summary>
    /// Collected in order during decoding; a document can be returned with a root and still carry
    /// entries here.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = [];
}

/// <summary>
/// Decodes EBX (.ebx) bytes using an <see cref="EbxTypeSdk"/>.
///
/// Layout: RIFF header (12 bytes) followed by chunks. "EFIX" holds [GUID fileGuid][u32 typeCount]
/// [typeCount×GUID][u32 sigCount][sigCount×u32][u32 exportedCount][u32 totalCount]
/// [totalCount×u32 instanceOffset]; the arena starts 12 bytes into the "EBXD" payload and each
/// instance begins with its u32 type index. "EBXX" optionally overrides array element counts.
/// Strings, pointers and arrays are stored as offsets relative to the field.
/// </summary>
public static class EbxReader
{
    /// <summary>
    /// Per-read state shared by every recursive decode call, so pointer lookups and EBXX counts are
    /// visible at any nesting depth.
    /// </summary>
    private sealed class Ctx
    {
        public required byte[]                         Buf;
        public required EbxTypeSdk                     Sdk;
        public required int                            Arena;
        /// <summary>
        /// Lets ReadPointer turn an arena-relative target into an index into Instances.
        /// </summary>
        public required Dictionary<uint, int>          ByArenaOffset; // instance arena offset → index
        public required EbxInstance?[]                 Instances;
        /// <summary>
        /// Filled from EBXX; ReadArray looks here before falling back to the u32 before the array
        /// data.
        /// </summary>
        public required Dictionary<uint, uint>         ArrayCounts;   // array data arena offset → elem count
        public required List<string>                   Diag;
    }

    /// <summary>
    /// One shared sentinel; RootTypeResolved compares by reference, so unresolved types must use
    /// this exact object.
    /// </summary>
    private static readonly EbxType UnknownType = new() { Name = "<unknown>", Fields = [] };

    /// <summary>
    /// The span is copied to an array because Ctx and the helpers keep and index a byte[].
    /// </summary>
    public static EbxDocument Read(ReadOnlySpan<byte> ebx, EbxTypeSdk sdk)
    {
        var diag = new List<string>();
        var b = ebx.ToArray();
        try { return ReadCore(b, sdk, diag); }
        catch (Exception e) { diag.Add("fatal: " + e.GetType().Name + ": " + e.Message); return Fail("fatal exception (degraded)", diag); }
    }

    private static EbxDocument ReadCore(byte[] b, EbxTypeSdk sdk, List<string> diag)
    {
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
        { return Fail("not a RIFF/EBX container", diag); }

        // cand is the chunk cursor, starting after the 12-byte RIFF header; ebxx stays -1 when
        // there is no EBXX.
        int ebxd = -1, efix = -1, efixSize = 0, ebxx = -1, ebxxSize = 0, cand = 12;
        while (cand + 8 <= b.Length)
        {
            uint tag = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(cand));
            uint sz  = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(cand + 4));
            int d = cand + 8;
            // The declared size is clamped to the bytes actually left: sz 100 with 60 bytes
            // remaining gives 60, so truncated EFIX and EBXX reads stop at the file end.
            int avail = (int)Math.Min(sz, (uint)Math.Max(0, b.Length - d));
            if (tag == 0x45425844) ebxd = d;                    // "EBXD"
            else if (tag == 0x45464958) { efix = d; efixSize = avail; } // "EFIX"
            else if (tag == 0x45425858) { ebxx = d; ebxxSize = avail; } // "EBXX"
            // Same even-length chunk padding and stop rule as EbxFixup.TryParse.
            long next = d + sz; if ((next & 1) == 1) next++;
            if (next <= cand || next > b.Length) break;
            cand = (int)next;
        }
        if (ebxd < 0 || efix < 0) return Fail("missing EBXD/EFIX chunk", diag);

        // ---- EFIX payload ----
        int p = efix, efixEnd = efix + efixSize;
        var fileGuid = ReadGuid(b, p); p += 16;
        // This ReadU32 returns 0 past the bound but still advances p, so a truncated header yields
        // zero counts instead of an exception.
        uint typeCount = ReadU32(b, ref p, efixEnd);
        // Capped before allocating the GUID array.
        if (typeCount > 65536) return Fail($"insane typeCount {typeCount}", diag);
        var typeGuids = new Guid[typeCount];
        // Stops at the payload end; type GUIDs that were not read stay default.
        for (int i = 0; i < typeCount && p + 16 <= efixEnd; p += 16, i++) typeGuids[i] = ReadGuid(b, p);
        // per-type signature words are skipped.
        uint sigCount = (uint)Math.Min(ReadU32(b, ref p, efixEnd), (uint)Math.Max(0, (efixEnd - p) / 4));
        p += (int)sigCount * 4;
        uint exportedCount = ReadU32(b, ref p, efixEnd);
        uint instCount = ReadU32(b, ref p, efixEnd);
        if (instCount > 262144) return Fail($"insane instanceCount {instCount}", diag);
        var instOffsets = new uint[instCount];
        // Offsets past the payload end read as 0, placing those instances at the arena start.
        for (int i = 0; i < instCount; i++) instOffsets[i] = ReadU32(b, ref p, efixEnd);

        // EBXX: u32 count, 4 skipped bytes, then 16-byte records
        // (u32 array data arena offset, u32 element count, 8 unused bytes).
        var arrayCounts = new Dictionary<uint, uint>();
        // Eight bytes cover the count and the skipped word; anything smaller is ignored.
        if (ebxx >= 0 && ebxxSize >= 8)
        {
            int q = ebxx, qe = ebxx + ebxxSize;
            uint cnt = ReadU32(b, ref q, qe);
            q += 4;
            // Bounded by both the count and the bytes left; a repeated array offset keeps the last
            // record's count.
            for (int k = 0; k < cnt && q + 16 <= qe; q += 16, k++)
            {
                uint off = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(q));
                uint n   = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(q + 4));
                arrayCounts[off] = n;
            }
        }

        // ---- arena ----
        int arena = ebxd + 12;
        // Allocated before any fields are read so the first pass can register every instance.
        var instances     = new EbxInstance?[instCount];
        var byArenaOffset = new Dictionary<uint, int>((int)instCount);
        var ctx = new Ctx { Buf = b, Sdk = sdk, Arena = arena, ByArenaOffset = byArenaOffset,
                            Instances = instances, ArrayCounts = arrayCounts, Diag = diag };

        // First pass: resolve types and index instances, without decoding fields yet.
        for (int i = 0; i < instCount; i++)
        {
            uint instOff = instOffsets[i];
            int objAddr = arena + (int)instOff;
            EbxType type = UnknownType;
            // Instances whose type word lies outside the buffer keep UnknownType and, having no
            // fields, decode to nothing.
            if (objAddr >= 0 && objAddr + 4 <= b.Length)
            {
                uint typeIndex = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(objAddr));
                if (typeIndex < typeCount)
                {
                    var resolved = sdk.ByGuid(typeGuids[typeIndex]);
                    if (resolved is not null) type = resolved;
                    else diag.Add($"instance[{i}] type guid {typeGuids[typeIndex]} not in SDK");
                }
                else diag.Add($"instance[{i}] type index {typeIndex} out of range ({typeCount})");
            }
            // The first exportedCount entries of the offset table are the exported ones.
            bool isExported = i < exportedCount;
            // Exported instances carry their GUID in the 16 bytes before the object; ReadGuid
            // yields default if those bytes are out of range.
            var inst = new EbxInstance { Type = type, InstanceGuid = isExported && objAddr - 16 >= 0 ? ReadGuid(b, objAddr - 16) : default, IsExported = isExported };
            instances[i] = inst;
            // If two entries share an offset, the later index wins, so pointers to it resolve to
            // that instance.
            byArenaOffset[instOff] = i;
        }

        // Second pass: every instance now exists, so forward and backward pointers resolve to the
        // same objects.
        for (int i = 0; i < instCount; i++)
            ReadFields(ctx, instances[i]!, instances[i]!.Type, arena + (int)instOffsets[i]);

        var root = instances.Length > 0 ? instances[0]! : new EbxInstance { Type = UnknownType };
        return new EbxDocument
        {
            FileGuid = fileGuid, Root = root, Instances = instances!,
            RootTypeResolved = !ReferenceEquals(root.Type, UnknownType), Diagnostics = diag,
        };
    }

    /// <summary>
    /// Fields are added in the type's order, each at the object address plus its offset, keeping
    /// Properties aligned with Type.Fields.
    /// </summary>
    private static void ReadFields(Ctx c, EbxInstance inst, EbxType type, int obj)
    {
        foreach (var f in type.Fields)
        {
            int at = obj + (int)f.Offset;
            inst.Properties.Add(new EbxProperty { Field = f, ByteOffset = at, Value = ReadValue(c, f, at) });
        }
    }

    /// <summary>
    /// The size table only guards the read: a field whose bytes would pass the buffer end decodes
    /// to "&lt;oob&gt;". For strings, pointers, arrays and structs this covers the 4-byte offset
    /// word; their targets are checked by their own readers.
    /// </summary>
    private static object? ReadValue(Ctx c, EbxField f, int at)
    {
        var b = c.Buf;
        int size = f.BaseType switch
        {
            EbxBaseType.Boolean or EbxBaseType.Int8 or EbxBaseType.UInt8 => 1,
            EbxBaseType.Int16 or EbxBaseType.UInt16 => 2,
            EbxBaseType.Guid or EbxBaseType.Sha1 => 16,
            EbxBaseType.Int64 or EbxBaseType.UInt64 or EbxBaseType.ResourceRef or EbxBaseType.TypeRef => 8,
			EbxBaseType.Float64 => 8,
            _ => 4,
        };
        if (at < 0 || at + size > b.Length) return "<oob>";

        // Kinds without a case render as a placeholder showing the raw first u32 in hex.
        return f.BaseType switch
        {
            EbxBaseType.Boolean => b[at] != 0,
			EbxBaseType.Int32              => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)),
			EbxBaseType.UInt32             => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)),
			EbxBaseType.Int64              => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at)),
			EbxBaseType.UInt64             => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at)),
            EbxBaseType.Enum               => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)),
            EbxBaseType.Int8               => (sbyte)b[at],
            EbxBaseType.UInt8              => b[at],
            EbxBaseType.Int16              => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at)),
            EbxBaseType.UInt16             => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)),
            EbxBaseType.Float64            => BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(at)),
            EbxBaseType.Float32            => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at)),
            EbxBaseType.Guid or EbxBaseType.Sha1 => ReadGuid(b, at),
            EbxBaseType.ResourceRef        => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at)),
            EbxBaseType.TypeRef            => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at)),
            EbxBaseType.String or EbxBaseType.CString or EbxBaseType.FileRef => ReadString(b, at),
            EbxBaseType.Pointer            => ReadPointer(c, at),
            EbxBaseType.Array              => ReadArray(c, f, at),
            EbxBaseType.Struct             => ReadStruct(c, f, at),
            _                              => $"<{f.BaseType} 0x{BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)):X8}>",
        };
    }

    /// <summary>
    /// The offset is relative to the field itself: a field at 0x100 holding 0x40 points at 0x140.
    /// The text runs to the next NUL or the buffer end and is decoded as UTF-8.
    /// </summary>
    private static object? ReadString(byte[] b, int at)
    {
        int r = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));
        if (r == 0) return null; // null string
        int abs = at + r;         // first char, relative to the field
        if (abs < 0 || abs >= b.Length) return "<bad-string-ptr>";
        int end = abs;
        while (end < b.Length && b[end] != 0) end++;
        return Encoding.UTF8.GetString(b, abs, end - abs);
    }

    /// <summary>
    /// The stored offset is relative to the field; it is re-based to the arena so it can be matched
    /// against EFIX instance offsets.
    /// </summary>
    private static object? ReadPointer(Ctx c, int at)
    {
        int target = BinaryPrimitives.ReadInt32LittleEndian(c.Buf.AsSpan(at));
        if (target == 0) return null;
        // With arena 0x20, field at 0x80 and target 0x30, the arena offset is 0x60 + 0x30 = 0x90.
        // long keeps negative targets from wrapping before the range check.
        long abs = (long)(at - c.Arena) + target;
        if (abs >= 0 && abs <= uint.MaxValue && c.ByArenaOffset.TryGetValue((uint)abs, out int idx))
            return c.Instances[idx];
        // A non-zero offset that matches no instance is returned as a placeholder string carrying
        // the raw value.
        return $"<ptr external 0x{(uint)target:X8}>";
    }

    /// <summary>
    /// Offset 0 means an empty list. Otherwise the data lies at field + offset, and the element
    /// count comes from EBXX or, failing that, from the u32 just before the data.
    /// </summary>
    private static object? ReadArray(Ctx c, EbxField f, int at)
    {
        var b = c.Buf;
        int r = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));
        if (r == 0) return new List<object?>(); // empty array
        int arr = at + r; // array data offset
        if (arr < 0 || arr > b.Length) return "<bad-array-ptr>";
        // count comes from the EBXX table, else from the u32 stored just before the data.
        long rel = arr - c.Arena;
        uint count;
        // The EBXX table is keyed by arena offset, so the absolute data address is re-based first.
        if (rel >= 0 && rel <= uint.MaxValue && c.ArrayCounts.TryGetValue((uint)rel, out var oc))
            count = oc;
        else if (arr - 4 >= 0)
            count = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(arr - 4));
        else
            return "<array count unknown>";
        // Counts over a million are reported rather than decoded.
        if (count > 1_000_000) return $"<array count insane {count}>";
        var elemType = ResolveRef(c, f.RefType);
        // Also gives the element kind that ReadElement dispatches on.
        int stride = ArrayStride(elemType, out var elem);
        if (stride <= 0) return $"<array {f.RefType} x{count} (stride?)>";
            // Capacity is capped at 4096 so a large count does not preallocate a huge list.
            var list = new List<object?>((int)Math.Min(count, 4096u));
        for (int k = 0; k < count; k++)
        {
            int el = arr + k * stride;
            // The first element past the buffer adds one "<oob>" and ends the loop, so the list
            // can be shorter than count.
            if (el < 0 || el + stride > b.Length) { list.Add("<oob>"); break; }
            list.Add(ReadElement(c, elem, elemType, el));
        }
        return list;
    }

    /// <summary>
    /// Struct elements become standalone instances that are not in the document's Instances, with
    /// default GUID and IsExported false; other kinds reuse ReadValue through a nameless field
    /// built from eBase.
    /// </summary>
    private static object? ReadElement(Ctx c, EbxBaseType eBase, EbxType? elemType, int el)
    {
        if (eBase == EbxBaseType.Struct && elemType is not null)
        {
            var proxy = new EbxInstance { Type = elemType };
            ReadFields(c, proxy, elemType, el);
            return proxy;
        }
        // Pointer elements resolve against the same arena index as pointer fields.
        if (eBase == EbxBaseType.Pointer) return ReadPointer(c, el);
        var field = new EbxField { Name = "", TypeFlags = (ushort)((int)eBase << 4) };
        return ReadValue(c, field, el);
    }

    /// <summary>
    /// The struct is inline: its fields are read from this same address, not through an offset.
    /// </summary>
    private static object ReadStruct(Ctx c, EbxField f, int at)
    {
        // an inline struct resolves by its RefType and renders as its decoded fields;
        // otherwise up to 16 raw bytes are shown as hex.
        var t = ResolveRef(c, f.RefType);
        if (t is not null)
        {
            var inst = new EbxInstance { Type = t };
            ReadFields(c, inst, t, at);
            return inst;
        }
        var b = c.Buf;
        // With only 10 bytes left in the buffer, the placeholder shows those 10 bytes in hex.
        int len = Math.Min(16, b.Length - at);
        if (len <= 0) return "<struct>";
        return "<struct " + Convert.ToHexString(b.AsSpan(at, len)) + ">";
    }

    /// <summary>Looks a type up by the last dot-separated segment of its name.</summary>
    private static EbxType? ResolveRef(Ctx c, string? refType)
    {
        // "Foo.Bar.Baz" looks up "Baz"; a null or empty name yields null, which sends callers to
        // their fallbacks.
        if (string.IsNullOrEmpty(refType)) return null;
        int dot = refType.LastIndexOf('.');
        string name = dot >= 0 ? refType.Substring(dot + 1) : refType;
        return c.Sdk.ByName(name);
    }

    /// <summary>Element stride of an array: the struct size (or its field extent when the size
    /// is unknown), 4 for pointers, the own width of a primitive that is not 4 bytes wide, else 4
    /// with elements read as Int32.</summary>
    private static int ArrayStride(EbxType? elemType, out EbxBaseType eBase)
    {
        // The stride follows the resolved type's own BaseType; unresolved types and the other
        // 4-byte kinds fall through to Int32 elements.
        if (elemType is not null)
        {
            eBase = elemType.BaseType;
            if (eBase == EbxBaseType.Struct)
                return elemType.Size <= 0 ? Math.Max(4, MaxFieldExtent(elemType)) : elemType.Size;
            if (eBase == EbxBaseType.Pointer) return 4;
            int width = EbxWriter.Width(eBase);
            if (width != 4) return width;
        }
        eBase = EbxBaseType.Int32;
        return 4;
    }

    /// <summary>End of the furthest field, rounded up to 8 bytes.</summary>
    private static int MaxFieldExtent(EbxType t)
    {
        // Fields at 0 (Int32) and 12 (Int64) reach 20, which rounds to 24.
        int max = 0;
        foreach (var f in t.Fields)
        {
            int size = f.BaseType switch
            {
                EbxBaseType.Boolean or EbxBaseType.Int8 or EbxBaseType.UInt8 => 1,
                EbxBaseType.Int16 or EbxBaseType.UInt16 => 2,
                EbxBaseType.Int64 or EbxBaseType.UInt64 => 8,
                EbxBaseType.Guid or EbxBaseType.Sha1 => 16,
                _ => 4,
            };
            max = Math.Max(max, (int)f.Offset + size);
        }
        // Adding 7 and clearing the low three bits rounds up to a multiple of 8.
        return (max + 7) & ~7;
    }

    // ---- helpers ----

    private static Guid ReadGuid(byte[] b, int at) => at < 0 || at + 16 > b.Length ? default : new Guid(b.AsSpan(at, 16));
    /// <summary>
    /// Out of range yields 0 but p still moves by 4, so callers stay aligned across a truncated
    /// payload instead of throwing.
    /// </summary>
    private static uint ReadU32(byte[] b, ref int p, int end)
    {
        if (p < 0 || p + 4 > end || p + 4 > b.Length) { p += 4; return 0; }
        uint v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)); p += 4; return v;
    }
    /// <summary>
    /// The placeholder document has the diagnostic appended, a default FileGuid, RootTypeResolved
    /// false, and a single unknown-typed root as its only instance.
    /// </summary>
    private static EbxDocument Fail(string why, List<string> diag)
    {
        diag.Add(why);
        var root = new EbxInstance { Type = UnknownType };
        return new EbxDocument { Root = root, Instances = [root], Diagnostics = diag };
    }
}
