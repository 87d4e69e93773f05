/*
 * Converts a table view to and from delimited text. Export writes a header of column names and one
 * line per row, using each cell's text form. Import matches header names to columns and writes
 * changed cells back by row position. A comma separator turns on quoting on both sides, so Escape
 * and SplitLine undo each other for cells containing commas or quotes; a tab separator replaces
 * tabs and newlines with spaces on export and splits plainly on import. Import never adds or
 * removes rows.
 */
namespace OpenFM.Core.LegacyDb;

/// <summary>
/// Game&lt;-&gt;text interop: export a table to delimited text with a header of column names, and import
/// it back. Values go through the table view's text form of each cell.
/// </summary>
public static class DbTextInterop
{
    /// <summary>Write a delimited export: header = column names, one line per row.
    /// <paramref name="sep"/>=',' → RFC-4180 CSV (quote fields containing the separator/quote/newline,
    /// `""` escape) so punctuation-bearing text round-trips; '\t' → the legacy lossy TSV.</summary>
    public static void ExportTable(DbTableView view, TextWriter w, char sep = '\t')
    {
        // Column names are written without escaping, so the header line depends on names that
        // contain no separator.
        w.Write(string.Join(sep, view.Columns.Select(c => c.Name)));
        w.Write('\n');
        // Every row, the last included, ends in '\n'; an empty table produces just the header
        // line.
        for (int r = 0; r < view.RowCount; r++)
        {
            for (int c = 0; c < view.Columns.Count; c++)
            {
                if (c > 0) w.Write(sep);
                w.Write(Escape(view.GetText(r, view.Columns[c]), sep));
            }
            w.Write('\n');
        }
    }

    public static string ExportTableToString(DbTableView view, char sep = '\t')
    {
        var sb = new System.Text.StringBuilder();
        // The builder is read inside the using block, after ExportTable has written everything
        // through the writer.
        using (var w = new StringWriter(sb)) { ExportTable(view, w, sep); return sb.ToString(); }
    }

    /// <summary>Write the delimited export to a file as UTF-8 (no BOM) with Unix '\n' row endings —
    /// convenience wrapper over <see cref="ExportTable"/>. <see cref="ImportTable"/> strips a trailing
    /// '\r', so this round-trips cleanly even on CRLF editors.</summary>
    public static void ExportTableToFile(DbTableView view, string path, char sep = '\t')
    {
        // append: false truncates any existing file at path.
        using var w = new StreamWriter(path, append: false, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        ExportTable(view, w, sep);
    }

    public sealed record ImportResult(int RowsUpdated, int CellsChanged, int ColumnsMatched, int ColumnsIgnored,
                                      IReadOnlyList<string> Errors);

    /// <summary>Apply a delimited file to a table: the header row maps to columns (unknown and
    /// non-updatable, non-key columns are ignored); data rows are positional row 0..N-1 (row add/delete
    /// is not supported). A cell that cannot be set is collected as an error, or thrown when
    /// <paramref name="strict"/> is true.</summary>
    public static ImportResult ImportTable(DbTableView view, TextReader r, char sep = '\t', bool strict = false)
    {
        // An empty reader gives zero counts and a single error instead of an exception, even in
        // strict mode.
        string? headerLine = r.ReadLine();
        if (headerLine is null) return new ImportResult(0, 0, 0, 0, new[] { "empty file" });
        string[] cols = SplitLine(headerLine, sep);
        // matched is indexed by header position, so cell i of each data line goes to matched[i];
        // unknown names and derived columns leave a null there.
        DbColumn?[] matched = new DbColumn?[cols.Length];
        int matchedCount = 0, ignored = 0;
        for (int i = 0; i < cols.Length; i++)
        {
            DbColumn? c = view.Column(cols[i].Trim());
            if (c is null) { ignored++; continue; }
            if (!c.IsUpdatable && !c.IsKey) { matched[i] = null; ignored++; continue; } // derived columns never overwritten
            // Key columns that are not updatable still count as matched, but the IsUpdatable test
            // in the row loop skips them. For a header name,id,calc with id a non-updatable key
            // and calc derived, ColumnsMatched is 2, ColumnsIgnored is 1, and only name is
            // written.
            matched[i] = c; matchedCount++;
        }

        var errors = new List<string>();
        int rowsUpdated = 0, cellsChanged = 0;
        int line = 1, row = 0;
        string? ln;
        while ((ln = r.ReadLine()) != null)
        {
            line++;
            // A quoted CSV field may span physical lines; join them until the quotes balance.
            while (sep == ',' && ln.Count(ch => ch == '"') % 2 != 0 && r.ReadLine() is string more) { ln = ln.TrimEnd('\r') + "\n" + more; line++; }
            // With more than one column, a blank line is skipped without using up a table row.
            if (ln.Length == 0 && cols.Length > 1) continue;
            // The first surplus line adds one error and ends the import; no line after it is read.
            if (row >= view.RowCount)
            {
                errors.Add($"line {line}: file has more rows than the table has records ({view.RowCount}); " +
                           "row add/delete is not supported yet — extra lines ignored.");
                break;
            }
            string[] cells = SplitLine(ln, sep);
            bool any = false;
            // Cells beyond the header width are ignored, and a short line leaves its remaining
            // columns untouched.
            for (int i = 0; i < cols.Length && i < cells.Length; i++)
            {
                DbColumn? col = matched[i];
                if (col is null || !col.IsUpdatable) continue;
                // A cell whose current text already equals the file's text is skipped, so
                // CellsChanged counts only real differences and an unchanged export imports back
                // with zero changes.
                if (view.GetText(row, col) == cells[i]) continue;
                try { view.SetText(row, col, cells[i]); cellsChanged++; any = true; }
                catch (Exception ex)
                {
                    string msg = $"line {line}, column '{col.Name}': {ex.Message}";
                    // In strict mode the first failure throws, but cells set earlier in the same
                    // import stay changed.
                    if (strict) throw new InvalidDataException(msg, ex); else errors.Add(msg);
                }
            }
            // RowsUpdated counts rows with at least one change, while row advances for every
            // line that is not skipped.
            if (any) rowsUpdated++;
            row++;
        }
        return new ImportResult(rowsUpdated, cellsChanged, matchedCount, ignored, errors);
    }

    /// <summary>Escape a single field for output. For ','-separated CSV: if the value contains the
    /// separator, a quote, or a newline, wrap it in `"` and double internal quotes (`""`) —
    /// RFC-4180 minimal quoting, so it round-trips through CSV. For the TSV path (sep '\t'), keep the
    /// legacy behaviour: neutralize the delimiter and newlines with a space (lossy by design for TSV).</summary>
    private static string Escape(string value, char sep) =>
        sep == ',' && (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : sep == '\t' ? value.Replace('\t', ' ').Replace("\r", "").Replace("\n", " ") : value;

    /// <summary>Split one line. For ','-separated input, honour `"…"` quoting so quoted fields
    /// (with embedded commas/quotes) come back as one cell — the inverse of the CSV
    /// <see cref="Escape"/> path. Any other separator uses a plain split. Trailing '\r' is trimmed first.</summary>
    private static string[] SplitLine(string line, char sep)
    {
        // TrimEnd removes every trailing '\r', which covers CRLF line endings.
        line = line.TrimEnd('\r');
        // Tab and any other separator split plainly with no quote handling, so a separator inside
        // a cell produces an extra cell.
        if (sep != ',') return line.Split(sep);

        var cells = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool inQuotes = false;
        // Inside quotes, a doubled quote yields one quote and a single quote closes the field;
        // outside, a quote opens one and a comma ends the cell. Example: a,"b,""c""" splits into a
        // and b,"c".
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; } // escaped ""
                    else inQuotes = false;                                                   // closing quote
                }
                else cur.Append(c);
            }
            else if (c == '"') inQuotes = true;                                              // opening quote
            else if (c == ',') { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The final cell is always added, so a line ending in a comma gives a trailing empty cell
        // and an empty line gives one empty cell.
        cells.Add(cur.ToString());
        return cells.ToArray();
    }
}
