/*
 * Converts an EBX document into indented XML or JSON text, listing each top-level instance with
 * its type name, instance GUID, export flag and property values in the order the instance holds
 * them. Both exports share one scheme: the document's own instances form a set, and when a
 * property value is one of them, it is written as a reference by type name rather than expanded.
 * Any other nested instance is written inline, recursing until MaxDepth. Each instance is built in
 * isolation, so an exception is reported beside that instance and the rest still export. A failure
 * outside that per-instance step returns a minimal error document.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace OpenFM.Core.Assets;

/// <summary>
/// Human-readable dumps of an EBX document. Read-only <see cref="EbxDocument"/> in, strings out.
/// </summary>
public static class EbxTextExport
{
    /// <summary>
    /// Depth starts at 1 for each top-level instance and grows by one per nested instance or list
    /// level. Past 64, nested instances become a "&lt;max-depth&gt;" marker and list contents are
    /// dropped, which bounds recursion for deeply nested or looping inline objects.
    /// </summary>
    private const int MaxDepth = 64;

    // ---------------------------------------------------------------------
    // XML
    // ---------------------------------------------------------------------

    /// <summary>
    /// XML export, one &lt;field&gt; per leaf:
    /// &lt;ebx fileGuid="…"&gt;&lt;instance type="X" guid="…" exported="true"&gt;
    ///   &lt;field name="P" type="Int32"&gt;5&lt;/field&gt;
    /// </summary>
    public static string ToXml(EbxDocument doc)
    {
        var sb = new StringBuilder(4096);
        try
        {
            // Membership in this set decides reference versus inline expansion. Top-level
            // instances therefore appear in full once, and links between them cannot recurse.
            var top = new HashSet<EbxInstance>(doc.Instances);
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            sb.Append("<ebx fileGuid=\"").Append(EscAttr(doc.FileGuid.ToString())).Append("\">\n");
            for (int i = 0; i < doc.Instances.Count; i++)
            {
                var inst = doc.Instances[i];
                // Each instance renders into its own buffer and is appended only on success, so an
                // exception midway leaves no unclosed tags in the output.
                var tmp = new StringBuilder(512);
                try
                {
                    WriteInstanceXml(tmp, inst, top, depth: 1);
                    sb.Append(tmp);
                }
                catch (Exception ex)
                {
                    // Writes an XML comment in place of the failed instance, naming its index,
                    // type and exception. EscComment keeps the message from breaking the comment
                    // syntax.
                    Indent(sb, 1).Append("<!-- instance ").Append(i).Append(' ')
                        .Append(EscComment(inst.Type.Name)).Append(": ")
                        .Append(EscComment(ex.GetType().Name + ": " + ex.Message)).Append(" -->\n");
                }
            }
            sb.Append("</ebx>\n");
        }
        catch (Exception ex)
        {
            // Reached only if something outside the per-instance guard throws, such as reading the
            // document's GUID or instance list. Any partial text in sb is discarded.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ebx error=\"" + EscAttr(ex.GetType().Name) + "\" />\n";
        }
        return sb.ToString();
    }

    private static void WriteInstanceXml(StringBuilder sb, EbxInstance inst, HashSet<EbxInstance> top, int depth)
    {
        Indent(sb, depth).Append("<instance type=\"").Append(EscAttr(inst.Type.Name))
            .Append("\" guid=\"").Append(EscAttr(inst.InstanceGuid.ToString()))
            .Append("\" exported=\"").Append(inst.IsExported ? "true" : "false").Append("\">\n");

        foreach (var p in inst.Properties)
            WriteFieldXml(sb, p.Field.Name, p.Field.BaseType, p.Value, top, depth + 1);

        Indent(sb, depth).Append("</instance>\n");
    }

    private static void WriteFieldXml(StringBuilder sb, string name, EbxBaseType bt, object? v, HashSet<EbxInstance> top, int depth)
    {
        var typeName = bt.ToString();

        // A reference to a top-level instance becomes a self-closing tag carrying only the
        // target's type name. For example, it gives <field name="Parent" type="…" ref="Blueprint"
        // />.
        if (v is EbxInstance childY && top.Contains(childY))
        {
            OpenFieldTag(sb, name, typeName, depth).Append(" ref=\"").Append(EscAttr(childY.Type.Name)).Append("\" />\n");
            return;
        }

        if (v is EbxInstance child)
        {
            // At depth 65 and beyond, the object is replaced by leaf text. That text is escaped,
            // so it appears as &lt;max-depth&gt;.
            if (depth > MaxDepth) { WriteLeafFieldXml(sb, name, typeName, "<max-depth>", depth); return; }
            OpenFieldTag(sb, name, typeName, depth).Append(">\n");
            foreach (var p in child.Properties)
                WriteFieldXml(sb, p.Field.Name, p.Field.BaseType, p.Value, top, depth + 1);
            Indent(sb, depth).Append("</field>\n");
            return;
        }

        if (v is System.Collections.IList arr)
        {
            // The count attribute is written even when the depth cap suppresses the items, so a
            // truncated list still shows its size.
            OpenFieldTag(sb, name, typeName, depth).Append(" count=\"").Append(arr.Count).Append("\">\n");
            if (depth <= MaxDepth)
                foreach (var item in arr)
                    WriteItemXml(sb, item, top, depth + 1);
            Indent(sb, depth).Append("</field>\n");
            return;
        }

        WriteLeafFieldXml(sb, name, typeName, FormatLeaf(v), depth);
    }

    /// <summary>
    /// Mirrors the field logic for list elements, which have no name or type of their own. Nested
    /// lists recurse with depth + 1.
    /// </summary>
    private static void WriteItemXml(StringBuilder sb, object? v, HashSet<EbxInstance> top, int depth)
    {
        if (v is EbxInstance o && top.Contains(o))
        {
            Indent(sb, depth).Append("<item ref=\"").Append(EscAttr(o.Type.Name)).Append("\" />\n");
            return;
        }
        if (v is EbxInstance obj)
        {
            // The marker is written pre-escaped because it bypasses EscText.
            if (depth > MaxDepth) { Indent(sb, depth).Append("<item>&lt;max-depth&gt;</item>\n"); return; }
            Indent(sb, depth).Append("<item type=\"").Append(EscAttr(obj.Type.Name)).Append("\">\n");
            foreach (var p in obj.Properties)
                WriteFieldXml(sb, p.Field.Name, p.Field.BaseType, p.Value, top, depth + 1);
            Indent(sb, depth).Append("</item>\n");
            return;
        }
        if (v is System.Collections.IList arr)
        {
            Indent(sb, depth).Append("<item count=\"").Append(arr.Count).Append("\">\n");
            if (depth <= MaxDepth)
                foreach (var item in arr)
                    WriteItemXml(sb, item, top, depth + 1);
            Indent(sb, depth).Append("</item>\n");
            return;
        }
        Indent(sb, depth).Append("<item>").Append(EscText(FormatLeaf(v))).Append("</item>\n");
    }

    /// <summary>
    /// Leaves the start tag open. Each caller then ends it with a ref attribute, a count, child
    /// content or leaf text.
    /// </summary>
    private static StringBuilder OpenFieldTag(StringBuilder sb, string name, string typeName, int depth)
        => Indent(sb, depth).Append("<field name=\"").Append(EscAttr(name))
            .Append("\" type=\"").Append(EscAttr(typeName)).Append('"');

    private static void WriteLeafFieldXml(StringBuilder sb, string name, string typeName, string text, int depth)
        => OpenFieldTag(sb, name, typeName, depth).Append('>').Append(EscText(text)).Append("</field>\n");

    // ---------------------------------------------------------------------
    // JSON
    // ---------------------------------------------------------------------

    // Ordered JSON nodes: keeps each instance's "fields" in declaration order.
    private sealed record JObj(List<KeyValuePair<string, object?>> Members);
    private sealed record JArr(List<object?> Items);

    /// <summary>
    /// JSON export: { fileGuid, instances: [ { type, guid, exported, fields: { ... } } ] }.
    /// Ordered properties; refs as "→ TypeName" strings.
    /// </summary>
    public static string ToJson(EbxDocument doc)
    {
        try
        {
            var top = new HashSet<EbxInstance>(doc.Instances);
            using var ms = new MemoryStream();
            // Disposing the writer at the end of this block flushes it. That must happen before
            // ms.ToArray() reads the bytes.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteString("fileGuid", doc.FileGuid.ToString());
                w.WriteStartArray("instances");
                for (int i = 0; i < doc.Instances.Count; i++)
                {
                    var inst = doc.Instances[i];
                    JObj node;
                    // The instance's field tree is built completely before anything is written for
                    // it. A failure can then be swapped for an "__error" object while the writer
                    // stays in a consistent state.
                    try { node = BuildInstanceNode(inst, top, depth: 1); }
                    catch (Exception ex)
                    {
                        node = new JObj(new List<KeyValuePair<string, object?>>(1)
                            { new("__error", ex.GetType().Name + ": " + ex.Message) });
                    }
                    w.WriteStartObject();
                    w.WriteString("type", inst.Type.Name);
                    w.WriteString("guid", inst.InstanceGuid.ToString());
                    w.WriteBoolean("exported", inst.IsExported);
                    w.WritePropertyName("fields");
                    WriteNode(w, node);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (Exception ex)
        {
            // Built by hand because the writer may be left mid-object after an exception.
            // JsonEncodedText escapes the two embedded strings.
            return $"{{\"fileGuid\":\"{JsonEncodedText.Encode(doc.FileGuid.ToString())}\"," +
                   $"\"error\":\"{JsonEncodedText.Encode(ex.GetType().Name)}\",\"instances\":[]}}";
        }
    }

    private static JObj BuildInstanceNode(EbxInstance inst, HashSet<EbxInstance> top, int depth)
    {
        var members = new List<KeyValuePair<string, object?>>(inst.Properties.Count);
        foreach (var p in inst.Properties)
            members.Add(new KeyValuePair<string, object?>(p.Field.Name, BuildValueNode(p.Value, top, depth)));
        return new JObj(members);
    }

    /// <summary>
    /// A top-level instance at depth 1 has its values evaluated at depth 1. Its inline children are
    /// built at depth 2, and so on, until a nested instance seen at depth 65 returns the marker
    /// string.
    /// </summary>
    private static object? BuildValueNode(object? v, HashSet<EbxInstance> top, int depth)
    {
        if (v is EbxInstance o)
        {
            if (top.Contains(o)) return "→ " + o.Type.Name;
            if (depth > MaxDepth) return "<max-depth>";
            return BuildInstanceNode(o, top, depth + 1);
        }
        if (v is System.Collections.IList arr)
        {
            var items = new List<object?>(arr.Count);
            // When the depth cap is exceeded, the list comes out as an empty array. Unlike the XML
            // count attribute, its original length is not kept.
            if (depth <= MaxDepth)
                foreach (var item in arr) items.Add(BuildValueNode(item, top, depth + 1));
            return new JArr(items);
        }
        return BuildLeafNode(v);
    }

    /// <summary>
    /// Numeric and boolean values stay boxed in their own types so WriteNode can pick the matching
    /// typed writer. Any type not listed, such as decimal or char, becomes its ToString text.
    /// </summary>
    private static object? BuildLeafNode(object? v) => v switch
    {
        null => null,
        bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double => v,
        Guid g => g.ToString(),
        byte[] b => FormatLeaf(b),
        string s => s,
        _ => v.ToString()
    };

    private static void WriteNode(Utf8JsonWriter w, object? node)
    {
        switch (node)
        {
            case null: w.WriteNullValue(); break;
            case JObj obj:
                w.WriteStartObject();
                foreach (var kv in obj.Members) { w.WritePropertyName(kv.Key); WriteNode(w, kv.Value); }
                w.WriteEndObject();
                break;
            case JArr arr:
                w.WriteStartArray();
                foreach (var item in arr.Items) WriteNode(w, item);
                w.WriteEndArray();
                break;
            case bool b: w.WriteBooleanValue(b); break;
            case string s: w.WriteStringValue(s); break;
            case byte n: w.WriteNumberValue(n); break;
            case sbyte n: w.WriteNumberValue(n); break;
            case short n: w.WriteNumberValue(n); break;
            case ushort n: w.WriteNumberValue(n); break;
            case int n: w.WriteNumberValue(n); break;
            case uint n: w.WriteNumberValue(n); break;
            case long n: w.WriteNumberValue(n); break;
            case ulong n: w.WriteNumberValue(n); break;
            // NaN and the infinities are not valid JSON numbers. They are written as the strings
            // "NaN", "Infinity" or "-Infinity" instead.
            case float n: if (float.IsFinite(n)) w.WriteNumberValue(n); else w.WriteStringValue(n.ToString(CultureInfo.InvariantCulture)); break;
            case double n: if (double.IsFinite(n)) w.WriteNumberValue(n); else w.WriteStringValue(n.ToString(CultureInfo.InvariantCulture)); break;
            default: w.WriteStringValue(node.ToString() ?? ""); break; // unreachable in practice
        }
    }

    // ---------------------------------------------------------------------

    private static string FormatLeaf(object? v) => v switch
    {
        null => "null",
        byte[] b => "0x" + Convert.ToHexString(b.AsSpan(0, Math.Min(b.Length, 16))) + (b.Length > 16 ? "…" : ""),
        _ => v.ToString() ?? ""
    };

    /// <summary>
    /// Appends two spaces per level and returns the same builder so calls can chain.
    /// </summary>
    private static StringBuilder Indent(StringBuilder sb, int depth)
    {
        for (int i = 0; i < depth; i++) sb.Append("  ");
        return sb;
    }

    private static string EscText(string s)
    {
        // Sanitizing first means any replacement character is already in place before entities are
        // added.
        s = SanitizeXml(s); // replace invalid XML 1.0 chars first
        // "&" is replaced first. Otherwise the ampersands of the entities added after it would be
        // escaped again.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    private static string EscAttr(string s)
    {
        s = SanitizeXml(s); // replace invalid XML 1.0 chars first
        // Attribute values are always wrapped in double quotes here, so only the double quote also
        // needs an entity.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    private static string EscComment(string s)
    {
        // XML comments may not contain "--" or end with "-" before the closing "-->". Double
        // hyphens become an em dash, and a trailing hyphen gets a space after it. Angle brackets
        // become parentheses.
        s = SanitizeXml(s).Replace("--", "—").Replace("<", "(").Replace(">", ")");
        if (s.EndsWith('-')) s += " ";
        return s;
    }

    /// <summary>
    /// Replaces characters illegal in XML 1.0 with U+FFFD.
    /// Valid: 0x9, 0xA, 0xD, 0x20–0xD7FF, 0xE000–0xFFFD, and supplementary surrogate
    /// pairs. Lone/unpaired surrogates are replaced as well.
    /// </summary>
    private static string SanitizeXml(string s)
    {
        StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Supplementary pair (high + low surrogate): pass straight through.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                // Both halves of a valid pair are copied together. Skipping i past the low
                // surrogate stops it from being tested alone.
                sb?.Append(c).Append(s[i + 1]);
                i++;
                continue;
            }
            // Lone surrogates fall within 0xD800–0xDFFF, outside both ranges, so they are
            // replaced. U+FFFE and U+FFFF are excluded as well.
            bool legal = c == 0x9 || c == 0xA || c == 0xD
                      || (c >= 0x20 && c <= 0xD7FF)
                      || (c >= 0xE000 && c <= 0xFFFD);
            if (legal)
            {
                sb?.Append(c);
            }
            else
            {
                sb ??= new StringBuilder(s.Length).Append(s, 0, i);
                sb.Append('�');
            }
        }
        return sb?.ToString() ?? s;
    }
}

/// <summary>
/// One difference between two text exports: instance, field path, old and new value.
/// </summary>
public sealed record EbxTextDiff(string InstanceGuid, string FieldPath, string OldValue, string NewValue);
