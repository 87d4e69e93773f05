/*
 * Serialises a DbObject tree into the tagged format DbObjectReader reads, without a TOC header.
 * Each node writes its tag byte, then its name when it has one, then its value. Objects and arrays
 * are first written into a separate writer, so the payload length can precede the children and the
 * end marker. WriteHeaderless marks the root unnamed; WriteNamed writes the given name after the
 * tag.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Frostbite;

public static class DbObjectWriter
{
    /// <summary>Serialize a headerless DbObject blob (no TOC header) - symmetric with ReadHeaderless.</summary>
    public static byte[] WriteHeaderless(DbObject root)
    {
        var w = new FrostbiteBinaryWriter();
        WriteNode(w, root, anonymous: true, name: null);
        return w.ToArray();
    }

    /// <summary>Serialize a headerless root that carries a field name.</summary>
    public static byte[] WriteNamed(DbObject root, string name)
    {
        var w = new FrostbiteBinaryWriter();
        WriteNode(w, root, anonymous: false, name: name);
        return w.ToArray();
    }

    private static void WriteNode(FrostbiteBinaryWriter w, DbObject node, bool anonymous, string? name)
    {
        var tag = (byte)node.Type;
        // The high bit tells the reader that no name follows; the type stays in the low bits.
        if (anonymous) tag |= 0x80; // no name follows
        w.WriteByte(tag);
        if (!anonymous) w.WriteNullTerminatedString(name ?? "");
        WriteValue(w, node);
    }

    private static void WriteValue(FrostbiteBinaryWriter w, DbObject node)
    {
        switch (node.Type)
        {
            case DbObjectType.Object:
            {
                var children = new FrostbiteBinaryWriter();
                // Fields are written in FieldOrder, so insertion order survives a read-write round
                // trip; every name in FieldOrder must have an entry in Fields.
                foreach (var fieldName in node.FieldOrder)
                    WriteNode(children, node.Fields[fieldName], anonymous: false, name: fieldName);
                children.WriteByte((byte)DbObjectType.Eoo);
                var payload = children.ToArray();
                // The length covers the children plus the end marker, matching the size prefix the
                // reader skips.
                w.Write7BitEncodedLong(payload.Length);
                w.WriteBytes(payload);
                break;
            }
            case DbObjectType.Array:
            {
                var children = new FrostbiteBinaryWriter();
                // Array items are always written unnamed.
                foreach (var item in node.Items)
                    WriteNode(children, item, anonymous: true, name: null);
                children.WriteByte((byte)DbObjectType.Eoo);
                var payload = children.ToArray();
                w.Write7BitEncodedLong(payload.Length);
                w.WriteBytes(payload);
                break;
            }
            case DbObjectType.Bool:
                w.WriteByte(node.AsBool ? (byte)1 : (byte)0);
                break;
            case DbObjectType.String:
            {
                var bytes = Encoding.UTF8.GetBytes(node.AsString ?? "");
                w.Write7BitEncodedInt(bytes.Length + 1); // size includes the null terminator
                w.WriteBytes(bytes);
                w.WriteByte(0);
                break;
            }
            case DbObjectType.Integer: w.WriteInt32LE(node.AsInt); break;
            case DbObjectType.Long:    w.WriteInt64LE(node.AsLong); break;
            // These unboxing casts need Value to hold exactly that type, so a Float node holding a
            // double throws; a null Value writes zero or Guid.Empty.
            case DbObjectType.Float:   w.WriteSingleLE((float)(node.Value ?? 0f)); break;
            case DbObjectType.Double:  w.WriteDoubleLE((double)(node.Value ?? 0.0)); break;
            case DbObjectType.Guid:    w.WriteGuid((Guid)(node.Value ?? Guid.Empty)); break;
            case DbObjectType.Sha1:    w.WriteBytes((byte[])node.Value!); break;
            case DbObjectType.Blob:
            {
                var data = node.AsBlob ?? [];
                // Unlike strings, a blob's length has no terminator added.
                w.Write7BitEncodedInt(data.Length);
                w.WriteBytes(data);
                break;
            }
            case DbObjectType.Null:
                break;
            // An Eoo node also lands here, since end markers are written only by the container
            // cases.
            default:
                throw new NotSupportedException($"DbObject type {node.Type} not writable.");
        }
    }
}
