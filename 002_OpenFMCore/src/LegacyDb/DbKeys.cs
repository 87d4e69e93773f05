/*
 * Row keys, per-table primary keys and the classified changes of one provider table, plus the
 * merge settings. A RowKey holds up to three 64-bit key parts (unused parts are zero). DbKeyMap
 * names every table and field and gives each table's schema key and unique alternates, taken from
 * the database metadata (key fields and index elements).
 */
namespace OpenFM.Core.LegacyDb;

public enum DbFieldType { Int, Real, String, Date }

public readonly record struct RowKey(ulong K0, ulong K1, ulong K2)
{
    public override string ToString() =>
        K2 != 0 ? $"({K0}, {K1}, {K2})" : K1 != 0 ? $"({K0}, {K1})" : K0.ToString();
}

/// <summary>One provider table versus vanilla; only <see cref="Skipped"/> is set when it cannot be paired.</summary>
public sealed class TableDelta
{
    public required string Short { get; init; }
    public required string Name { get; init; }
    public string? Skipped { get; init; }
    public List<int> AddedRows { get; } = [];
    public List<(int Provider, int Vanilla)> ModifiedRows { get; } = [];
    public int Unchanged { get; set; }
    public int Deleted { get; set; }
    public bool HasChanges => AddedRows.Count > 0 || ModifiedRows.Count > 0;
}

public sealed class DbKeyMap
{
    private readonly Dictionary<string, string> _tableNames;
    private readonly Dictionary<string, Dictionary<string, string>> _fieldNames;
    private readonly Dictionary<string, string[]> _keys;
    private readonly Dictionary<string, List<string[]>> _alternates;

    private DbKeyMap(string source, Dictionary<string, string> tableNames,
        Dictionary<string, Dictionary<string, string>> fieldNames,
        Dictionary<string, string[]> keys, Dictionary<string, List<string[]>> alternates)
    {
        Source = source; _tableNames = tableNames; _fieldNames = fieldNames; _keys = keys; _alternates = alternates;
    }

    /// <summary>Where the keys came from, for the log.</summary>
    public string Source { get; }
    /// <summary>Number of tables with a schema key.</summary>
    public int Count => _keys.Count;

    /// <summary>The fallback when the game ships no readable meta: no keys, so no table pairs.</summary>
    public static DbKeyMap BuiltIn { get; } = new("built-in", [], [], [], []);

    public static DbKeyMap FromMeta(DbMeta meta, string source)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var fields = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var keys = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var alternates = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
        foreach (DbMetaTable t in meta.Tables)
        {
            names[t.ShortName] = t.Name;
            fields[t.ShortName] = t.Fields.GroupBy(f => f.ShortName).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
            string[] key = t.Fields.Where(f => f.IsKey).Select(f => f.ShortName).ToArray();
            if (key.Length > 0) keys[t.ShortName] = key;
        }
        foreach (DbMetaIndex ix in meta.Indices)
        {
            if (ix.FieldShortNames.Count == 0) continue;
            if (!alternates.TryGetValue(ix.TableShortName, out var list)) alternates[ix.TableShortName] = list = [];
            list.Add(ix.FieldShortNames.ToArray());
        }
        return new DbKeyMap(source, names, fields, keys, alternates);
    }

    /// <summary>Replaces the schema key of the named tables (short name → key column shorts).</summary>
    public DbKeyMap WithOverrides(IReadOnlyDictionary<string, string[]>? overrides, Action<string>? log = null)
    {
        if (overrides is null || overrides.Count == 0) return this;
        var keys = new Dictionary<string, string[]>(_keys, StringComparer.Ordinal);
        foreach (var (table, key) in overrides)
        {
            keys[table] = key;
            log?.Invoke($"db-merge: table {TableName(table)}: key overridden to " + string.Join("+", key) + ".");
        }
        return new DbKeyMap(Source + " + overrides", _tableNames, _fieldNames, keys, _alternates);
    }

    public string TableName(string shortName) => _tableNames.GetValueOrDefault(shortName, shortName);
    public string[]? Keys(string shortName) => _keys.GetValueOrDefault(shortName);
    public IEnumerable<string[]> Alternates(string shortName) =>
        _alternates.TryGetValue(shortName, out var list) ? list : [];
    public string FieldName(string tableShort, string fieldShort) =>
        _fieldNames.TryGetValue(tableShort, out var f) && f.TryGetValue(fieldShort, out var n) ? n : fieldShort;
}

public enum DbBaseSelection { MostChanges, LastInstalled }

public enum AddedRowConflict { EarlierKept, LaterOverApplied }

public sealed class DbMergeOptions
{
    public bool Enabled { get; init; } = true;
    public DbBaseSelection BaseSelection { get; init; } = DbBaseSelection.MostChanges;
    public bool FieldLevelMerge { get; init; } = true;
    public AddedRowConflict AddedRowConflict { get; init; } = AddedRowConflict.LaterOverApplied;
    public bool PlaceholderStadiumYields { get; init; } = true;
    public string PlaceholderPrefix { get; init; } = "Placeholder";
    public IReadOnlyDictionary<string, string[]>? KeyOverrides { get; init; }

    public static DbMergeOptions Default { get; } = new();
    public static DbMergeOptions Disabled { get; } = new() { Enabled = false };
}
