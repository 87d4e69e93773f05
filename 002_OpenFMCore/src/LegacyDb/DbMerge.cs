/*
 * Merges several provider databases into one. Each provider is diffed against the vanilla index
 * and one of them is chosen as base. The others' added and modified rows are then written into
 * MergedTable views of the base tables under per-row and per-field conflict rules. Modified rows
 * are written through the row spans MergedTable.Row returns, and added rows are appended as new
 * records. Tables that received appended rows are rebuilt with new counts and tail words before
 * the whole file is serialized. Every message also lands in DbMergeResult.Lines, and the result's
 * counters sum the per-table tallies.
 */
using System.Buffers.Binary;
using System.IO.Hashing;

namespace OpenFM.Core.LegacyDb;

/// <summary>Result of a database merge: the serialized T3 file plus a statistics digest.</summary>
public sealed class DbMergeResult
{
    /// <summary>Serialized database; the single provider's bytes when the merge was a pass-through.</summary>
    public required byte[] Bytes { get; set; }
    public required string BaseName { get; init; }
    /// <summary>
    /// Position of the base in the providers list.
    /// </summary>
    public int BaseIndex { get; init; }
    /// <summary>
    /// Count of all providers passed in, unreadable ones included.
    /// </summary>
    public int ProvidersMerged { get; init; }

    public int RowsAdded { get; set; }
    public int RowsUpdated { get; set; }
    public int RowsReplaced { get; set; }
    public int ConflictsBaseKept { get; set; }
    /// <summary>
    /// Skip counters count rows, not tables; SkippedNoTable also covers base tables that
    /// MergedTable.Create rejected.
    /// </summary>
    public int SkippedNoTable { get; set; }
    public int SkippedNoColumns { get; set; }
    public int SkippedTrailingIndex { get; set; }
    public int SkippedDeletedByBase { get; set; }
    public int SkippedTableFull { get; set; }

    /// <summary>
    /// Only rows actually written count as a change; skips and kept conflicts do not.
    /// </summary>
    public bool Changed => RowsAdded + RowsUpdated + RowsReplaced > 0;
    public List<string> Lines { get; } = [];
}

/// <summary>
/// Vanilla-delta DB merge: the last readable provider's database (when
/// <see cref="DbMergeOptions.BaseSelection"/> is <c>LastInstalled</c>) or otherwise the one with the
/// most changes is the base, and each other provider contributes the cells where it changed the
/// vanilla database, matched per table by declared primary key. Rows ADDED by mods pair with the
/// row of the same key in the base. Record widths never change: cells are copied by column short
/// (<see cref="TableMap"/>), appended rows keep the base table's record width and encoding. A base
/// table with trailing data gets no appended rows. Rows deleted by a mod are NEVER removed.
/// </summary>
public static class DbMerge
{
    /// <summary>
    /// Short names of the stadiums table, its id column and its name column, which get special
    /// conflict handling for added rows.
    /// </summary>
    public const string StadiumsShort = "QYeR";
    public const string StadiumIdShort = "fwCQ";
    public const string StadiumNameShort = "vIys";

    /// <param name="vanilla">Vanilla database bytes — only read, the snapshot stays untouched.</param>
    /// <param name="providers">(name, bytes) in install (load) order; only cells actually differing
    /// from the snapshot are applied, so unchanged copies contribute nothing.</param>
    public static DbMergeResult Merge(byte[] vanilla, IReadOnlyList<(string Name, byte[] Bytes)> providers,
        DbKeyMap keys, DbMergeOptions? options = null, Action<string>? log = null)
    {
        options ??= DbMergeOptions.Default;
        // An empty list is an error; a single provider is returned unparsed and unchanged, without
        // key overrides or statistics.
        if (providers.Count == 0) throw new ArgumentException("no database providers", nameof(providers));
        if (providers.Count == 1) return new DbMergeResult { Bytes = providers[0].Bytes, BaseName = providers[0].Name, BaseIndex = 0, ProvidersMerged = 1 };
        // Overrides must be applied before the vanilla index is built, because the index fixes
        // each table's key columns.
        keys = keys.WithOverrides(options.KeyOverrides, log);

        var lines = new List<string>();
        // Collects every message for the result while still forwarding it to the caller's log.
        Action<string> ox = s => { lines.Add(s); log?.Invoke(s); };

        VanillaIndex vIndex = VanillaIndex.Build(T3DbFile.Read(vanilla), keys, ox);

        // Parse once; LastInstalled takes the last readable database, otherwise the one with the
        // most added+modified rows is the base (ties go to the later provider).
        var parsed = new List<(int Index, string Name, T3DbFile Db, DbDelta Delta)>();
        for (int p = 0; p < providers.Count; p++)
        {
            (string name, byte[] pBytes) = providers[p];
            T3DbFile db;
            // An unreadable provider is skipped with a message; the indices p of the others stay
            // their positions in providers, so load-order comparisons still hold.
            try { db = T3DbFile.Read(pBytes); }
            catch (Exception e) { ox($"db-merge: [{name}] database unreadable ({e.Message}) — provider skipped."); continue; }
            DbDelta delta = DbDelta.Compute(vIndex, db, name, ox);
            ox($"db-merge: [{name}] (#{p}): +{delta.TotalAdded} added, ~{delta.TotalModified} modified, -{delta.TotalDeleted} deleted rows vs vanilla.");
            parsed.Add((p, name, db, delta));
        }
        // Reached only when every provider failed to parse.
        if (parsed.Count == 0) throw new InvalidDataException("db-merge: no readable database among the providers.");

        (int baseIndex, string baseName, T3DbFile newB, DbDelta baseDelta) = options.BaseSelection == DbBaseSelection.LastInstalled
            ? parsed[^1]
            : parsed.OrderByDescending(p => p.Delta.TotalAdded + p.Delta.TotalModified).ThenByDescending(p => p.Index).First();
        // Example of the non-LastInstalled choice: #0 with 5 added and 3 modified ties with #2 at
        // 8, and ThenByDescending picks #2.
        ox($"db-merge: base = '{baseName}' (#{baseIndex}, {options.BaseSelection}); deletions are never applied.");

        // Bytes stays empty until the merged file is serialized at the end.
        var result = new DbMergeResult { Bytes = [], BaseName = baseName, BaseIndex = baseIndex, ProvidersMerged = providers.Count };

        // One MergedTable per touched table short, created on first use and shared by all later
        // providers.
        var merged = new Dictionary<string, MergedTable>(StringComparer.Ordinal);
        // Filled only for stadiums rows a provider appended or won by the placeholder rule; read
        // when stadium-keyed tables meet a second added row.
        var stationOwner = new Dictionary<RowKey, int>();   // stadiums rows: which provider owns the row

        foreach ((int m, string mName, T3DbFile mDb, DbDelta mDelta) in parsed)
        {
            if (m == baseIndex) continue;                   // the base's own changes are already in place
            bool overlayOnBase = m > baseIndex;             // provider load order: who wins a cell/row the other also changed
            // Skipped tables and tables without changes are ignored; ordering by Short !=
            // StadiumsShort puts the stadiums table first (false sorts before true), so
            // stationOwner is filled before stadium-keyed tables are merged.
            foreach (TableDelta td in mDelta.Tables.Values.Where(t => t.Skipped is null && t.HasChanges).OrderBy(t => t.Short != StadiumsShort))
            {
                // Non-null: a TableDelta without a Skipped reason only exists for tables the
                // vanilla index holds.
                VanillaIndex.Entry oT = vIndex.Table(td.Short)!;
                T3DbTable wT = mDb.Table(td.Short)!;
                T3DbTable? bT = newB.Table(td.Short);
                // When the base lacks the table, every added and modified row of this provider's
                // table is counted as skipped.
                if (bT is null)
                {
                    result.SkippedNoTable += td.AddedRows.Count + td.ModifiedRows.Count;
                    ox($"db-merge: [{mName}] table {td.Name}: absent in the base DB — {td.AddedRows.Count + td.ModifiedRows.Count} row(s) skipped.");
                    continue;
                }
                if (!merged.TryGetValue(td.Short, out MergedTable? mt))
                {
                    // The base's own delta seeds BaseAdded and BaseModified; Create fails when the
                    // base lacks the key columns or repeats a key.
                    mt = MergedTable.Create(bT, oT, baseDelta.Tables.TryGetValue(td.Short, out TableDelta? baseTd) ? baseTd : null, out string? bad);
                    if (mt is null)
                    {
                        result.SkippedNoTable += td.AddedRows.Count + td.ModifiedRows.Count;
                        ox($"db-merge: [{mName}] table {td.Name}: base table unusable ({bad}) — rows skipped.");
                        continue;
                    }
                    merged[td.Short] = mt;
                }
                // map pairs provider columns with base columns and is used for writing; oMap pairs
                // them with vanilla columns and is used to find what this provider changed.
                var map = TableMap.Build(wT, bT);
                var oMap = TableMap.Build(wT, oT.Table);
                if (map.Pairs.Length == 0) { result.SkippedNoColumns += td.AddedRows.Count + td.ModifiedRows.Count; ox($"db-merge: [{mName}] table {td.Name}: no common columns with the base — rows skipped."); continue; }
                if (map.Pairs.Length < wT.Fields.Count)
                    ox($"db-merge: [{mName}] table {td.Name}: {wT.Fields.Count - map.Pairs.Length} column(s) absent/different in the base schema are not carried over.");
                // Non-null because Compute already built a reader with the same columns on this
                // table.
                KeyReader wKey = KeyReader.For(wT, oT.KeyShorts)!;

                // dropped counts single values Fields.Copy refused, reported as not fitting the
                // base column depth.
                int added = 0, modified = 0, replaced = 0, kept = 0, skipDeleted = 0, skipIndex = 0, skipFull = 0, dropped = 0;
                // Modified rows.
                foreach ((int wi, int oi) in td.ModifiedRows)
                {
                    RowKey key = wKey.Key(wi);
                    if (!mt.Index.TryGetValue(key, out int bi)) { skipDeleted++; continue; }   // the base removed that row (not applied)
                    // mChanged means the base delta or a recorded writer with a higher index than
                    // m touched this row, so a conflict rule applies.
                    bool mChanged = mt.BaseModified.Contains(key) || mt.BaseAdded.Contains(key)
                        || (mt.LastWriter.TryGetValue(key, out int w) && w > m);   // another provider touched this base row
                    Span<byte> bRow = mt.Row(bi), wRow = wT.RecordSpan(wi), oRow = oT.Table.RecordSpan(oi);
                    bool took = false;
                    // && binds before ||, so this branch runs when nobody else changed the row, or
                    // when this provider loads after the base and field-level merge is off. A
                    // changed row from an earlier provider without field-level merge falls through
                    // with took false and counts as kept.
                    if (!mChanged || overlayOnBase && !options.FieldLevelMerge)
                    {
                        if (mChanged)
                        {
                            // Whole-row overlay: every common column is copied, even ones this
                            // provider left at vanilla, overwriting the base's edits.
                            foreach (TableMap.Pair pr in map.Pairs)
                            {
                                if (Fields.Copy(wRow, pr.A, bRow, pr.B)) took = true; else dropped++;
                            }
                        }
                        else
                        {
                            // Only this provider changed the row: copy the fields it changed
                            // against vanilla into their base-side columns.
                            foreach (TableMap.Pair pr in oMap.Pairs)
                            {
                                // Columns still equal to vanilla are not this provider's change
                                // and are left alone.
                                if (Fields.Equal(wRow, pr.A, oRow, pr.B)) continue;
                                T3DbField? partner = map.Partner(pr.A);
                                // A changed column with no base counterpart cannot be carried
                                // over.
                                if (partner is null) continue;
                                if (Fields.Copy(wRow, pr.A, bRow, partner)) took = true; else dropped++;
                            }
                        }
                    }
                    else if (options.FieldLevelMerge)
                    {
                        // Both changed the row since vanilla: copy only the base-side fields
                        // THIS provider changed; the fields this provider left alone keep the
                        // base value. Later-over-earlier (overlayOnBase) takes the field
                        // whenever this provider changed it at all; earlier-over-later only
                        // while the base field still holds its vanilla value.
                        foreach (TableMap.Pair pr in oMap.Pairs)
                        {
                            if (Fields.Equal(wRow, pr.A, oRow, pr.B)) continue;
                            T3DbField? own = map.Partner(pr.A);
                            if (own is null) continue;
                            // An earlier provider only fills base fields that still hold vanilla,
                            // so the later base's own edits survive; a base column with no vanilla
                            // partner is left alone.
                            if (!overlayOnBase)
                            {
                                T3DbField? vb = mt.ToVanilla.Partner(own);
                                if (vb is null || !Fields.Equal(bRow, own, oRow, vb)) continue;
                            }
                            if (Fields.Copy(wRow, pr.A, bRow, own)) took = true; else dropped++;
                        }
                    }
                    // Any successful field write marks the row updated and records m as its last
                    // writer; otherwise the base row stands and counts as kept.
                    if (took) { modified++; mt.LastWriter[key] = m; }
                    else kept++;
                }
                // Added rows.
                bool stadiumsTable = td.Short != StadiumsShort && oT.KeyShorts.Length == 1 && oT.KeyShorts[0] == StadiumIdShort;
                foreach (int wi in td.AddedRows)
                {
                    RowKey key = wKey.Key(wi);
                    Span<byte> wRow = wT.RecordSpan(wi);
                    // A key absent from the base index is appended; a key already present was
                    // added by the base or by an earlier provider.
                    if (!mt.Index.TryGetValue(key, out int bidx))
                    {
                        // A base table with trailing data gets no appended rows; the row is
                        // counted under SkippedTrailingIndex.
                        if (bT.TrailingLength != 0) { skipIndex++; continue; }
                        // With 65534 base rows and none appended the row still fits and the count
                        // becomes 65535; the next one is refused.
                        if (bT.RecordCount + mt.Appended.Count >= 0xFFFF) { skipFull++; continue; }   // 16-bit record count of the rebuilt table
                        // The new record starts zeroed, so base columns the provider lacks stay
                        // zero.
                        var np = new byte[bT.RecordByteWidth];
                        foreach (TableMap.Pair pr in map.Pairs)
                        {
                            if (!Fields.Copy(wRow, pr.A, np, pr.B)) dropped++;
                        }
                        mt.Appended.Add(np);
                        // Appended rows are numbered after the base rows, e.g. with 100 base rows
                        // the first appended row gets 100, which Row maps to Appended[0].
                        mt.Index[key] = bT.RecordCount + mt.Appended.Count - 1;
                        mt.Owner[key] = m;
                        added++;
                        // TryAdd keeps the first provider to append a stadium as its owner.
                        if (td.Short == StadiumsShort) stationOwner.TryAdd(key, m);
                        continue;
                    }
                    // A second provider added a row under the same key.
                    int own = mt.Owner.TryGetValue(key, out int o) ? o : baseIndex;
                    Span<byte> cur = mt.Row(bidx);
                    bool yes;
                    string why;
                    // The placeholder rule comes first when enabled; it decides only when exactly
                    // one of the two rows is a placeholder.
                    if (td.Short == StadiumsShort && options.PlaceholderStadiumYields
                        && TryPlaceholderDecision(mt, cur, wT, wRow, options.PlaceholderPrefix, out bool ph))
                    {
                        why = "placeholder yields";
                        // The stadium's owner becomes whichever row survives, so stadium-keyed
                        // tables follow that choice.
                        stationOwner[key] = ph ? m : own;
                        yes = ph;
                    }
                    else if (stadiumsTable && stationOwner.TryGetValue(key, out int resOwner))
                    {
                        // Example: with the stadium owned by #3, #3 replaces a row owned by #1,
                        // but #1 never replaces a row owned by #3.
                        yes = m == resOwner && own != resOwner;        // the provider that owns the stadium owns the whole row
                        why = "follows the stadiums row owner";
                    }
                    else
                    {
                        // Plain load-order rule, e.g. owner #1 and m = 3: LaterOverApplied
                        // replaces the row, the other setting keeps #1.
                        yes = options.AddedRowConflict == AddedRowConflict.LaterOverApplied ? m > own : m < own;
                        why = options.AddedRowConflict.ToString();
                    }
                    // Owner indices are positions in providers, so providers[own] names the
                    // current owner.
                    string ownerName = own == baseIndex ? baseName : providers[own].Name;
                    if (yes)
                    {
                        // The whole row is overwritten with the provider's common columns, and
                        // ownership moves to m.
                        foreach (TableMap.Pair pr in map.Pairs)
                            if (!Fields.Copy(wRow, pr.A, cur, pr.B)) dropped++;
                        mt.Owner[key] = m;
                        replaced++;
                        ox($"db-merge: [{mName}] {td.Name} key {key}: added by both — took this mod's row over '{ownerName}' ({why}).");
                    }
                    else { kept++; ox($"db-merge: [{mName}] {td.Name} key {key}: added by both — kept '{ownerName}' row ({why})."); }
                }
                // Per-table tallies feed the result; dropped is only logged.
                result.RowsAdded += added;
                result.RowsUpdated += modified;
                result.RowsReplaced += replaced;
                result.ConflictsBaseKept += kept;
                result.SkippedDeletedByBase += skipDeleted;
                result.SkippedTrailingIndex += skipIndex;
                result.SkippedTableFull += skipFull;
                // A line is logged only when this table did something for this provider.
                if (added + modified + replaced + kept + skipDeleted + skipIndex + skipFull + dropped > 0)
                    ox($"db-merge: [{mName}] {td.Name}: +{added} added, ~{modified} updated, {replaced} replaced, {kept} kept, {skipDeleted} deleted-by-base, {skipIndex} skipped (trailing index), {skipFull} skipped (table full)" + (dropped > 0 ? $", {dropped} value(s) did not fit the base column depth" : "") + ".");
            }
        }

        // Rebuild every table that got appended rows; the other tables keep their bytes.
        var tables = new List<T3DbTable>(newB.Tables.Count);
        // Only tables with appended rows are rebuilt; tables that were only modified are reused as
        // they stand.
        foreach (T3DbTable t in newB.Tables)
            tables.Add(merged.TryGetValue(t.ShortName, out MergedTable? mt) && mt.Appended.Count > 0 ? mt.Rebuild() : t);
        // Version and HeaderHash are taken from the base file.
        var outFile = new T3DbFile { Version = newB.Version, HeaderHash = newB.HeaderHash, Tables = tables };
        byte[] bytes = outFile.ToBytes();
        // The value DbHeaderHash.Finalize returns over the serialized bytes is reported in the
        // summary line.
        uint hash = DbHeaderHash.Finalize(bytes);
        ox($"db-merge: result {bytes.Length:N0} B (base {providers[baseIndex].Bytes.Length:N0} B), headerHash 0x{hash:X8}; " +
           $"+{result.RowsAdded} added, ~{result.RowsUpdated} updated, {result.RowsReplaced} replaced, {result.ConflictsBaseKept} kept.");
        result.Bytes = bytes;
        result.Lines.AddRange(lines);
        return result;
    }

    /// <summary>
    /// Placeholder-aware handling of two providers adding a stadiums row under the same key.
    /// True when exactly one of the two rows under the key is a placeholder row (Name starts with
    /// the prefix); the placeholder row yields, whatever the providers' install order. When both
    /// or neither row is a placeholder, or Name is not a text column of the table, no decision
    /// is made.
    /// </summary>
    static bool TryPlaceholderDecision(MergedTable mt, Span<byte> cur, T3DbTable oT, ReadOnlySpan<byte> oRec, string prefix, out bool replace)
    {
        replace = false;
        T3DbField? cf = mt.Table.Field(StadiumNameShort), of = oT.Field(StadiumNameShort);
        // No decision unless both tables have the name column as a string column.
        if (cf is null || of is null || !cf.IsString || !of.IsString) return false;
        string a = Fields.ReadString(cur, cf), b = Fields.ReadString(oRec, of);
        // E.g. the current name starts with the prefix and the new one does not: pa is true, pb
        // false and replace true; the reverse keeps the current row.
        bool pa = a.StartsWith(prefix, StringComparison.Ordinal), pb = b.StartsWith(prefix, StringComparison.Ordinal);
        // Both or neither placeholder: the caller falls back to its other rules.
        if (pa == pb) return false;
        replace = pa;   // the later row wins when the earlier one was a placeholder
        return true;
    }

    /// <summary>The file's current state of one table while overlays are applied (delta rows inserted, added rows appended).</summary>
    sealed class MergedTable
    {
        public required T3DbTable Table { get; init; }   // base-side schema + original record bytes
        public required TableMap ToVanilla { get; init; } // base column -> vanilla column (overlay partners)
        public required Dictionary<RowKey, int> Index { get; init; }   // key -> record index (base rows + appended)
        public Dictionary<RowKey, int> Owner { get; } = [];            // key -> provider that owns the row so far (absent: the base)
        public Dictionary<RowKey, int> LastWriter { get; } = [];       // key -> last provider whose delta updated that base row
        public required HashSet<RowKey> BaseAdded { get; init; }       // rows the base delta added (no vanilla counterpart)
        public required HashSet<RowKey> BaseModified { get; init; }    // rows the base delta changed
        public List<byte[]> Appended { get; } = [];                    // new records, in the base table's record encoding

        /// <summary>
        /// Indices at or past RecordCount address Appended, matching how Index numbers appended
        /// rows.
        /// </summary>
        public Span<byte> Row(int idx) => idx >= Table.RecordCount ? Appended[idx - Table.RecordCount] : Table.RecordSpan(idx);

        public static MergedTable? Create(T3DbTable wT, VanillaIndex.Entry vt, TableDelta? wDelta, out string? why)
        {
            why = null;
            // Keys are read from the base table with vanilla's chosen columns; a base missing any
            // of them cannot be merged into.
            KeyReader? rk = KeyReader.For(wT, vt.KeyShorts);
            if (rk is null) { why = "key column missing"; return null; }
            var index = new Dictionary<RowKey, int>(wT.RecordCount);
            for (int i = 0; i < wT.RecordCount; i++)
            {
                RowKey k = rk.Key(i);
                // A repeated key in the base makes the table unusable, because rows could not be
                // located uniquely.
                if (!index.TryAdd(k, i)) { why = $"duplicate key {k}"; return null; }
            }
            var added = new HashSet<RowKey>();
            var modified = new HashSet<RowKey>();
            // A skipped or absent base delta leaves both sets empty, so every row counts as
            // untouched by the base.
            if (wDelta is not null && wDelta.Skipped is null)
            {
                foreach (int i in wDelta.AddedRows) added.Add(rk.Key(i));
                foreach ((int i, _) in wDelta.ModifiedRows) modified.Add(rk.Key(i));
            }
            // ToVanilla maps base columns to vanilla ones for the earlier-over-later field check.
            return new MergedTable { Table = wT, ToVanilla = TableMap.Build(wT, vt.Table), Index = index, BaseAdded = added, BaseModified = modified };
        }

        public T3DbTable Rebuild()
        {
            // Base records + appended records, followed by the rest of the original block.
            T3DbTable t = Table;
            // recBytes is where the original records end inside RawBlock, e.g. RecordsOffset 32
            // with 10 records of width 8 gives 112.
            int w = t.RecordByteWidth, newCount = t.RecordCount + Appended.Count;
            int recBytes = t.RecordsOffset + t.RecordCount * w;
            // The block grows by exactly the appended records, and everything after the original
            // records moves behind them.
            var block = new byte[t.RawBlock.Length + Appended.Count * w];
            t.RawBlock.AsSpan(0, recBytes).CopyTo(block);
            int o = recBytes;
            foreach (byte[] r in Appended) { r.CopyTo(block.AsSpan(o)); o += w; }
            t.RawBlock.AsSpan(recBytes).CopyTo(block.AsSpan(o));
            // 16-bit record count and capacity; a table that outgrew its capacity gets the
            // capacity raised to the new count so the file stays self-consistent.
            ushort count16 = checked((ushort)newCount);
            // The cast above throws on counts over 65535, which Merge's 0xFFFF check prevents;
            // capacity only ever grows.
            ushort cap16 = Math.Max(t.RecordCapacity, count16);
            // Count and capacity are written little-endian at block offsets 20 and 22 so the bytes
            // match the new properties.
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(20), count16);
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(22), cap16);
            // Per-table tail word over the rebuilt block.
            uint newTail = DbHeaderHash.FinalizeTableTail(block);
            // The tail word is computed over the finished block after the count fields are
            // written; every other header value is copied from the base table.
            return new T3DbTable
            {
                ShortName = t.ShortName, TableHash = t.TableHash, FormatVersion = t.FormatVersion,
                RecordByteWidth = t.RecordByteWidth, RecordBitWidth = t.RecordBitWidth,
                RecordCount = count16, RecordCapacity = cap16, TailWord = newTail,
                Fields = t.Fields, RawBlock = block, RecordsOffset = t.RecordsOffset,
            };
        }
    }
}
