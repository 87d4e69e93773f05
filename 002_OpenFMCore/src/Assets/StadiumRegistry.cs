/*
 * Lists a stadium registry's elements and appends a new one by rebuilding the data arena held in
 * the EBXD chunk. Both paths first work out the element layout from the type SDK. They then walk
 * the RIFF chunks to find where the arena starts, and reach the array through the root property's
 * relative pointer. An append parses the fixup tables and opens a zeroed gap one stride wide at
 * the end of the array. It then rebases every relative pointer and offset list across that gap,
 * appends the name string, and serializes a new fixup body and ebxx table for reassembly.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>Reads/extends the global <c>collectionscollection/collections.lm</c>
/// stadium registry.
///
/// <para>The file schema is <c>SubLevelDef</c>: the root holds
/// <c>SublevelItems:Array&lt;SubLevelDefItem&gt;</c>, and each element carries
/// <c>SubWorldName</c>, <c>SubWorldData</c> and <c>KeyId</c>. Element strings are
/// stored as relative offsets into the string region that follows the array.</para></summary>
public static class StadiumRegistry
{
    const string RootArrayField = "SublevelItems";
    const string ElemTypeName = "SubLevelDefItem";
    const string FKeyId = "KeyId";
    const string FSubWorldName = "SubWorldName";
    const string FSubWorldData = "SubWorldData";

    /// <summary>
    /// Stride is the byte distance between consecutive elements; the other values are field offsets
    /// inside one element.
    /// </summary>
    readonly record struct ElemLayout(int Stride, int OffName, int OffData, int OffKeyId);
    /// <summary>
    /// Arena, FieldAt and DataAt are absolute file positions, DataArena is DataAt measured from the
    /// arena start, and a DataAt of zero marks a null array with Count zero.
    /// </summary>
    readonly record struct ArrayLoc(int Arena, int FieldAt, int DataAt, int DataArena, int Count);

    // Stride = end of the last field, rounded up to the type's alignment.
    static ElemLayout ResolveLayout(EbxTypeSdk sdk)
    {
        var t = sdk.ByName(ElemTypeName) ?? throw new InvalidOperationException("SDK has no type " + ElemTypeName);
        int layoutEnd = 0;
        // The layout ends where the furthest field's slot ends, so fields may appear in any order.
        foreach (var f in t.Fields) layoutEnd = Math.Max(layoutEnd, (int)f.Offset + SlotSize(f.BaseType));
        int align = t.Alignment != 0 ? t.Alignment : 1;
        // Rounds up to a multiple of the alignment, which must be a power of two: with layoutEnd
        // 20 and align 8, (20+7)&~7 gives 24.
        int stride = (layoutEnd + align - 1) & ~(align - 1);
        int OffsetOf(string n) => (int)(t.Fields.FirstOrDefault(f => f.Name == n)
            ?? throw new InvalidOperationException("SubLevelDefItem has no field " + n)).Offset;
        return new ElemLayout(stride, OffsetOf(FSubWorldName), OffsetOf(FSubWorldData), OffsetOf(FKeyId));
    }
    /// <summary>
    /// Any base type not listed here is counted as a 4-byte slot.
    /// </summary>
    static int SlotSize(EbxBaseType t) => t switch
    {
        EbxBaseType.Boolean or EbxBaseType.Int8 or EbxBaseType.UInt8 => 1,
        EbxBaseType.Int16 or EbxBaseType.UInt16 => 2,
        EbxBaseType.Pointer or EbxBaseType.Int64 or EbxBaseType.UInt64 => 8,
        EbxBaseType.Guid or EbxBaseType.Sha1 => 16,
        _ => 4,
    };

    static ArrayLoc LocateArray(byte[] bytes, EbxDocument doc, ElemLayout lay)
    {
        int arena = LocateArenaStart(bytes);
        var rootArrayProp = doc.Root.Properties.FirstOrDefault(p => p.Field.Name == RootArrayField)
            ?? throw new InvalidOperationException("root has no " + RootArrayField + " array");
        int fieldAt = rootArrayProp.ByteOffset;
        if (fieldAt < 0) throw new InvalidOperationException(RootArrayField + " has no byte offset");
        // The array field holds an offset relative to the field's own position, and zero means the
        // array is null.
        int rel = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(fieldAt));
        if (rel == 0)
            return new ArrayLoc(arena, fieldAt, 0, 0, 0);
        int dataAt = fieldAt + rel;
        // The element count sits in the 4 bytes just before the first element.
        int cap = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(dataAt - 4));
        if (cap < 0 || cap > 1_000_000) throw new InvalidOperationException("insane element count " + cap);
        return new ArrayLoc(arena, fieldAt, dataAt, dataAt - arena, cap);
    }

    static int LocateArenaStart(byte[] b)
    {
        if (b.Length < 12 || b[0] != (byte)'R' || b[1] != (byte)'I' || b[2] != (byte)'F' || b[3] != (byte)'F')
            throw new InvalidOperationException("not a RIFF/EBX container");
        // Skips the 12-byte RIFF header before scanning the chunks.
        int p = 12;
        while (p + 8 <= b.Length)
        {
            uint id = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
            uint sz = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
            int body = p + 8;
            if (id == 0x45425844) return body + 12; // "EBXD"
            long next = body + (long)sz;
            // Chunk bodies are padded to an even length, so a body at 20 with size 5 leads to the
            // next chunk at 26.
            if ((next & 1) == 1) next++;
            // Stops on a size that would not advance or would run past the buffer, which prevents
            // endless loops.
            if (next <= p || next > b.Length) break;
            p = (int)next;
        }
        throw new InvalidOperationException("no EBXD chunk");
    }

    static string ReadCString(byte[] b, int at)
    {
        // An out-of-range offset yields a placeholder instead of throwing.
        if (at < 0 || at >= b.Length) return "<oob>";
        int e = at;
        while (e < b.Length && b[e] != 0) e++;
        return Encoding.UTF8.GetString(b, at, e - at);
    }

    /// <summary>keyId + world-name per element, in array order.</summary>
    public static IReadOnlyList<(int KeyId, string WorldName)> ReadEntries(byte[] collectionsLmBytes, EbxTypeSdk sdk)
    {
        ArgumentNullException.ThrowIfNull(collectionsLmBytes);
        ArgumentNullException.ThrowIfNull(sdk);
        var lay = ResolveLayout(sdk);
        var doc = EbxReader.Read(collectionsLmBytes, sdk);
        var loc = LocateArray(collectionsLmBytes, doc, lay);
        var entries = new List<(int, string)>(loc.Count);
        for (int i = 0; i < loc.Count; i++)
        {
            int e = loc.DataAt + i * lay.Stride;
            int nameField = e + lay.OffName;
            int rel = BinaryPrimitives.ReadInt32LittleEndian(collectionsLmBytes.AsSpan(nameField));
            // The name offset is relative to the name field itself, and zero gives an empty name.
            string name = rel == 0 ? "" : ReadCString(collectionsLmBytes, nameField + rel);
            int keyId = BinaryPrimitives.ReadInt32LittleEndian(collectionsLmBytes.AsSpan(e + lay.OffKeyId));
            entries.Add((keyId, name));
        }
        return entries;
    }

    /// <summary>Appends a new registry element (keyId + world-name) after the last
    /// existing element: the array grows by one stride, every later arena offset
    /// shifts by that gap, the world-name string is added at the end of the arena,
    /// and the element count, pointer table, RegionWords and ebxx keys are updated.
    /// Only registries whose import/resourceRef/arrayOffset/boxed tables are empty
    /// are supported.</summary>
    public static byte[] AppendStadium(byte[] collectionsLmBytes, EbxDocument doc, EbxTypeSdk sdk,
        int newKeyId, string worldNameOrPath)
    {
        ArgumentNullException.ThrowIfNull(collectionsLmBytes);
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(sdk);
        ArgumentNullException.ThrowIfNull(worldNameOrPath);

        var lay = ResolveLayout(sdk);
        var loc = LocateArray(collectionsLmBytes, doc, lay);
        if (loc.DataAt == 0 || loc.Count == 0)
            throw new NotSupportedException("appending to a null/empty SublevelItems array is not supported");

        var fx = EbxFixup.Parse(collectionsLmBytes);
        int arena = loc.Arena;
        int oldSize = fx.ArenaSize;
        int gap = lay.Stride;
        // With DataArena 0x40, three elements and stride 24, G is 0x40+72 = 0x88.
        int G = loc.DataArena + loc.Count * lay.Stride; // first string byte == new node position

        uint[] Shift(uint[] a)
        {
            var b = new uint[a.Length];
            // Values at or past G move up by the gap because their bytes now sit after it, while
            // earlier values stay put.
            for (int j = 0; j < a.Length; j++) b[j] = a[j] >= (uint)G ? (uint)(a[j] + gap) : a[j];
            return b;
        }
        // Both region words must equal G, so the strings must begin right after the last element.
        if (G != (int)fx.RegionWord1 || G != (int)fx.RegionWord2)
            throw new NotSupportedException("array end (arena+" + G + ") is not the string-region boundary " +
                "(regionWords " + fx.RegionWord1 + "/" + fx.RegionWord2 + "); unexpected layout");
        if (G > oldSize) throw new NotSupportedException("array end beyond arena");
        // These lists are not rebased below, so a file that uses any of them is refused.
        if (fx.ResourceRefOffsets.Length != 0 || fx.ImportRefOffsets.Length != 0 ||
            fx.ArrayOffsets.Length != 0 || fx.BoxedValueOffsets.Length != 0 || fx.Imports.Length != 0)
            throw new NotSupportedException("registry has non-empty import/resourceRef/arrayOffset/boxed tables; unsupported for append");

        // ---- new arena: old bytes 0..G, the stride-sized gap at G (zeros),
        //      old G..end, then the new world-name string ----
        var nameBytes = Encoding.UTF8.GetBytes(worldNameOrPath);
        // The new name goes after all old content, which has itself been shifted by the gap.
        int newNameAt = oldSize + gap;
        // The extra byte holds the NUL terminator.
        int newSize = oldSize + gap + nameBytes.Length + 1;
        var old = new byte[oldSize];
        Array.Copy(collectionsLmBytes, arena, old, 0, oldSize);
        var marena = new byte[newSize];
        Array.Copy(old, 0, marena, 0, G);
        // Everything from G onward moves up by one stride, and the bytes in between stay zero for
        // the new element.
        Array.Copy(old, G, marena, G + gap, oldSize - G);
        Array.Copy(nameBytes, 0, marena, newNameAt, nameBytes.Length);
        marena[newNameAt + nameBytes.Length] = 0;
        int newNode = G;
        // With oldSize 0x100 and gap 24, the name lands at 0x118, so an element at 0x88 with
        // OffName 0 stores 0x90.
        int newRel = newNameAt - (newNode + lay.OffName);
        BinaryPrimitives.WriteInt32LittleEndian(marena.AsSpan(newNode + lay.OffName), newRel);
        BinaryPrimitives.WriteUInt32LittleEndian(marena.AsSpan(newNode + lay.OffKeyId), (uint)newKeyId);
        // The count lies before G, so its position did not move.
        BinaryPrimitives.WriteInt32LittleEndian(marena.AsSpan(loc.DataArena - 4), loc.Count + 1);

        // ---- pointer table: rebase every non-null relative pointer across the gap,
        //      add the new element's entry, shift the RegionWords ----
        foreach (uint ptrAbs in fx.PointerOffsets)
        {
            int fieldOff = (int)ptrAbs;
            // Reads from the unshifted copy, where the field and target positions still match the
            // old pointer table.
            int target = BinaryPrimitives.ReadInt32LittleEndian(old.AsSpan(fieldOff));
            if (target == 0) continue; // null pointer — nothing to rebase
            int targetAbs = fieldOff + target;
            // The field and the target are remapped separately, so a pointer that crosses the gap
            // gets a larger relative value.
            int newField = fieldOff >= G ? fieldOff + gap : fieldOff;
            int newTargetAbs = targetAbs >= G ? targetAbs + gap : targetAbs;
            BinaryPrimitives.WriteInt32LittleEndian(marena.AsSpan(newField), newTargetAbs - newField);
        }
        var instOffs = Shift(fx.InstanceOffsets);
        var ptrOffSet = new List<uint>(Shift(fx.PointerOffsets));
        // Adds the new element's entry and sorts the list so it stays ascending after the shifted
        // values are merged.
        ptrOffSet.Add((uint)(G + lay.OffName));
        ptrOffSet.Sort();
        uint w1 = fx.RegionWord1 >= (uint)G ? fx.RegionWord1 + (uint)gap : fx.RegionWord1;
        uint w2 = fx.RegionWord2 >= (uint)G ? fx.RegionWord2 + (uint)gap : fx.RegionWord2;

        // ---- serialize the new fixup body and the rewritten ebxx table ----
        var efABody = SerializeEfix(fx, instOffs, ptrOffSet.ToArray(), fx.RegionWord0, w1, w2);
        // The ebxx entry keyed by the array position receives the new count, and keys past G shift
        // by the gap.
        var ebxx = RewriteEbxx(collectionsLmBytes.AsSpan(fx.EbxxOffset, fx.EbxxSize).ToArray(), (uint)loc.DataArena, (uint)(loc.Count + 1), (uint)G, (uint)gap);

        // ---- reassemble: EBXD chunk (12-byte header + new arena), fixup body and ebxx ----
        var ebxd = new byte[12 + newSize];
        // Keeps the original 12 header bytes of the EBXD chunk ahead of the new arena.
        Array.Copy(collectionsLmBytes, fx.EbxdOffset, ebxd, 0, 12);
        Array.Copy(marena, 0, ebxd, 12, newSize);
        return EmitRiff(collectionsLmBytes, ebxd, efABody, ebxx);
    }

    static byte[] SerializeEfix(EbxFixup fx, uint[] instanceOffsets, uint[] pointerOffsets, uint w0, uint w1, uint w2)
    {
        // Writes each list as a little-endian length followed by its values, in the field sequence
        // below.
        using var ms = new MemoryStream(fx.EfixSize + 16);
        var gb = new byte[16]; var ub = new byte[4];
        // The 16-byte buffer always fits a GUID, so TryWriteBytes cannot fail here.
        void WGuid(Guid gg) { gg.TryWriteBytes(gb); ms.Write(gb); }
        void WU(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(ub, v); ms.Write(ub); }
        void WArr(uint[] a) { WU((uint)a.Length); foreach (var v in a) WU(v); }
        WGuid(fx.PartitionGuid);
        WU((uint)fx.TypeGuids.Length);
        foreach (var gt in fx.TypeGuids) WGuid(gt);
        WArr(fx.TypeSignatures);
        WU(fx.ExportedCount);
        WArr(instanceOffsets);
        WArr(pointerOffsets);
        WArr(fx.ResourceRefOffsets);
        WU((uint)fx.Imports.Length);
        foreach (var (imp, iact) in fx.Imports) { WGuid(imp); WGuid(iact); }
        WArr(fx.ImportRefOffsets);
        WArr(fx.ArrayOffsets);
        WU(w0); WU(w1); WU(w2);
        WArr(fx.BoxedValueOffsets);
        return ms.ToArray();
    }

    /// <summary>Rebuilds the RIFF file with the original chunk order, swapping in the new EBXD,
    /// EFIX and EBXX payloads; other chunks are copied as they were.</summary>
    static byte[] EmitRiff(byte[] orig, byte[] ebxd, byte[] efix, byte[] ebxx)
    {
        using var ms = new MemoryStream(orig.Length + ebxd.Length);
        ms.Write(orig, 0, 12);
        var h = new byte[8];
        int p = 12;
        while (p + 8 <= orig.Length)
        {
            uint id = BinaryPrimitives.ReadUInt32BigEndian(orig.AsSpan(p));
            uint sz = BinaryPrimitives.ReadUInt32LittleEndian(orig.AsSpan(p + 4));
            int body = p + 8;
            byte[] payload = id switch
            {
                0x45425844 => ebxd, // "EBXD"
                0x45464958 => efix, // "EFIX"
                0x45425858 => ebxx, // "EBXX"
                _ => orig.AsSpan(body, (int)Math.Min(sz, (uint)(orig.Length - body))).ToArray(),
            };
            BinaryPrimitives.WriteUInt32BigEndian(h, id);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)payload.Length);
            ms.Write(h);
            ms.Write(payload);
            if ((payload.Length & 1) == 1) ms.WriteByte(0);
            long next = body + (long)sz;
            if ((next & 1) == 1) next++;
            if (next <= p || next > orig.Length) break;
            p = (int)next;
        }
        byte[] f = ms.ToArray();
        // The RIFF size excludes the 8-byte tag and size field.
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(4), (uint)(f.Length - 8));
        return f;
    }

    /// <summary>Rewrite the arena-offset keys: the key equal to targetOff gets the
    /// new count, keys ≥ gapAt are shifted by gap.</summary>
    static byte[] RewriteEbxx(byte[] ebxx, uint targetOff, uint newCount, uint gapAt, uint gap)
    {
        // A table too short for its 8-byte header is returned untouched.
        if (ebxx.Length < 8) return ebxx;
        uint n = BinaryPrimitives.ReadUInt32LittleEndian(ebxx);
        // Entries start after the header and are 16 bytes each, with the key first and the count
        // at +4.
        int off = 8;
        // Stops early when the declared entry count exceeds the bytes present.
        for (uint i = 0; i < n && off + 16 <= ebxx.Length; i++, off += 16)
        {
            uint key = BinaryPrimitives.ReadUInt32LittleEndian(ebxx.AsSpan(off));
            // An exact key match only updates the count, and that key lies before the gap, so it
            // is never shifted.
            if (key == targetOff) BinaryPrimitives.WriteUInt32LittleEndian(ebxx.AsSpan(off + 4), newCount);
            else if (key >= gapAt) BinaryPrimitives.WriteUInt32LittleEndian(ebxx.AsSpan(off), key + gap);
        }
        return ebxx;
    }
}
