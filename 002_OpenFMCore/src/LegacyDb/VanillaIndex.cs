/*
 * Builds, for every vanilla table, a dictionary from row key to record index, which the delta and
 * merge code use to pair provider rows with vanilla rows. Each table tries the schema key from
 * DbKeyMap first and then its alternates. The first candidate whose columns all exist and whose
 * keys are unique is kept. A table with no usable candidate is still listed, with a Skipped reason
 * and no Index.
 */
namespace OpenFM.Core.LegacyDb;

/// <summary>
/// Vanilla DB keyed rows: for every table the rows pair with the mods' rows through
/// the table's primary key (or a unique alternate key).
/// </summary>
public sealed class VanillaIndex
{
    /// <summary>
    /// One vanilla table's pairing state; Build sets exactly one of Index and Skipped on each
    /// entry.
    /// </summary>
    public sealed class Entry
    {
        public required T3DbTable Table { get; init; }
        public required string Name { get; init; }
        /// <summary>Shorts of the key column(s) the index below was built with — the schema key, or an alternate.</summary>
        public required string[] KeyShorts { get; init; }
        /// <summary>Key → row index. Null when <see cref="Skipped"/>.</summary>
        public Dictionary<RowKey, int>? Index { get; init; }
        /// <summary>Why the table cannot take part (e.g. no primary key, key not unique).</summary>
        public string? Skipped { get; init; }
    }

    public required T3DbFile Db { get; init; }
    public required DbKeyMap Keys { get; init; }
    private readonly Dictionary<string, Entry> _tables = new(StringComparer.Ordinal);

    /// <summary>
    /// Null when vanilla has no table with that short name, which DbDelta reports as a table not in
    /// vanilla.
    /// </summary>
    public Entry? Table(string shortName) => _tables.TryGetValue(shortName, out Entry? e) ? e : null;
    public IEnumerable<Entry> Tables => _tables.Values;

    public static VanillaIndex Build(T3DbFile vanilla, DbKeyMap keys, Action<string>? log = null)
    {
        var idx = new VanillaIndex { Db = vanilla, Keys = keys };
        foreach (T3DbTable t in vanilla.Tables)
        {
            string name = keys.TableName(t.ShortName);
            string[]? schemaKey = keys.Keys(t.ShortName);
            // The schema key first; if it is absent from the file or not unique, a unique
            // alternate stands in.
            var candidates = new List<string[]>();
            if (schemaKey is not null) candidates.Add(schemaKey);
            candidates.AddRange(keys.Alternates(t.ShortName));
            // With neither a schema key nor alternates, the table is kept as skipped with empty
            // KeyShorts.
            if (candidates.Count == 0)
            {
                idx._tables[t.ShortName] = new Entry { Table = t, Name = name, KeyShorts = [], Skipped = "no primary key known" };
                log?.Invoke($"db-merge: table {name} ({t.ShortName}): no primary key known — rows cannot be paired, table skipped.");
                continue;
            }

            string? why = null;
            Entry? chosen = null;
            foreach (string[] candidate in candidates)
            {
                KeyReader? reader = KeyReader.For(t, candidate);
                // ??= keeps the first failure reason, so the schema key's reason outranks those of
                // later alternates.
                if (reader is null) { why ??= "key column(s) " + string.Join("+", candidate) + " missing in vanilla"; continue; }
                var map = new Dictionary<RowKey, int>(t.RecordCount);
                string? dup = null;
                for (int i = 0; i < t.RecordCount; i++)
                {
                    RowKey k = reader.Key(i);
                    // TryAdd fails on the first repeated key, and the whole candidate is rejected
                    // rather than partially indexed.
                    if (!map.TryAdd(k, i)) { dup = k.ToString(); break; }
                }
                if (dup is not null)
                {
                    why ??= "key " + string.Join("+", candidate.Select(k => keys.FieldName(t.ShortName, k))) + " not unique in vanilla (e.g. " + dup + ")";
                    continue;
                }
                chosen = new Entry { Table = t, Name = name, KeyShorts = candidate, Index = map };
                // Reference comparison: candidates[0] is the schemaKey array itself, so only the
                // choice of an alternate is logged.
                if (candidate != schemaKey) log?.Invoke($"db-merge: table {name}: declared key is not unique — pairing by " + string.Join("+", candidate.Select(k => keys.FieldName(t.ShortName, k))) + ".");
                break;
            }
            // A failed table keeps the first candidate as KeyShorts and the first recorded reason,
            // with no Index.
            idx._tables[t.ShortName] = chosen
                ?? new Entry { Table = t, Name = name, KeyShorts = candidates[0], Skipped = why ?? "no usable key" };
            if (chosen is null) log?.Invoke($"db-merge: table {name}: {why} — table skipped.");
        }
        return idx;
    }
}
