/*
 * Turns the database metadata XML into an in-memory schema of tables, their fields and their
 * indices, and converts field values between their true and stored forms. Parse walks every table
 * element under the root and builds a field list from the field elements inside it. It then
 * separately collects every index element anywhere under the root. Load only reads a file and
 * hands it to Parse. Table and field lookups scan the lists in order and return the first match or
 * null.
 */
using System.Xml.Linq;
using System.IO;

namespace OpenFM.Core.LegacyDb;

public sealed class DbMetaField {
    public required string Name { get; init; }
    public required string ShortName { get; init; }
    public DbFieldType Type { get; init; }
    public int Depth { get; init; } // bit count
    public long RangeLow { get; init; }
    public long RangeHigh { get; init; }
    public bool IsKey { get; init; }
    public bool IsUpdatable { get; init; }
    public bool IsNullable { get; init; }
    public string? FkParentTable { get; init; }
    /// <summary>In persistent storage the field holds (true value - RangeLow).</summary>
    public long Decode(ulong raw) => (long)raw + RangeLow;
    /// <summary>True value -> stored raw (throws if outside RangeLow..RangeHigh).</summary>
    public ulong Encode(long value) {
        // Stored values are offsets from RangeLow. With RangeLow -10 and RangeHigh 100, the value
        // 5 is stored as 15 and Decode(15) returns 5. Values outside the range throw instead of
        // wrapping.
        if (value < RangeLow || value > RangeHigh)
            throw new ArgumentOutOfRangeException(nameof(value),
                $"{Name}: {value} outside [{RangeLow}, {RangeHigh}].");
        return (ulong)(value - RangeLow);
    }
}

public sealed class DbMetaIndex {
    public required string ShortName { get; init; }
    public required string TableShortName { get; init; }
    public required IReadOnlyList<string> FieldShortNames { get; init; }
}

public sealed class DbMetaTable {
    public required string Name { get; init; }
    public required string ShortName { get; init; }
    public int MaxUpdate { get; init; }
    public int MaxInsert { get; init; }
    public int MaxDelete { get; init; }
    public required IReadOnlyList<DbMetaField> Fields { get; init; }
    /// <summary>
    /// Short names match exactly and case-sensitively, and the first field with that short name
    /// wins.
    /// </summary>
    public DbMetaField? Field(string shortName) {
        foreach (var f in Fields) if (f.ShortName == shortName) return f;
        return null;
    }
    /// <summary>
    /// Full names match ignoring case, unlike the short-name lookup.
    /// </summary>
    public DbMetaField? FieldByName(string name) {
        foreach (var f in Fields)
            if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return f;
        return null;
    }
    /// <summary>
    /// Empty when the XML has no savegroups attribute.
    /// </summary>
    public string SaveGroups { get; init; } = "";
}

/// <summary>Parser for the database metadata XML.</summary>
public sealed class DbMeta {
    public required string DatabaseName { get; init; }
    public required IReadOnlyList<DbMetaTable> Tables { get; init; }
    public required IReadOnlyList<DbMetaIndex> Indices { get; init; }

    public DbMetaTable? Table(string shortName) {
        foreach (var t in Tables) if (t.ShortName == shortName) return t;
        return null;
    }
    /// <summary>
    /// Table names match ignoring case, while Table matches short names exactly.
    /// </summary>
    public DbMetaTable? TableByName(string name) {
        foreach (var t in Tables)
            if (t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }

    public static DbMeta Load(string xmlPath) => Parse(XDocument.Load(xmlPath));

    public static DbMeta Parse(XDocument doc) {
        // A document with no root element is rejected. Every missing attribute below falls back to
        // an empty string, zero or false instead.
        var root = doc.Root ?? throw new InvalidDataException("Empty meta XML.");
        var tables = new List<DbMetaTable>();
        foreach (var te in root.Descendants("table")) {
            var fields = new List<DbMetaField>();
            // Descendants finds field elements at any depth inside the table element, so fields
            // nested in wrapper elements are still found.
            foreach (var fe in te.Descendants("field")) {
                // A missing or unrecognised type attribute throws InvalidDataException naming the
                // value, which is empty for a missing one. Non-numeric depth text makes the int
                // cast throw FormatException.
                fields.Add(new DbMetaField {
                    Name = (string?)fe.Attribute("name") ?? "",
                    ShortName = (string?)fe.Attribute("shortname") ?? "",
                    Type = (string?)fe.Attribute("type") switch {
                        "DBOFIELDTYPE_INTEGER" => DbFieldType.Int,
                        "DBOFIELDTYPE_REAL"    => DbFieldType.Real,
                        "DBOFIELDTYPE_STRING"  => DbFieldType.String,
                        "DBOFIELDTYPE_DATE"    => DbFieldType.Date,
                        var t                  => throw new InvalidDataException($"Unknown field type '{t}'."),
                    },
                    Depth = (int?)fe.Attribute("depth") ?? 0,
                    RangeLow = ParseLong(fe.Attribute("rangelow")),
                    RangeHigh = ParseLong(fe.Attribute("rangehigh")),
                    IsKey = IsTrue(fe.Attribute("key")),
                    IsUpdatable = IsTrue(fe.Attribute("update")),
                    IsNullable = IsTrue(fe.Attribute("null")),
                    FkParentTable = (string?)fe.Attribute("fkparenttable") is { Length: > 0 } fk ? fk : null,
                });
            }
            // Table limits default to 0 when absent, and non-numeric text in them throws
            // FormatException.
            tables.Add(new DbMetaTable {
                Name = (string?)te.Attribute("name") ?? "",
                ShortName = (string?)te.Attribute("shortname") ?? "",
                MaxUpdate = (int?)te.Attribute("maxupdate") ?? 0,
                MaxInsert = (int?)te.Attribute("maxinsert") ?? 0,
                MaxDelete = (int?)te.Attribute("maxdelete") ?? 0,
                SaveGroups = (string?)te.Attribute("savegroups") ?? "",
                Fields = fields,
            });
        }
        var indices = new List<DbMetaIndex>();
        // Indices are read from anywhere under the root, not per table, and link to their table
        // only through tableshortname. Field names are kept in document order.
        foreach (var ie in root.Descendants("index")) {
            indices.Add(new DbMetaIndex {
                ShortName = (string?)ie.Attribute("shortname") ?? "",
                TableShortName = (string?)ie.Attribute("tableshortname") ?? "",
                FieldShortNames = ie.Descendants("indexfield")
                    .Select(f => (string?)f.Attribute("shortname") ?? "").ToList(),
            });
        }
        return new DbMeta {
            DatabaseName = (string?)root.Attribute("name") ?? "",
            Tables = tables,
            Indices = indices,
        };
    }

    /// <summary>
    /// Empty or absent range attributes read as 0; any other text must parse as a long, or
    /// long.Parse throws.
    /// </summary>
    private static long ParseLong(XAttribute? a) =>
        a is not null && !string.IsNullOrEmpty(a.Value) ? long.Parse(a.Value) : 0;
    /// <summary>
    /// Only the text True, in any case, counts. Values such as 1 or yes, or a missing attribute,
    /// give false.
    /// </summary>
    private static bool IsTrue(XAttribute? a) =>
        a is not null && a.Value.Equals("True", StringComparison.OrdinalIgnoreCase);
}
