/*
 * Loads a decrypted localization table database, binds each table that has both a numeric key
 * field and a string value field, and flattens every record into an in-memory entry list with a
 * per-key index. Load validates the bytes and the field layouts, then the constructor calls
 * BuildEntries, which fills three parallel structures that Get, Set, SetAt and the TSV helpers all
 * read. Edits are written into the underlying table records and into the cached entries together,
 * so Serialize returns bytes that include them. ToTsv and ApplyTsv round-trip the entries as
 * escaped key, tab and text lines, matching repeated keys by occurrence order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenFM.Core.LegacyDb;

namespace OpenFM.Core.Assets;

/// <summary>
/// Thrown when a .db file is encrypted rather than a plaintext t3db. FC26's
/// data/loc/*.db files are written through an AES block cipher over the t3db (the AES
/// key is held in the game executable). Decrypt first, then
/// <see cref="LocStringDb.Load(System.ReadOnlySpan{byte}, LocStringDb.LoadOptions)"/>.
/// </summary>
public sealed class LocStringDbEncryptedException : Exception
{
    public LocStringDbEncryptedException(string message) : base(message) { }
}

/// <summary>Thrown when the t3db is plaintext but doesn't carry the loc schema.</summary>
public sealed class LocStringDbFormatException : Exception
{
    public LocStringDbFormatException(string message) : base(message) { }
}

/// <summary>
/// A FIFA 26 string-localization database (data/loc/*.db, e.g. English(UK).db), read as a
/// <see cref="LegacyDb.T3DbFile"/>.
///
/// In its <b>plaintext</b> t3db form a loc .db carries the two tables:
///   * gFXC — the string table: a numeric message key → text.
///   * dMSI — a display/locale table for the same keys.
/// Both share the same u4 key field <c>jhKj</c> and value field <c>ZbYb</c>.
/// <see cref="Load(ReadOnlySpan{byte},LoadOptions)"/> binds those two fields wherever they
/// co-occur, so locales that only differ by table name load through the same code.
///
/// LOC FILES ARE ENCRYPTED AT REST: the shipped files pass through an AES block cipher
/// whose key is held in the game executable. <see cref="Load(ReadOnlySpan{byte},LoadOptions)"/>
/// detects the encrypted case by the missing magic and throws a clear
/// <see cref="LocStringDbEncryptedException"/>; this class's loading path works on
/// decrypted loc dbs.
/// </summary>
public sealed class LocStringDb
{
    /// <summary>The t3db string tables that share the loc key field: gFXC and dMSI.</summary>
    public static readonly string[] LocTableShortNames = { "gFXC", "dMSI" };

    /// <summary>The numeric message key field (field name "jhKj").</summary>
    public const string LocKeyField = "jhKj";
    /// <summary>The string value field ("ZbYb").</summary>
    public const string LocValueField = "ZbYb";

    /// <summary>
    /// Settings that Load reads once. KeyBias is later subtracted from every stored key in
    /// BuildEntries. When TableShortNames is set, it also fixes the binding order and so the order
    /// of Entries.
    /// </summary>
    public sealed class LoadOptions
    {
        /// <summary>Short t3db field name of the numeric key. Default "jhKj".</summary>
        public string KeyFieldShortName { get; init; } = LocKeyField;
        /// <summary>Short t3db field name of the string value. Default "ZbYb".</summary>
        public string ValueFieldShortName { get; init; } = LocValueField;
        /// <summary>Leave null to bind every table carrying both key and value fields
        /// (handles locale families that only differ by table name). Pass a list to restrict.</summary>
        public IReadOnlyList<string> TableShortNames { get; init; }
        /// <summary>Stored key = message key + bias; 0 = the raw value in the field. Override only
        /// for a build whose loc files store keys offset from their resource ids.</summary>
        public ulong KeyBias { get; init; } = 0;
    }

    /// <summary>
    /// The parsed file that Set and SetAt write into through the bound tables; Serialize re-encodes
    /// this same object.
    /// </summary>
    private readonly T3DbFile _db;
    private readonly ulong _keyBias;

    /// <summary>
    /// One (table, key field, value field) triple per table that passed Load's checks; its position
    /// here is the Bind half of each _rowOf pair.
    /// </summary>
    private readonly List<(T3DbTable Table, T3DbField Key, T3DbField Value)> _bindings;

    /// <summary>
    /// Entry i always corresponds to _rowOf[i]. Both lists grow together in BuildEntries and are
    /// afterwards only replaced element by element, so indices stay stable for SetAt and ApplyTsv.
    /// </summary>
    private readonly List<LocEntry> _entries = new();
    // entry index → (binding index, record index) so Set/SetAt work per-occurrence.
    private readonly List<(int Bind, int Record)> _rowOf = new();
    // duplicate keys are allowed → list of entry indices per key
    private readonly Dictionary<ulong, List<int>> _byKey = new();

    private LocStringDb(T3DbFile db, ulong keyBias,
        List<(T3DbTable Table, T3DbField Key, T3DbField Value)> bindings)
    {
        _db = db;
        _keyBias = keyBias;
        _bindings = bindings;
        // Must run after the fields above are assigned, since it reads _bindings and _keyBias.
        BuildEntries();
    }

    /// <summary>
    /// Reads a localization string database from a data/loc/*.db file.
    /// </summary>
    /// <param name="dbBytes">The raw file bytes.</param>
    /// <param name="options">Field/table names and key bias. When left at defaults, the
    /// gFXC and dMSI tables are bound wherever they carry both fields.</param>
    public static LocStringDb Load(ReadOnlySpan<byte> dbBytes, LoadOptions? options = null)
    {
        // A null argument means the default field names, every table, and a bias of zero.
        options ??= new LoadOptions();

        // Plaintext t3db opens with 'DB'. Anything else = the game's encrypted form.
        if (dbBytes.Length < 24 || dbBytes[0] != 'D' || dbBytes[1] != 'B')
        {
            // Inputs shorter than 24 bytes are rejected here as well, so a truncated plaintext
            // file reports as encrypted rather than as a format error.
            throw new LocStringDbEncryptedException(
                "This is not a plaintext t3db (missing 'DB' magic). FC26's data/loc/*.db files " +
                "are encrypted (AES block cipher over a t3db; key held in the game executable). " +
                "Decrypt the file first, then load the plaintext. See LocStringDb's file header " +
                "for the full analysis.");
        }

        T3DbFile file;
        // The reader takes an array, so the span is copied. Any parse failure is rethrown as the
        // format exception, so callers only need to catch the two exception types of this file.
        try { file = T3DbFile.Read(dbBytes.ToArray()); }
        catch (Exception ex) { throw new LocStringDbFormatException("t3db parse failed: " + ex.Message); }

        // Bind the key/value field pair wherever it co-occurs.
        var tableNames = options.TableShortNames;
        // With explicit names, tables are taken in the list's order and names matching no table
        // are dropped. Otherwise every table in file order is considered.
        var tables = tableNames == null
            ? file.Tables
            : (IEnumerable<T3DbTable>)tableNames
                .Select(file.Table)
                .Where(t => t != null)!;

        var bindings = new List<(T3DbTable, T3DbField, T3DbField)>();
        foreach (var t in tables)
        {
            var kf = t.Field(options.KeyFieldShortName);
            var vf = t.Field(options.ValueFieldShortName);
            // Tables missing either field are skipped silently. A table carrying both must pass
            // every check below, and one failing table aborts the whole load.
            if (kf != null && vf != null)
            {
                if (kf.IsString)
                    throw new LocStringDbFormatException(
                        $"Key field '{options.KeyFieldShortName}' in table '{t.ShortName}' is a string, not numeric.");
                if (!vf.IsString)
                    throw new LocStringDbFormatException(
                        $"Value field '{options.ValueFieldShortName}' in table '{t.ShortName}' is not a string field.");
                if (vf.DepthBits / 8 > t.RecordByteWidth)
                    throw new LocStringDbFormatException(
                        $"Table '{t.ShortName}' value field '{vf.ShortName}' is {vf.DepthBits / 8} B but the record " +
                        $"is only {t.RecordByteWidth} B — variable-length (heap) string storage, which this " +
                        $"reader does not decode yet. A decrypted loc sample is needed to finalize the heap layout.");
                // String-value reads/writes are byte-granular: a byte-aligned bit offset is mandatory.
                if ((vf.BitOffset & 7) != 0)
                    throw new LocStringDbFormatException(
                        $"Table '{t.ShortName}' value field '{vf.ShortName}' is not byte-aligned.");
                bindings.Add((t, kf, vf));
            }
        }

        // Throwing here means a loaded instance always has at least one binding. The message lists
        // every table present in the file.
        if (bindings.Count == 0)
            throw new LocStringDbFormatException(
                $"No table binds key '{options.KeyFieldShortName}' + value '{options.ValueFieldShortName}'. " +
                $"Tables present: {string.Join(", ", file.Tables.Select(t => t.ShortName))}.");

        return new LocStringDb(file, options.KeyBias, bindings);
    }

    /// <summary>Parses all (key,text) pairs from every bound table.</summary>
    private void BuildEntries()
    {
        // Clearing first means a repeated call rebuilds from the tables instead of appending
        // duplicates.
        _entries.Clear();
        _rowOf.Clear();
        _byKey.Clear();
        for (int b = 0; b < _bindings.Count; b++)
        {
            var (t, kf, vf) = _bindings[b];
            for (int i = 0; i < t.RecordCount; i++)
            {
                // Subtract the configured bias back out, then mask back to the field width.
                ulong key = (t.GetRaw(i, kf) - _keyBias) & DepthMask(kf.DepthBits);
                string text = t.GetString(i, vf);
                int ent = _entries.Count;
                _entries.Add(new LocEntry(key, text));
                _rowOf.Add((b, i));
                // Creating the list on first sight and then appending keeps each key's indices in
                // entry order.
                if (!_byKey.TryGetValue(key, out var idxs)) _byKey[key] = idxs = new List<int>();
                idxs.Add(ent);
            }
        }
    }

    /// <summary>
    /// The 64-bit case is split out because C# takes a ulong shift count modulo 64, so 1UL &lt;&lt;
    /// 64 is 1 and the mask would become zero. For example, 16 bits gives 0xFFFF.
    /// </summary>
    private static ulong DepthMask(int bits) => bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1UL;

    /// <summary>All parsed (key,text) pairs across every bound table.</summary>
    public IReadOnlyList<LocEntry> Entries => _entries;
    /// <summary>Number of (key,text) pairs parsed across every bound table.</summary>
    public int Count => _entries.Count;
    /// <summary>Short names of the bound tables.</summary>
    public IReadOnlyList<string> Tables => _bindings.Select(b => b.Table.ShortName).ToList();

    /// <summary>First text for <paramref name="key"/>, or null if absent.</summary>
    public string? Get(ulong key) =>
        _byKey.TryGetValue(key, out var idxs) ? _entries[idxs[0]].Value : null;
    /// <summary>Tries to get the first text for <paramref name="key"/>. Returns false if not found.</summary>
    public bool TryGet(ulong key, out string value)
    {
        if (_byKey.TryGetValue(key, out var idxs)) { value = _entries[idxs[0]].Value; return true; }
        // On a miss the out value is the empty string, not null as from Get.
        value = ""; return false;
    }

    /// <summary>True if the loaded db has any string for this key.</summary>
    public bool ContainsKey(ulong key) => _byKey.ContainsKey(key);

    /// <summary>
    /// Replaces the text of every occurrence of <paramref name="key"/>, across all
    /// bound tables. Returns how many strings changed. Throws if the value is longer than the
    /// string field can hold. Changes apply on <see cref="Serialize"/> into the t3db.
    /// </summary>
    /// <remarks>For per-occurrence control, iterate <see cref="Entries"/> and call
    /// <see cref="SetAt"/>.</remarks>
    public int Set(ulong key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // An unknown key changes nothing and returns 0 rather than throwing.
        if (!_byKey.TryGetValue(key, out var idxs)) return 0;
        int changed = 0;
        foreach (int ie in idxs)
        {
            // Occurrences that already hold the text are skipped, so they neither count toward the
            // result nor have to fit the field.
            if (_entries[ie].Value == value) continue;
            var (bi, ri) = _rowOf[ie];
            var (t, _, vf) = _bindings[bi];
            // Capacity is the field width in whole bytes, compared with the UTF-8 byte count
            // rather than the character count. A 256-bit field holds 32 bytes, so 32 ASCII letters
            // fit but 17 'é' characters, at 34 bytes, do not.
            int cap = vf.DepthBits / 8;
            int need = System.Text.Encoding.UTF8.GetByteCount(value);
            if (need > cap) throw new ArgumentException($"'{value}' is {need} bytes but the '{vf.ShortName}' field holds at most {cap}.");
            // The record is written and then the cached entry, so Serialize output and Entries
            // agree for this occurrence.
            t.SetString(ri, vf, value);
            _entries[ie] = _entries[ie] with { Value = value };
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Replaces the text of one specific entry by index (<see cref="Entries"/>
    /// ordering). The single-occurrence counterpart of <see cref="Set"/>.
    /// </summary>
    public void SetAt(int index, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The unsigned cast folds the negative case into the same bound check: -1 becomes
        // uint.MaxValue.
        if ((uint)index >= (uint)_entries.Count) throw new ArgumentOutOfRangeException(nameof(index));
        // An unchanged value returns before the capacity check, so re-applying existing text never
        // throws.
        if (_entries[index].Value == value) return;
        var (bi, ri) = _rowOf[index];
        var (t, _, vf) = _bindings[bi];
        int cap = vf.DepthBits / 8;
        int need = System.Text.Encoding.UTF8.GetByteCount(value);
        if (need > cap) throw new ArgumentException($"'{value}' is {need} bytes but the '{vf.ShortName}' field holds at most {cap}.");
        t.SetString(ri, vf, value);
        _entries[index] = _entries[index] with { Value = value };
    }

    /// <summary>The t3db file (with any <see cref="Set"/> changes applied), ready to write back
    /// out as plaintext.</summary>
    public byte[] Serialize() => _db.ToBytes();

    /// <summary>
    /// Emits <c>key\ttext\n</c> per entry, with backslash, tab and line breaks escaped.
    /// </summary>
    public static string ToTsv(LocStringDb db)
    {
        // Keys are written as the bias-removed values that ApplyTsv looks up, so an exported file
        // can be applied back unchanged.
        var sb = new System.Text.StringBuilder(db._entries.Count * 32);
        foreach (var e in db._entries)
            sb.Append(e.Key).Append('\t').Append(Escape(e.Value)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Applies a <c>key\ttext</c> TSV onto the loaded db via <see cref="SetAt"/>: the Nth line
    /// for a key maps onto the Nth occurrence of that key. Unknown keys are ignored; returns
    /// how many entries changed.
    /// </summary>
    public static int ApplyTsv(LocStringDb db, string tsv)
    {
        ArgumentNullException.ThrowIfNull(tsv);
        var applied = new Dictionary<ulong, int>();
        int changed = 0;
        // Splitting on '\n' and trimming the trailing carriage return accepts both LF and CRLF
        // files. Line breaks inside text cannot split a line, because ToTsv writes them escaped.
        foreach (var line in tsv.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            // Blank lines and lines starting with '#' are skipped, so comment lines may be added
            // to an exported file.
            if (l.Length == 0 || l[0] == '#') continue;
            int tab = l.IndexOf('\t');
            // Only the first tab separates key from text. Lines without a tab, or with a key that
            // is not an unsigned integer, are skipped without error.
            if (tab < 0 || !ulong.TryParse(l.AsSpan(0, tab), out ulong key)) continue;
            if (!db._byKey.TryGetValue(key, out var idxs)) continue;
            string text = Unescape(l[(tab + 1)..]);
            // Per-key seen-count: the Nth line for this key maps onto the Nth occurrence (file order).
            int seen = applied.TryGetValue(key, out var s) ? s : 0;
            applied[key] = seen + 1;
            // With key 42 occurring twice, three lines for 42 set the first and second
            // occurrences, and the third line is dropped.
            if (seen >= idxs.Count) continue; // more lines for this key than occurrences: ignore
            int ie = idxs[seen];
            // The counter has already advanced, so a line whose text matches still uses up its
            // occurrence. SetAt's capacity check applies here, so an over-long text throws out of
            // ApplyTsv.
            if (db._entries[ie].Value != text) { db.SetAt(ie, text); changed++; }
        }
        return changed;
    }

    /// <summary>
    /// Backslash is doubled first, so the backslashes added for tab, newline and carriage return
    /// are not doubled again. A tab becomes the two characters '\' and 't'. Strings with none of
    /// the four characters are returned as they are.
    /// </summary>
    private static string Escape(string s) => s.IndexOfAny(new[] { '\\', '\t', '\n', '\r' }) < 0
        ? s
        : new System.Text.StringBuilder(s.Length + 8)
            .Append(s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r")).ToString();

    /// <summary>
    /// Reverses Escape. A backslash before t, n, r or another backslash yields that control
    /// character or a single backslash. Before any other character it yields that character alone.
    /// A trailing lone backslash is kept.
    /// </summary>
    private static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            char n = s[++i];
            sb.Append(n switch
            {
                't' => '\t',
                'n' => '\n',
                'r' => '\r',
                '\\' => '\\',
                _ => n,
            });
        }
        return sb.ToString();
    }
}
