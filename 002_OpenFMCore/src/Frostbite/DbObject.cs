/*
 * Models a tagged value tree and reads it from bytes. Each value starts with a tag byte whose low
 * five bits give the type and whose high bit marks it unnamed, and a container's children run
 * until an end marker. ReadFile skips the TOC header before reading the single root value, while
 * ReadHeaderless starts directly at the tag. ReadValue recurses through objects and arrays to
 * build DbObject nodes, whose typed accessors return defaults for missing fields or mismatched
 * types.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Frostbite "DbObject" - the engine's generic tagged container. Headered files carry the
/// standard TOC header before the root value.
/// </summary>
public sealed class DbObject
{
    public DbObjectType Type { get; init; }
    public object? Value { get; init; }     // string, int, long, float, double, bool, Guid, or byte[] for Sha1 and blobs
    public Dictionary<string, DbObject> Fields { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the order in which field names were first set, so the writer can reproduce it; the
    /// Fields dictionary alone does not keep it.
    /// </summary>
    public List<string> FieldOrder { get; } = [];
    public List<DbObject> Items { get; } = [];

    public void Set(string name, DbObject value)
    {
        // Replacing an existing field keeps its original position in FieldOrder.
        if (!Fields.ContainsKey(name)) FieldOrder.Add(name);
        Fields[name] = value;
    }

    public bool IsContainer => Type is DbObjectType.Object or DbObjectType.Array;
    public string? AsString => Value as string;
    /// <summary>
    /// Only int and long values convert; anything else, including float and double, yields 0, and
    /// AsInt truncates to 32 bits.
    /// </summary>
    public long AsLong => Value switch { long l => l, int i => i, _ => 0 };
    public int AsInt => (int)AsLong;
    /// <summary>
    /// True only when Value is a boxed bool true.
    /// </summary>
    public bool AsBool => Value is true;
    public byte[]? AsBlob => Value as byte[];

    public DbObject? Get(string name) => Fields.GetValueOrDefault(name);
    public string? GetString(string name) => Get(name)?.AsString;
    public long GetLong(string name) => Get(name)?.AsLong ?? 0;
    public int GetInt(string name) => (int)GetLong(name);
    public bool GetBool(string name) => Get(name)?.AsBool ?? false;
    public IReadOnlyList<DbObject> GetArray(string name) => Get(name)?.Items ?? [];
}

public static class DbObjectReader
{
    /// <summary>Read a headered DbObject file (TOC header + root value).</summary>
    public static DbObject ReadFile(byte[] bytes)
    {
        var r = new FrostbiteBinaryReader(bytes);
        TocHeader.ReadAndSeekBody(r);
        var (type, _) = ReadTag(r);
        return ReadValue(r, type);
    }

    /// <summary>Read a headerless DbObject blob.</summary>
    public static DbObject ReadHeaderless(byte[] bytes)
    {
        var r = new FrostbiteBinaryReader(bytes);
        var (type, _) = ReadTag(r);
        return ReadValue(r, type);
    }

    private static (DbObjectType Type, string? Name) ReadTag(FrostbiteBinaryReader r)
    {
        var tag = r.ReadByte();
        var type = (DbObjectType)(tag & 0x1F);
        // Unnamed children (high bit set) and the end marker carry no name; otherwise a
        // null-terminated name follows the tag byte.
        string? name = (tag & 0x80) == 0x80 || type == DbObjectType.Eoo ? null : r.ReadNullTerminatedString();
        return (type, name);
    }

    private static DbObject ReadValue(FrostbiteBinaryReader r, DbObjectType type)
    {
        switch (type)
        {
            case DbObjectType.Eoo:
                return new DbObject { Type = DbObjectType.Eoo };

            case DbObjectType.Object:
            {
                var obj = new DbObject { Type = DbObjectType.Object };
                // The size prefix is read and discarded; the loop relies on the end marker
                // instead.
                r.Read7BitEncodedLong(); // payload size
                while (true)
                {
                    var (childType, name) = ReadTag(r);
                    if (childType == DbObjectType.Eoo) break;
                    // A repeated field name replaces the earlier value, and a missing name becomes
                    // the empty key.
                    obj.Set(name ?? "", ReadValue(r, childType));
                }
                return obj;
            }

            case DbObjectType.Array:
            {
                var arr = new DbObject { Type = DbObjectType.Array };
                r.Read7BitEncodedLong(); // payload size
                while (true)
                {
                    var (childType, _) = ReadTag(r);
                    if (childType == DbObjectType.Eoo) break;
                    arr.Items.Add(ReadValue(r, childType));
                }
                return arr;
            }

            case DbObjectType.Bool:
                return new DbObject { Type = type, Value = r.ReadByte() != 0 };

            case DbObjectType.String:
            {
                var len = r.Read7BitEncodedInt();
                // The length counts the trailing null, which TrimEnd strips along with any other
                // trailing nulls.
                var s = Encoding.UTF8.GetString(r.ReadBytes(len)).TrimEnd('\0');
                return new DbObject { Type = type, Value = s };
            }

            case DbObjectType.Integer: return new DbObject { Type = type, Value = r.ReadInt32LE() };
            case DbObjectType.Long:    return new DbObject { Type = type, Value = r.ReadInt64LE() };
            case DbObjectType.Float:   return new DbObject { Type = type, Value = r.ReadSingleLE() };
            case DbObjectType.Double:  return new DbObject { Type = type, Value = r.ReadDoubleLE() };
            case DbObjectType.Guid:    return new DbObject { Type = type, Value = r.ReadGuid() };
            case DbObjectType.Sha1:    return new DbObject { Type = type, Value = r.ReadBytes(20) };

            case DbObjectType.Blob:
            {
                var len = r.Read7BitEncodedInt();
                return new DbObject { Type = type, Value = r.ReadBytes(len) };
            }

            case DbObjectType.Null:
                return new DbObject { Type = type };
        }
        // Any tag type not handled above stops the read.
        throw new NotSupportedException($"DbObject type {type} not supported.");
    }
}
