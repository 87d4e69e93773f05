/*
 * Reads, compares and copies values packed into fixed-width byte records, then builds on that to
 * match tables field by field and to derive row keys. Fields does the bit and byte work on a
 * single record. TableMap pairs same-named, same-typed fields of two tables once in Build, then
 * answers per-row equality through Fields.Equal. KeyReader resolves up to three key fields once
 * and turns each row into a RowKey of three 64-bit parts. TableMap and KeyReader have to be
 * created through Build and For, which fill their lookup state.
 */
namespace OpenFM.Core.LegacyDb;

using System;
using System.Collections.Generic;

/// <summary>
/// Shared helpers for legacy database records. Bit fields are read
/// LSB-first at bitOffset % 8 starting from byte bitOffset/8; depth is
/// 1..64 bits; string fields occupy depth/8 bytes and need not be
/// NUL-terminated.
/// </summary>
internal static class Fields {
    /// <summary>Little-endian bit-field read (depth 1..64).</summary>
    public static ulong ReadBits(ReadOnlySpan<byte> rec, int bitOffset, int depth) {
        // Loads up to eight bytes from the field's first byte as one little-endian word, then
        // shifts out the bit offset inside that byte. Near the end of the record fewer bytes are
        // loaded and the missing high bytes read as zero. Example: bitOffset 13 and depth 5 give
        // byte 1, shift 5 and mask 31.
        int b  = bitOffset >> 3;
        int sh = bitOffset & 7;
        int take = Math.Min(8, rec.Length - b);
        ulong w = 0;
        for (int i = 0; i < take; i++) w |= (ulong)rec[b + i] << (8 * i);
        w >>= sh;
        // A field that starts mid-byte and runs past the eight loaded bytes (say shift 3 and depth
        // 64) gets its top bits from the ninth byte, shifted into the positions the right shift
        // emptied.
        if (sh + depth > 64 && b + 8 < rec.Length) w |= (ulong)rec[b + 8] << (64 - sh);
        // Depth 64 skips the mask because C# shifts a ulong by 64 as a shift by 0, which would
        // make the mask zero.
        return depth >= 64 ? w : w & ((1UL << depth) - 1);
    }

    /// <summary>
    /// Writes one bit at a time, so neighbouring bits in shared bytes stay untouched, and stores
    /// only the low depth bits of value. Example: bitOffset 10 writes bit 0 of value into byte 1
    /// under mask 4.
    /// </summary>
    public static void WriteBits(Span<byte> rec, int bitOffset, int depth, ulong value) {
        for (int i = 0; i < depth; i++) {
            int p = bitOffset + i;
            byte m = (byte)(1 << (p & 7));
            if (((value >> i) & 1) != 0) rec[p >> 3] |= m;
            else                         rec[p >> 3] &= (byte)~m;
        }
    }

    /// <summary>Raw bytes of a string slot (depth/8 bytes).</summary>
    public static ReadOnlySpan<byte> StringSlot(ReadOnlySpan<byte> rec, T3DbField f)
        => rec.Slice(f.BitOffset >> 3, f.DepthBits >> 3);
    /// <summary>
    /// Slices whole bytes only: the sub-byte part of BitOffset is dropped and DepthBits is rounded
    /// down to whole bytes.
    /// </summary>
    public static Span<byte> StringSlot(Span<byte> rec, T3DbField f)
        => rec.Slice(f.BitOffset >> 3, f.DepthBits >> 3);

    public static string ReadString(ReadOnlySpan<byte> rec, T3DbField f) {
        var s = StringSlot(rec, f);
        // Text stops at the first NUL; a slot with no NUL is decoded in full as UTF-8.
        int n = s.IndexOf((byte)0);
        return System.Text.Encoding.UTF8.GetString(n < 0 ? s : s[..n]);
    }

    /// <summary>Comparison of two field values (string slots compare
    /// after truncation at the first NUL in either side).</summary>
    public static bool Equal(ReadOnlySpan<byte> a, T3DbField fa,
                             ReadOnlySpan<byte> b, T3DbField fb) {
        // Only fa decides the kind of comparison, so callers must pair fields of equal type, as
        // TableMap.Build does.
        if (fa.IsString) {
            var sa = StringSlot(a, fa);
            var sb = StringSlot(b, fb);
            // Identical slots match at once. Otherwise the bytes after the first NUL on each side
            // are ignored, so AB NUL x equals AB NUL y.
            if (sa.SequenceEqual(sb)) return true;
            int na = sa.IndexOf((byte)0), nb = sb.IndexOf((byte)0);
            return (na < 0 ? sa : sa[..na]).SequenceEqual(nb < 0 ? sb : sb[..nb]);
        }
        // Numeric fields compare raw stored values, so fields of different depth are equal when
        // their values match.
        return ReadBits(a, fa.BitOffset, fa.DepthBits)
            == ReadBits(b, fb.BitOffset, fb.DepthBits);
    }

    /// <summary>Copy a field value from one record to another (same logical
    /// type). Returns false when the value does not fit the destination
    /// depth; numeric fields are not widened.</summary>
    public static bool Copy(ReadOnlySpan<byte> src, T3DbField fs,
                            Span<byte> dst, T3DbField fd) {
        if (fs.IsString) {
            var s = StringSlot(src, fs);          // first depth bytes (may be unterminated)
            var d = StringSlot(dst, fd);
            int n = Math.Min(s.Length, d.Length);
            // Clearing first pads the destination with zeros when the source is shorter.
            d.Clear();
            s[..n].CopyTo(d);
            // When the source is longer, the last copied byte is overwritten. A 10-byte ABCDEFGHIJ
            // copied into a 4-byte slot becomes ABC followed by NUL.
            if (d.Length > 0 && s.Length > d.Length) d[^1] = 0;  // force NUL at the end
            return true;
        }
        ulong v = ReadBits(src, fs.BitOffset, fs.DepthBits);
        // A value that needs more bits than the destination holds is refused and the destination
        // is left unchanged; for example, 300 into an 8-bit field returns false. A 64-bit
        // destination skips the test, since any value fits.
        if (fd.DepthBits < 64 && v >= (1UL << fd.DepthBits)) return false;
        WriteBits(dst, fd.BitOffset, fd.DepthBits, v);
        return true;
    }
}

/// <summary>
/// Field-name mapping between two tables of the same logical structure.
/// </summary>
internal sealed class TableMap {
    public required T3DbTable Left  { get; init; }
    public required T3DbTable Right { get; init; }
    public required Pair[] Pairs    { get; init; }  // all shared fields
    public required bool SameLayout { get; init; }  // identical width + every shared field at same offset

    /// <summary>Partner of a left field on the right side (null if absent/type mismatch).</summary>
    public T3DbField? Partner(T3DbField left) {
        // A left field with no partner, or whose partner had a different type, yields null.
        _partner.TryGetValue(left.ShortName, out var r);
        return r;
    }
    private readonly Dictionary<string, T3DbField> _partner =
        new(StringComparer.Ordinal);

    public static TableMap Build(T3DbTable left, T3DbTable right) {
        var pairs = new List<Pair>();
        // The layout counts as the same only if width and field count match. Any left field that
        // is missing on the right, has another type, or sits at another offset or depth clears the
        // flag.
        bool same = left.RecordByteWidth == right.RecordByteWidth
                 && left.Fields.Count == right.Fields.Count;
        foreach (var f in left.Fields) {
            var r = right.Field(f.ShortName);
            // Type-mismatched fields are left out of Pairs, so row comparison ignores them.
            if (r is null || r.Type != f.Type) { same = false; continue; }
            if (r.BitOffset != f.BitOffset || r.DepthBits != f.DepthBits) same = false;
            pairs.Add(new Pair(f, r));
        }
        var map = new TableMap { Left = left, Right = right, Pairs = pairs.ToArray(), SameLayout = same };
        // Fills the private lookup that Partner reads; a map made without Build has an empty
        // lookup.
        foreach (var p in pairs) map._partner[p.A.ShortName] = p.B;
        return map;
    }

    /// <summary>Row equality across the two versions. Structurally identical
    /// tables with byte-identical records are equal; otherwise every shared
    /// field is compared value by value.</summary>
    public bool RowEquals(int leftRow, int rightRow) {
        var a = Left.RecordSpan(leftRow);
        var b = Right.RecordSpan(rightRow);
        // The byte comparison is only a shortcut. Records that differ in bytes outside field
        // values, or after a string's NUL, still fall through to the per-field test.
        if (SameLayout && a.SequenceEqual(b)) return true;
        foreach (var pr in Pairs)
            if (!Fields.Equal(a, pr.A, b, pr.B)) return false;
        return true;
    }

    public readonly record struct Pair(T3DbField A, T3DbField B);
}

/// <summary>Composite key reading: 1..3 key parts combined into a RowKey.</summary>
internal sealed class KeyReader {
    private readonly T3DbTable _t;
    private readonly T3DbField[] _fields;
    private KeyReader(T3DbTable t, T3DbField[] fields) { _t = t; _fields = fields; }

    /// <summary>Build a reader over 1..3 key fields of a table (null if any is missing).</summary>
    public static KeyReader? For(T3DbTable t, string[] keyShorts) {
        // Zero parts, more than three parts, or any unknown field name yields null rather than a
        // partial reader.
        if (keyShorts.Length > 3 || keyShorts.Length == 0) return null;
        var fs = new T3DbField[keyShorts.Length];
        for (int i = 0; i < fs.Length; i++) {
            var f = t.Field(keyShorts[i]);
            if (f is null) return null;
            fs[i] = f;
        }
        return new KeyReader(t, fs);
    }

    public RowKey Key(int row) {
        var rec = _t.RecordSpan(row);
        ulong k0 = Part(rec, _fields[0]);
        // Unused key parts are zero, so a one-field key of 7 becomes (7, 0, 0).
        ulong k1 = _fields.Length > 1 ? Part(rec, _fields[1]) : 0;
        ulong k2 = _fields.Length > 2 ? Part(rec, _fields[2]) : 0;
        return new RowKey(k0, k1, k2);
    }

    // Numeric fields are read as-is; string parts (up to the first NUL) hash
    // with FNV-1a 64.
    private static ulong Part(ReadOnlySpan<byte> rec, T3DbField f) {
        if (!f.IsString) return Fields.ReadBits(rec, f.BitOffset, f.DepthBits);
        var s = Fields.StringSlot(rec, f);
        int n = s.IndexOf((byte)0);
        if (n >= 0) s = s[..n];
        ulong h = 14695981039346656037; // FNV-1a 64 offset basis
        foreach (byte c in s) { h ^= c; h *= 1099511628211; }
        // Setting the top bit means a string part never equals a numeric part below 2^63. An empty
        // string hashes to the offset basis with that bit set.
        return h | (1UL << 63); // distinct from the numeric range
    }
}
