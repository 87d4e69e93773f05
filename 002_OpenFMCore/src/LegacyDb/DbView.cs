/*
 * Joins a bit-packed table file with its separately loaded schema so cells can be read and written
 * by column name. Join walks each binary table, matches it to a schema table by ShortName, and
 * pairs fields by ShortName, refusing any pair whose bit depths differ. DbTableView then routes
 * every cell access through the joined DbColumn: integers pass through the schema's Decode/Encode,
 * strings through the table's string accessors, and all other types as raw bits. Save writes only
 * the binary, so the schema file must be kept alongside it.
 */
using System.Globalization;

namespace OpenFM.Core.LegacyDb;

/// <summary>
/// One bit-packed column, joined <c>.t3db</c> field + <c>.t3` meta</c> entry (same ShortName,
/// matching depth). The storage is a 32-bit unsigned integer; <see cref="Meta"/> says how to read it.
/// </summary>
public sealed class DbColumn
{
    public required T3DbField Field { get; init; }
    public required DbMetaField Meta { get; init; }

    public string Name => Meta.Name;
    public string ShortName => Field.ShortName;
    public DbFieldType Type => Meta.Type;
    public bool IsKey => Meta.IsKey;
    public bool IsUpdatable => Meta.IsUpdatable;
    /// <summary>Meta-only FK parent table (doesn't change the bits).</summary>
    public string FkParentTable => Meta.FkParentTable;
}

/// <summary>
/// One table: the <c>.t3db</c> rows joined with the <c>.t3` meta</c> schema, with schema-driven column
/// access. Column lookup accepts the full name or the 8-char ShortName.
/// </summary>
public sealed class DbTableView
{
    public required T3DbTable Table { get; init; }
    public required DbMetaTable Meta { get; init; }
    /// <summary>In meta order — the column order of the joined join (every meta field a .t3db field has).</summary>
    public required IReadOnlyList<DbColumn> Columns { get; init; }

    public string Name => Meta.Name;
    public string ShortName => Table.ShortName;
    public int RowCount => Table.RecordCount;

    public DbColumn? Column(string nameOrShort)
    {
        // Full names match case-insensitively but ShortNames only exactly, and the first column
        // matching either way wins, so a full name equal to another column's ShortName resolves to
        // whichever comes first in meta order.
        foreach (var c in Columns)
            if (c.Name.Equals(nameOrShort, StringComparison.OrdinalIgnoreCase) || c.ShortName == nameOrShort)
                return c;
        return null;
    }

    public DbColumn RequireColumn(string name) =>
        Column(name) ?? throw new ArgumentException($"Table {Name}: no column '{name}'.");

    /// <summary>
    /// The raw slot goes through the schema's Decode rather than being returned as stored, and
    /// SetInt runs the reverse Encode before storing, so GetRaw and GetInt need not agree for the
    /// same cell.
    /// </summary>
    public long GetInt(int row, DbColumn c) => c.Meta.Decode(Table.GetRaw(row, c.Field));
    public void SetInt(int row, DbColumn c, long value) => Table.SetRaw(row, c.Field, c.Meta.Encode(value));

    public string GetString(int row, DbColumn c) => Table.GetString(row, c.Field);
    public void SetString(int row, DbColumn c, string value) => Table.SetString(row, c.Field, value);

    /// <summary>The raw <c>depth</c>-bit slot (works for every field type).</summary>
    public ulong GetRaw(int row, DbColumn c) => Table.GetRaw(row, c.Field);
    public void SetRaw(int row, DbColumn c, ulong value) => Table.SetRaw(row, c.Field, value);

    /// <summary>The cell as text — int/enum (signed), string, or raw depth for float/misc.</summary>
    public string GetText(int row, DbColumn c) => c.Type switch
    {
        DbFieldType.Int => GetInt(row, c).ToString(CultureInfo.InvariantCulture),
        DbFieldType.String => GetString(row, c),
        _ => GetRaw(row, c).ToString(CultureInfo.InvariantCulture),   // FieldFloat / FieldMisc as raw bits
    };

    /// <summary>Writes <paramref name="text"/> using the column's own reader. Floats are raw bit
    /// patterns.</summary>
    public void SetText(int row, DbColumn c, string text)
    {
        // Numeric text is trimmed and parsed with the invariant culture, so " 42 " stores 42 while
        // "4,2" or an out-of-range number throws from Parse; string text is passed on untouched,
        // spaces included.
        switch (c.Type)
        {
            case DbFieldType.Int: SetInt(row, c, long.Parse(text.Trim(), CultureInfo.InvariantCulture)); break;
            case DbFieldType.String: SetString(row, c, text); break;
            default: SetRaw(row, c, ulong.Parse(text.Trim(), CultureInfo.InvariantCulture)); break;
        }
    }

    /// <summary>Copies one row from another table by ShortName — used when inserting a new row.</summary>
    public void CopyRowFrom(int destRow, DbTableView src, int srcRow)
    {
        // Columns are matched by ShortName and copied only when the destination has one of the
        // same bit depth; any other column is skipped without error, leaving that destination cell
        // as it was.
        foreach (var srcCol in src.Columns)
        {
            var dst = Column(srcCol.ShortName);
            if (dst is null || dst.Field.DepthBits != srcCol.Field.DepthBits) continue;
            // Strings go through the string accessors and every other type as raw bits, so integer
            // values are copied exactly without a Decode/Encode round trip.
            if (dst.Type == DbFieldType.String) SetString(destRow, dst, src.GetString(srcRow, srcCol));
            else SetRaw(destRow, dst, src.GetRaw(srcRow, srcCol));
        }
    }
}

/// <summary>
/// A whole <c>.t3db</c> joined with its <c>.t3` meta</c>. The binary and the meta are separate files;
/// both must correspond to the same FM2 version — neither embeds its own schema.
/// </summary>
public sealed class DbDocument
{
    public required T3DbFile Db { get; init; }
    public required DbMeta Meta { get; init; }
    /// <summary>Only the tables present in both the binary and the meta.</summary>
    public required IReadOnlyList<DbTableView> Tables { get; init; }

    public DbTableView? Table(string nameOrShort)
    {
        // Same rule as column lookup: case-insensitive full name or exact ShortName, first match
        // wins.
        foreach (var t in Tables)
            if (t.Name.Equals(nameOrShort, StringComparison.OrdinalIgnoreCase) || t.ShortName == nameOrShort)
                return t;
        return null;
    }

    public DbTableView RequireTable(string name) =>
        Table(name) ?? throw new ArgumentException($"No table '{name}'.");

    /// <summary>Loads both files and joins them, column by column. Fails if a shared ShortName has a
    /// different depth between the two files (it would mean the binary and the meta are of different formats).</summary>
    public static DbDocument Load(string dbPath, string metaPath) =>
        Join(T3DbFile.Read(dbPath), DbMeta.Load(metaPath));

    public static DbDocument Join(T3DbFile db, DbMeta meta)
    {
        var views = new List<DbTableView>();
        // Binary tables with no schema table are left out of Tables, and schema fields the binary
        // lacks are left out of Columns, so only data present in both files is reachable through
        // the views; the unmatched tables still remain in Db.
        foreach (var bt in db.Tables)
        {
            var mt = meta.Table(bt.ShortName);
            if (mt is null) continue;
            var cols = new List<DbColumn>();
            foreach (var mf in mt.Fields)
            {
                var bf = bt.Field(mf.ShortName);
                if (bf is null) continue;
                // A depth mismatch stops the whole load rather than joining a field whose width
                // the two files disagree on.
                if (bf.DepthBits != mf.Depth)
                    throw new InvalidDataException(
                        $"{mt.Name}.{mf.Name}: binary depth {bf.DepthBits} != meta depth {mf.Depth}.");
                cols.Add(new DbColumn { Field = bf, Meta = mf });
            }
            views.Add(new DbTableView { Table = bt, Meta = mt, Columns = cols });
        }
        return new DbDocument { Db = db, Meta = meta, Tables = views };
    }

    /// <summary>Saves only the binary. The <c>.t3` meta</c> is unchanged — data columns don't alter it.</summary>
    public byte[] Save() => Db.ToBytes();
    public void Save(string path) => File.WriteAllBytes(path, Db.ToBytes());
}
