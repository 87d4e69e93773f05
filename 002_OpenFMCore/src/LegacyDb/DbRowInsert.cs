/*
 * Adds one record to a table in a DbDocument in one of two ways. TryAppendRow fills the next
 * unused slot inside the existing raw block and changes the table in place. When no such slot
 * exists, it returns false with a note and changes nothing. AppendRowResized builds a new
 * T3DbTable whose block is one record longer, puts it into a new T3DbFile in place of the target,
 * and joins that file with the source's metadata into a new document. Both paths end in
 * ApplyValues, which converts each dictionary value by its column's type and writes it by column
 * name into the new last row.
 */
namespace OpenFM.Core.LegacyDb;

/// <summary>
/// Row-INSERT into a legacy <c>.dat</c> table via <b>block-resize</b> — the path for appending a record when
/// <see cref="T3DbTable.RecordCount"/> == <see cref="T3DbTable.RecordCapacity"/> (no spare slot). Grows the raw block by
/// exactly one record's bytes, bumps both counts, and lets <see cref="T3DbFile.Write"/> regenerate the directory
/// offsets + <c>totalSize</c> at write time.
///
/// <para><b>What is NOT cracked (verify in-game before trusting):</b> the file-level <c>headerHash</c> finalizer.
/// After a block-resize we therefore PRESERVE the original headerHash <i>verbatim</i> (which the game may accept,
/// since it's the file the game shipped, or may reject as not matching the grown block). This is the standing risk;
/// rebuilding the secondary index for tables that have one is required for THOSE tables and is not done here —
/// tables without trailing index data (e.g. stadiums/QYeR) are the supported target.</para>
/// </summary>
public static class DbRowInsert
{
    /// <summary>
    /// Place a NEW row into <paramref name="table"/> by writing into a spare on-disk slot — only legal
    /// when <see cref="T3DbTable.RecordCount"/> &lt; <see cref="T3DbTable.RecordCapacity"/> and the block physically
    /// holds that slot. <paramref name="values"/> maps column NAME -> raw value:
    /// INT columns take an integer; STRING columns take a <c>string</c>.
    /// Returns true and a note describing the slot that was filled. If the table is FULL or the spare slot does not
    /// physically exist, returns false with an explanatory note — call <see cref="AppendRowResized"/> to do a
    /// block-resize instead. Only the addressed table's block is mutated.
    /// </summary>
    public static bool TryAppendRow(DbDocument db, string table,
                                    System.Collections.Generic.IReadOnlyDictionary<string, object> values, out string note)
    {
        // find the target table by short name
        var view = db.Table(table);
        // An unknown table name is reported through the note rather than thrown, and nothing is
        // touched.
        if (view is null) { note = $"no table '{table}' in this database."; return false; }
        T3DbTable t = view.Table;

        int width = t.RecordByteWidth;
        // The next free slot begins right after the live records: RecordsOffset 72, RecordCount 10
        // and width 12 give 72 + 10*12 = 192.
        int nextOffset = t.RecordsOffset + t.RecordCount * width;
        // spare slot only exists if reserved capacity > live count and the block is physically big enough to hold it.
        // count==capacity means the next slot is past the end of the block.
        if (t.RecordCount >= t.RecordCapacity)
        {
            // A count at or above capacity means no reserved slot is left; the note points to the
            // resize path, and the method returns before any byte is written.
            note = $"table '{table}' is FULL (count==capacity=={t.RecordCount}). In-place append is impossible; " +
                   $"a new row needs a BLOCK-RESIZE: enlarge RawBlock by {width} B, bump recordCount & " +
                   $"recordCapacity, then T3Db.Write regenerates the directory offsets + totalSize (already supported). " +
                   $"Residual game-load unknowns: (1) the 32-bit file headerHash @0x14 finalizer is uncracked (FET recomputes " +
                   $"it, so verbatim-preserve may be rejected on load) and (2) tables with a trailing secondary index need an " +
                   $"index rebuild — stadiums(QYeR) has none, so headerHash is its only gate. Call AppendRowResized() to perform the resize.";
            return false;
        }
        // The header can claim capacity the block does not hold: with the numbers above the slot
        // needs bytes up to 204, so a 192-byte block fails here, again with nothing written.
        if (t.RawBlock.Length < nextOffset + width)
        {
            note = $"table '{table}' reports spare capacity ({t.RecordCount}/{t.RecordCapacity}) but its block " +
                   $"is only {t.RawBlock.Length} B (sized for {t.RecordCount} live records) — no physical slot " +
                   $"to fill in place. Shipped DBs are always exactly-sized, so use AppendRowResized().";
            return false;
        }

        // Next spare slot = record #RecordCount. Zero it, bump the live count in the header, then set its values.
        bool hadTrailing = t.RawBlock.Length > t.RecordsOffset + t.RecordCapacity * width; // data beyond the capacity slots
        // The slot is zeroed through RawBlock directly because it still lies at RecordCount, and
        // T3DbTable's row accessors reject any row at or past RecordCount; the count is raised
        // next, before the row is filled.
        t.RawBlock.AsSpan(nextOffset, width).Clear();
        t.RecordCount = (ushort)(t.RecordCount + 1);
        // Offset 20 is where ParseTable reads recordCount, so the header inside the block is kept
        // equal to the property.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(t.RawBlock.AsSpan(20), t.RecordCount);
        // recordCapacity stays — we filled a previously-unborn slot, it does NOT move the data block.
        DbHeaderHash.FinalizeTableTail(t.RawBlock); // keep the tail word in sync with the filled block

        // After the increment the new row is the last one, index RecordCount - 1; in the example
        // above, row 10.
        int newRow = t.RecordCount - 1;
        ApplyValues(view, newRow, values);
        note = $"appended row {newRow} into '{table}' in place (count now {t.RecordCount}); no reallocation, " +
               $"headerHash/directory/totalSize unchanged (value-edit-equivalent)." +
               (hadTrailing ? $" WARNING: table carries a secondary index beyond capacity; the index was NOT updated for the new row." : "");
        return true;
    }

    /// <summary>
    /// <b>Block-resize (upsize)</b> row INSERT: grow <paramref name="table"/>'s raw block by exactly one record
    /// (<see cref="T3DbTable.RecordByteWidth"/> bytes appended zeroed), bump <c>recordCount</c> AND
    /// <c>recordCapacity</c>, then fill the new row. <b>All other tables are kept VERBATIM</b> — the file is rebuilt
    /// with every NON-target table's raw block unchanged and only the target block byte-extended;
    /// <see cref="T3DbFile.Write"/> then regenerates the directory offsets + <c>totalSize</c> at serialize time.
    /// Returns the resized <see cref="DbDocument"/>; the source document's file is not modified.
    ///
    /// <para><b>Preconditions / limitations:</b> the target table must have NO trailing secondary-index data
    /// (<see cref="T3DbTable.TrailingLength"/> == 0); otherwise the index would be stale for the new row and we
    /// throw. <b>stadiums (QYeR)</b> has none, so it is the target. The 32-bit file <c>headerHash</c> is
    /// left VERBATIM — the standing in-game-verify gate; see the class doc.</para>
    /// </summary>
    public static DbDocument AppendRowResized(DbDocument db, string table,
                                              System.Collections.Generic.IReadOnlyDictionary<string, object> values, out string note)
    {
        // Unlike TryAppendRow, a missing table throws ArgumentException here, since this method
        // has no false return.
        var view = db.Table(table) ?? throw new System.ArgumentException($"no table '{table}' in this database.");
        T3DbTable t = view.Table;
        // TrailingLength counts the bytes after the live records, so zero means the block ends
        // exactly at the last record; that is what lets the copy below take the whole block and
        // put the new record at its end.
        if (t.TrailingLength != 0)
            throw new System.InvalidOperationException(
                $"table '{table}' has {t.TrailingLength} B of secondary-index data; row-insert needs an " +
                $"index rebuild (not implemented). Only trailing-free tables (e.g. stadiums/QYeR) are supported.");

        int width = t.RecordByteWidth;
        // --- grow ONLY this block: copy old block through the record array, then a fresh zero-filled record --- 
        int oldRecordBytes = t.RecordCount * width;
        // Example: RecordsOffset 72 and 10 records of 12 bytes with no trailing bytes make a
        // 192-byte block; grown is 204 bytes, bytes 0..191 are copied and 192..203 stay zero as
        // the new record.
        byte[] grown = new byte[t.RawBlock.Length + width];
        t.RawBlock.AsSpan(0, t.RecordsOffset + oldRecordBytes).CopyTo(grown);   // header + old records; appended record zeroed
        // header counts: recordCount += 1, recordCapacity += 1
        ushort newCount = checked((ushort)(t.RecordCount + 1));
        // Both increments are checked, so a count or capacity already at 65535 throws
        // OverflowException; at that point only the new array has been written and db is
        // unchanged.
        ushort newCapacity = checked((ushort)(t.RecordCapacity + 1));
        // Offsets 20 and 22 are where ParseTable reads recordCount and recordCapacity, so the
        // grown block's header matches the counts given to the new table.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(grown.AsSpan(20), newCount);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(grown.AsSpan(22), newCapacity);
        // Keep the in-block tail word in sync with the grown block; this also yields the new tail word the rebuilt
        // descriptor must carry.
        uint grownTail = DbHeaderHash.FinalizeTableTail(grown);   // writes it into grown; returns the tail word

        // RecordsOffset stays the same because the header and descriptors are copied unchanged;
        // Fields is the same list object as the source table's, while RawBlock is the new array.
        var grownTable = new T3DbTable
        {
            ShortName = t.ShortName, TableHash = t.TableHash, FormatVersion = t.FormatVersion,
            RecordByteWidth = t.RecordByteWidth, RecordBitWidth = t.RecordBitWidth,
            RecordCount = newCount, RecordCapacity = newCapacity, TailWord = grownTail,
            Fields = t.Fields, RawBlock = grown, RecordsOffset = t.RecordsOffset,
        };
        // Rebuild the file: every OTHER table keeps its ORIGINAL raw block byte-for-byte; only the target table's
        // block is the extended one.
        var tables = db.Db.Tables.Select(x => ReferenceEquals(x, t) ? grownTable : x).ToList();
        // The Select swaps by reference identity with the table taken from db, so every other
        // entry is the same T3DbTable instance the source file holds, not a copy. Version and
        // HeaderHash are carried over from the source file unchanged.
        var grownFile = new T3DbFile { Version = db.Db.Version, HeaderHash = db.Db.HeaderHash, Tables = tables };
        var result = DbDocument.Join(grownFile, db.Meta);

        // fill the new (last) row via the same column-name path used by the in-place path
        ApplyValues(result.Table(table), newCount - 1, values);
        // t is the source table, which is never modified here, so t.RecordCount is still the old
        // count, giving notes such as 10->11.
        note = $"grew '{table}' {t.RecordCount}->{newCount} records (+{width} B block); directory + totalSize " +
               $"regenerate on Save. headerHash preserved verbatim (undecoded finalizer = the game-load risk).";
        return result;
    }

    /// <summary>
    /// Values are written one column at a time in the dictionary's enumeration order. An unknown
    /// column name or a failed conversion throws partway through, and the columns already written
    /// stay written; in TryAppendRow the row has by then already been counted.
    /// </summary>
    private static void ApplyValues(DbTableView view, int row,
                                    System.Collections.Generic.IReadOnlyDictionary<string, object> values)
    {
        foreach (var (k, v) in values)
        {
            DbColumn col = view.Column(k) ?? throw new System.ArgumentException($"table '{view.Name}': no column '{k}'.");
            switch (col.Type)
            {
                // Int columns go through ToLong, so an int, a short or a numeric string all arrive
                // as a signed 64-bit value.
                case DbFieldType.Int:
                    view.SetInt(row, col, ToLong(v)); break;
                // Values are formatted with the invariant culture, so 1.5 becomes "1.5" in any
                // locale; a null value ends up as the empty string.
                case DbFieldType.String:
                    view.SetString(row, col, System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""); break;
                // Every other column type receives an unsigned value through ToULong.
                default:
                    view.SetRaw(row, col, ToULong(v)); break;
            }
        }
    }

    /// <summary>
    /// Integral types widen directly, and a ulong above long.MaxValue throws OverflowException
    /// through the checked cast. Strings are parsed with the invariant culture ("-3" gives -3,
    /// "1,000" throws FormatException), and anything else goes to Convert.ToInt64.
    /// </summary>
    private static long ToLong(object v) => v switch
    {
        long l => l, int i => i, short s => s, byte b => b, uint u => u, ulong ul => checked((long)ul),
        string str => long.Parse(str, System.Globalization.CultureInfo.InvariantCulture), _ => System.Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Negative long or int values throw OverflowException through the checked casts, so -1 is
    /// rejected instead of wrapping to a huge value; types not listed, such as short or byte, go
    /// through Convert.ToUInt64, which also rejects negatives.
    /// </summary>
    private static ulong ToULong(object v) => v switch
    {
        ulong ul => ul, long l => checked((ulong)l), int i => checked((ulong)i), uint u => u,
        string str => ulong.Parse(str, System.Globalization.CultureInfo.InvariantCulture), _ => System.Convert.ToUInt64(v, System.Globalization.CultureInfo.InvariantCulture),
    };
}
