/*
 * Classifies one provider database against the vanilla index, table by table. Rows are paired
 * through the key columns the index chose. Each table records added row indices, modified
 * (provider, vanilla) index pairs, an unchanged count and a deleted count. A table that cannot be
 * paired still gets an entry, but it carries only a Skipped reason, so callers check Skipped
 * before reading the row lists. Compute needs a VanillaIndex built beforehand.
 */
using System.IO.Hashing;

namespace OpenFM.Core.LegacyDb;

/// <summary>
/// What a provider's T3 database changed versus vanilla — each table classified as added rows
/// (no counterpart for its key in vanilla), modified rows (changed cells) or unchanged rows;
/// deletions are counted and reported but NEVER applied.
/// </summary>
public sealed class DbDelta
{
    public required string ProviderName { get; init; }
    public required T3DbFile Db { get; init; }
    public required Dictionary<string, TableDelta> Tables { get; init; }

    /// <summary>
    /// Short names of provider tables with no vanilla entry; each of them also gets a skipped
    /// TableDelta.
    /// </summary>
    public List<string> TablesNotInVanilla { get; } = [];

    public int TotalAdded => Tables.Values.Sum(t => t.AddedRows.Count);
    public int TotalModified => Tables.Values.Sum(t => t.ModifiedRows.Count);
    public int TotalDeleted => Tables.Values.Sum(t => t.Deleted);

    public static DbDelta Compute(VanillaIndex vanilla, T3DbFile db, string providerName, Action<string>? log = null)
    {
        var tables = new Dictionary<string, TableDelta>(StringComparer.Ordinal);
        var delta = new DbDelta { ProviderName = providerName, Db = db, Tables = tables };
        foreach (T3DbTable wT in db.Tables)
        {
            VanillaIndex.Entry? oT = vanilla.Table(wT.ShortName);
            if (oT is null)
            {
                delta.TablesNotInVanilla.Add(wT.ShortName);
                tables[wT.ShortName] = new TableDelta { Short = wT.ShortName, Name = vanilla.Keys.TableName(wT.ShortName), Skipped = "not in vanilla" };
                continue;
            }
            if (oT.Skipped is not null)
            {
                tables[wT.ShortName] = new TableDelta { Short = wT.ShortName, Name = oT.Name, Skipped = oT.Skipped };
                continue;
            }

            // Keys are read with the same columns vanilla was indexed by, so provider and vanilla
            // keys can be compared; null when the provider lacks one of those columns.
            KeyReader? reader = KeyReader.For(wT, oT.KeyShorts);
            if (reader is null)
            {
                tables[wT.ShortName] = new TableDelta { Short = wT.ShortName, Name = oT.Name, Skipped = "key column(s) " + string.Join("+", oT.KeyShorts) + " missing in provider" };
                continue;
            }

            var map = TableMap.Build(wT, oT.Table);
            var td = new TableDelta { Short = wT.ShortName, Name = oT.Name };
            var matched = new HashSet<int>();     // vanilla indices paired with a work row
            // Provider keys seen so far; a repeat means rows cannot be paired one-to-one.
            var seenKeys = new HashSet<RowKey>();
            string? duplicateKey = null;
            for (int i = 0; i < wT.RecordCount; i++)
            {
                RowKey key = reader.Key(i);
                if (!seenKeys.Add(key))
                { duplicateKey = key.ToString(); break; }
                // Index is non-null here because skipped vanilla entries already continued above;
                // a key vanilla does not know makes an added row.
                if (!oT.Index!.TryGetValue(key, out int oi))
                {
                    td.AddedRows.Add(i);
                    continue;
                }
                matched.Add(oi);
                if (map.RowEquals(i, oi)) td.Unchanged++;
                else td.ModifiedRows.Add((i, oi));
            }
            // A duplicate discards the partial result, and the whole table is reported as skipped
            // instead.
            if (duplicateKey is not null)
            {
                tables[wT.ShortName] = new TableDelta { Short = wT.ShortName, Name = oT.Name, Skipped = "duplicate key " + duplicateKey + " in provider" };
                continue;
            }
            // Vanilla rows no provider row paired with, e.g. 120 vanilla rows with 117 matched
            // gives 3; only counted, never applied.
            td.Deleted = oT.Table.RecordCount - matched.Count;
            tables[wT.ShortName] = td;
        }

        // Only skipped tables are logged here; row totals are reported by the caller.
        if (log is not null)
        {
            foreach (TableDelta td in tables.Values.Where(x => x.Skipped is not null))
                log($"db-merge: [{providerName}] table {td.Name}: skipped ({td.Skipped}).");
        }
        return delta;
    }
}
