/*
 * Scans the Sdk namespaces of a .NET metadata image without loading it, and decodes
 * custom-attribute blobs into EbxType and EbxField records. Load works in two passes. The first
 * pass builds every type with only its own fields, sorted by index, and registers it in the name,
 * Guid and hash maps. The second pass walks each type's base-name chain through the name map so
 * that Fields also holds inherited fields. Fields is therefore complete only after Load returns,
 * and only Load fills the maps.
 */
using System.Buffers;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>One declared field of an EBX type.</summary>
public sealed class EbxField
{
    public required string Name { get; init; }
    public uint NameHash { get; init; }
    public int Index { get; init; }
    public ushort TypeFlags { get; init; }
    public uint Offset { get; init; }
    public string? RefType { get; init; }

    /// <summary>
    /// Takes bits 4 to 8 of TypeFlags as a five-bit value; for example, 0x0125 shifts to 0x12 and
    /// masks to 18.
    /// </summary>
    public EbxBaseType BaseType => (EbxBaseType)((TypeFlags >> 4) & 31);
}

/// <summary>One EBX type with its metadata and fields (own and inherited).</summary>
public sealed class EbxType
{
    public required string Name { get; init; }
    public Guid Guid { get; init; }
    public uint NameHash { get; init; }
    public ushort Flags { get; init; }
    public byte Alignment { get; init; }
    public ushort Size { get; init; }
    internal string? BaseName { get; init; }

    /// <summary>
    /// Uses the same five-bit extraction as EbxField.BaseType, applied to the class Flags.
    /// </summary>
    public EbxBaseType BaseType => (EbxBaseType)((Flags >> 4) & 31);

    public string Namespace { get; init; } = "";
    /// <summary>
    /// Starts as the same list as OwnFields; Load replaces it with the merged own-plus-inherited
    /// list only when a base added fields.
    /// </summary>
    public IReadOnlyList<EbxField> Fields { get; internal set; } = Array.Empty<EbxField>();
    internal IReadOnlyList<EbxField> OwnFields { get; init; } = Array.Empty<EbxField>();
}

/// <summary>
/// Reads Frostbite Sdk.dll metadata into an inspectable type model: classes and
/// their fields with names, type flags, and offsets, derived from the game's own
/// attributes. Pure custom-attribute decoding via System.Reflection.Metadata —
/// no assembly is loaded, so no Sdk static constructors run.
/// </summary>
public sealed class EbxTypeSdk
{
    /// <summary>
    /// Only types with a non-default Guid are stored here, so TypeCount and Types leave out
    /// Guid-less types that ByName still finds.
    /// </summary>
    private readonly Dictionary<Guid, EbxType> _byGuid = new();
    /// <summary>
    /// Holds every loaded type; a later type with the same simple name replaces an earlier one, and
    /// the inheritance pass resolves bases only through this map.
    /// </summary>
    private readonly Dictionary<string, EbxType> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the Hash attribute value; types whose hash stays 0 are not stored.
    /// </summary>
    private readonly Dictionary<uint, EbxType> _byHash = new();

    public int TypeCount => _byGuid.Count;
    public IEnumerable<EbxType> Types => _byGuid.Values;

    public EbxType? ByGuid(Guid g) => _byGuid.GetValueOrDefault(g);
    public EbxType? ByName(string name) => _byName.GetValueOrDefault(name);
    public EbxType? ByHash(uint h) => _byHash.GetValueOrDefault(h);

    public static EbxTypeSdk Load(string dllPath)
    {
        var sdk = new EbxTypeSdk();
        // The stream, PE reader and metadata reader stay open for the whole method, since
        // MetadataReader reads straight from the PE image; failures opening or parsing the file
        // are not caught and reach the caller.
        using var fs = File.OpenRead(dllPath);
        using var pe = new PEReader(fs);
        MetadataReader md = pe.GetMetadataReader();

        foreach (var th in md.TypeDefinitions)
        {
            var td = md.GetTypeDefinition(th);
            // This is an ordinal prefix test, so any namespace beginning with Sdk qualifies,
            // nested ones included.
            if (!md.GetString(td.Namespace).StartsWith("Sdk", StringComparison.Ordinal)) continue;
            string name = md.GetString(td.Name);
            if (name.Length == 0 || name[0] == '<') continue; // skip <>f__... closures

            // EbxClassMeta → Flags, Alignment, Size, Namespace; Guid and Hash come
            // from their own attributes.
            Guid guid = default; uint nameHash = 0;
            ushort flags = 0, size = 0; byte alignment = 0; string ns = "";
            bool gotMeta = false;
            foreach (var cah in td.GetCustomAttributes())
            {
                var ca = md.GetCustomAttribute(cah);
                var an = AttrName(md, ca);
                var blob = TryBlob(md, ca);
                // Attributes whose blob cannot be read are skipped; a name of "?" from AttrName
                // matches none of the branches either.
                if (blob is not { } reader) continue;
                try
                {
                    if (an == "EbxClassMeta")
                    {
                        // Skips the two-byte prolog that ECMA-335 puts at the start of every
                        // custom attribute blob; the same skip comes before each read below.
                        reader.ReadUInt16();
                        flags = reader.ReadUInt16(); alignment = reader.ReadByte();
                        // Size is assembled little-endian from two bytes; for example, 0x10 then
                        // 0x02 gives 0x0210, which is 528.
                        size = (ushort)(reader.ReadByte() | (reader.ReadByte() << 8));
                        ns = reader.ReadSerializedString() ?? "";
                        gotMeta = true;
                    }
                    else if (an == "Guid")
                    {
                        reader.ReadUInt16();
                        var sg = reader.ReadSerializedString();
                        // A string that does not parse leaves the Guid at default, which keeps the
                        // type out of the Guid map.
                        if (Guid.TryParse(sg, out var gg)) guid = gg;
                    }
                    else if (an == "Hash") { reader.ReadUInt16(); nameHash = reader.ReadUInt32(); }
                }
                catch { /* cosmetic */ }
            }
            // Types without EbxClassMeta are dropped entirely, so they can neither be looked up
            // nor serve as a base in the inheritance pass.
            if (!gotMeta) continue;

            // Fields: store only OWN fields (declared on this type); inheritance is
            // resolved once below by walking the BaseType chain.
            var fields = new List<EbxField>();
            foreach (var ph in td.GetProperties())
            {
                var pd = md.GetPropertyDefinition(ph);
                string fname = md.GetString(pd.Name);
                uint hash = 0, fieldOffset = 0;
                // Properties without FieldIndex keep index 0 and sort to the front; properties
                // without EbxFieldMeta keep zero flags and offset but are still added.
                int index = 0;
                ushort tf = 0;
                string? refType = null;
                foreach (var cah in pd.GetCustomAttributes())
                {
                    var ca = md.GetCustomAttribute(cah);
                    var an = AttrName(md, ca);
                    var blob = TryBlob(md, ca);
                    if (blob is not { } reader) continue;
                    try
                    {
                        if (an == "EbxFieldMeta")
                        {
                            reader.ReadUInt16();
                            tf = reader.ReadUInt16();
                            fieldOffset = reader.ReadUInt32();
                            // remaining bytes may be a ref-type SZ string.
                            refType = reader.RemainingBytes > 2 ? reader.ReadSerializedString() : null;
                        }
                        else if (an == "FieldIndex")
                        {
                            reader.ReadUInt16();
                            index = (int)reader.ReadUInt32();
                        }
                        else if (an == "Hash")
                        {
                            reader.ReadUInt16();
                            hash = reader.ReadUInt32();
                        }
                        // EbxFieldArray / other runtime attrs: irrelevant to the model.
                    }
                    catch { /* cosmetic */ }
                }
                fields.Add(new EbxField
                {
                    Name = fname, NameHash = hash, Index = index, TypeFlags = tf,
                    Offset = fieldOffset, RefType = string.IsNullOrEmpty(refType) ? null : refType
                });
            }
            // List.Sort is not stable, so fields that share an index may come out in any relative
            // order.
            fields.Sort((a, b) => a.Index.CompareTo(b.Index));

            // The base is taken from the type definition's declared base type.
            var baseName = BaseTypeName(md, td);
            var t = new EbxType { Name = name, Guid = guid, NameHash = nameHash, Flags = flags,
                Alignment = alignment, Size = size, Namespace = ns, OwnFields = fields, Fields = fields,
                BaseName = baseName };
            sdk._byName[name] = t;
            if (guid != default) sdk._byGuid[guid] = t;
            if (nameHash != 0) sdk._byHash[nameHash] = t;
        }

        // Resolve full inheritance once the type map is complete: child fields
        // win over base fields of the same name; the result is ordered by index.
        // Unresolvable bases degrade to own-fields-only.
        foreach (var t in sdk._byName.Values)
        {
            if (t.BaseName is null) continue;
            var merged = new Dictionary<string, EbxField>(StringComparer.Ordinal);
            // Chain: child fields win.
            EbxType? chain = t;
            // Walking from the child outward with TryAdd keeps the first field seen for each name;
            // for example, child A(index 2) over base fields B(0) and A(1) yields A(2) and B(0),
            // ordered B then A.
            while (chain is not null)
            {
                foreach (var f in chain.OwnFields) merged.TryAdd(f.Name, f);
                // The walk stops when a base name is missing from the map, so a chain cut by an
                // unknown or dropped base keeps whatever was gathered up to that point.
                chain = chain.BaseName is { } bn ? sdk._byName.GetValueOrDefault(bn) : null;
            }
            // Only worth building when the base actually contributed fields.
            if (merged.Count != t.OwnFields.Count)
                t.Fields = merged.Values.OrderBy(f => f.Index).ToList();
        }
        return sdk;
    }

    /// <summary>
    /// Returns the simple name of the declared base, without namespace, from either a local
    /// definition or a reference; other handle kinds, such as a generic type specification, and any
    /// read error give null.
    /// </summary>
    private static string? BaseTypeName(MetadataReader md, TypeDefinition td)
    {
        // System roots (Object, ValueType, Enum) are not EBX bases.
        try
        {
            var baseHandle = td.BaseType;
            if (baseHandle.Kind == HandleKind.TypeDefinition)
            {
                var baseName = md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)baseHandle).Name);
                return IsSystemRoot(baseName) ? null : baseName;
            }
            if (baseHandle.Kind == HandleKind.TypeReference)
            {
                var baseName = md.GetString(md.GetTypeReference((TypeReferenceHandle)baseHandle).Name);
                return IsSystemRoot(baseName) ? null : baseName;
            }
        }
        catch { }
        return null;

        static bool IsSystemRoot(string n) => n == "Object" || n == "ValueType" || n == "Enum";
    }

    private static BlobReader? TryBlob(MetadataReader md, CustomAttribute ca)
    {
        // Any failure getting the blob becomes null, which callers treat as a signal to skip that
        // attribute.
        try { return md.GetBlobReader(ca.Value); } catch { return null; }
    }

    /// <summary>Attribute type name from its constructor; member refs and method
    /// defs have different handle shapes, so handle both.</summary>
    private static string AttrName(MetadataReader md, CustomAttribute ca)
    {
        try
        {
            if (ca.Constructor.Kind == HandleKind.MemberReference)
            {
                var mr = md.GetMemberReference((MemberReferenceHandle)ca.Constructor);
                if (mr.Parent.Kind == HandleKind.TypeReference)
                    return md.GetString(md.GetTypeReference((TypeReferenceHandle)mr.Parent).Name).Replace("Attribute", "");
                if (mr.Parent.Kind == HandleKind.TypeDefinition)
                    return md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)mr.Parent).Name).Replace("Attribute", "");
            }
            else if (ca.Constructor.Kind == HandleKind.MethodDefinition)
            {
                var m = md.GetMethodDefinition((MethodDefinitionHandle)ca.Constructor);
                return md.GetString(md.GetTypeDefinition(m.GetDeclaringType()).Name).Replace("Attribute", "");
            }
        }
        catch { }
        // Returned for unrecognised constructor shapes or read errors, and matches none of the
        // names Load tests.
        return "?";
    }
}
