/*
 * Turns a kit manifest into a per-column value table and a list of image files, then matches those
 * images to kit texture slots and turns them into resource replacement edits. Parse walks the JSON
 * once and writes every value it finds into one dictionary of teamkits columns. It returns a
 * KitCreatorKit that holds that dictionary, the team colours and the texture references.
 * BuildImport then looks up the slots for the team and kit type and first swaps in DDS files whose
 * stem matches a slot. A second pass can fill the remaining *_color slots with a solid colour.
 * Every per-slot problem is added to the warnings list and the import carries on.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using OpenFM.Core.Format;

namespace OpenFM.Core.Assets;

/// <summary>
/// Kit Creator import: reads a kit manifest (.json) and maps the supplied
/// per-texture DDS files (manifest + the referenced images) onto kit DDS
/// slots, plus the <c>teamkits</c> columns and an optional AssignKit row for
/// explicit team-kit ids.
/// </summary>
public static class KitCreatorImport
{
    /// <summary>Parse a Kit Creator manifest file (JSON).</summary>
    public static KitCreatorKit ParseFile(string jsonPath) =>
        Parse(File.ReadAllText(jsonPath), Path.GetDirectoryName(Path.GetFullPath(jsonPath)) ?? "");

    /// <summary>
    /// The baseDir argument is used only to resolve relative texture paths into
    /// TextureRef.FullPath; nothing is read from disk while parsing.
    /// </summary>
    public static KitCreatorKit Parse(string json, string baseDir = "")
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Kit Creator JSON root must be an object.");

        // Every Read* helper writes into this one dictionary, keyed case-insensitively by teamkits
        // column name, so a value found under either its nested or its flat key ends up under the
        // same column.
        var cols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // The manifest's own key ("teamId") is tried before the column name ("teamtechid"), and a
        // value found under either is recorded under "teamtechid"; the ?? 0 means the result
        // always has a value.
        int? teamId = ReadInt(root, cols, "teamtechid", "teamId") ?? 0;
        int? teamKitId = ReadIntNullable(root, cols, "teamkitid", "teamKitId");
        // Falls back from the two keyed lookups to a bare "kittype" property and finally to 0, so
        // KitType is never missing.
        int kitType = ReadInt(root, cols, "teamkittypetechid", "kitType")
                      ?? AsInt(Prop(root, "kittype"))
                      ?? 0;
        int year = ReadInt(root, cols, "year", "year") ?? 0;
        // Passing a null column means variation is returned but never written into the column
        // table.
        int variation = ReadInt(root, cols, null, "variation") ?? 0;
        // These calls are made only to record their columns; the returned values are discarded.
        ReadInt(root, cols, "jerseytemplateindex", "jerseyTemplateIndex");
        ReadInt(root, cols, "shortstemplateindex", "shortsTemplateIndex");
        ReadInt(root, cols, "sockstemplateindex", "socksTemplateIndex");
        ReadInt(root, cols, "jerseyshapestyle", "jerseyShapeStyle");
        ReadInt(root, cols, "shortstyle", "shortStyle");
        ReadInt(root, cols, "jerseyfit", "jerseyFit");
        ReadInt(root, cols, "jerseycollargeometrytype", "collarGeometryType");

        var teamColors = Prop(root, "teamColors");
        // Each colour is read from the nested teamColors block when it holds an object, otherwise
        // from flat root keys such as "teamcolorprimr"; see ReadColor.
        var primary = ReadColor(teamColors, root, cols, "primary", "teamcolorprim");
        var secondary = ReadColor(teamColors, root, cols, "secondary", "teamcolorsec");
        var tertiary = ReadColor(teamColors, root, cols, "tertiary", "teamcolortert");

        var numberColors = Prop(root, "jerseyNumberColors");
        var numberColor = ReadColor(numberColors, root, cols, "primary", "jerseynumbercolorprim");
        ReadColor(numberColors, root, cols, "secondary", "jerseynumbercolorsec");
        ReadColor(numberColors, root, cols, "tertiary", "jerseynumbercolorter");

        var shortsColors = Prop(root, "shortsNumberColors");
        ReadColor(shortsColors, root, cols, "primary", "shortsnumbercolorprim");
        ReadColor(shortsColors, root, cols, "secondary", "shortsnumbercolorsec");
        ReadColor(shortsColors, root, cols, "tertiary", "shortsnumbercolorter");

        var playerName = Prop(root, "playerName");
        var nameColor = ReadColor(playerName, root, cols, "color", "jerseynamecolor");
        ReadColor(playerName, root, cols, "outlineColor", "jerseynameoutlinecolor");
        // The outline width lives only inside the playerName object, so it is read only when that
        // block exists.
        if (playerName.HasValue) ReadIntInto(playerName.Value, cols, "jerseynameoutlinewidth", "outlineWidth");

        var fonts = Prop(root, "fonts");
        if (fonts.HasValue)
        {
            ReadIntInto(fonts.Value, cols, "jerseynamefonttype", "nameFontType");
            ReadIntInto(fonts.Value, cols, "numberfonttype", "numberFontType");
            ReadIntInto(fonts.Value, cols, "shortsnumberfonttype", "shortsNumberFontType");
            ReadIntInto(fonts.Value, cols, "jerseybacknamefontcase", "backNameFontCase");
        }
        // Flat root-level font keys are read after the fonts block, so when both are present the
        // flat value overwrites the nested one in the table.
        ReadInt(root, cols, "jerseynamefonttype", "jerseynamefonttype");
        ReadInt(root, cols, "numberfonttype", "numberfonttype");

        var placement = Prop(root, "placement");
        if (placement.HasValue)
        {
            ReadIntInto(placement.Value, cols, "jerseyfrontnumberplacementcode", "frontNumber");
            ReadIntInto(placement.Value, cols, "jerseybacknameplacementcode", "backName");
            ReadIntInto(placement.Value, cols, "shortsnumberplacementcode", "shortsNumber");
            ReadIntInto(placement.Value, cols, "jerseynamelayouttype", "nameLayoutType");
        }
        var badges = Prop(root, "badges");
        if (badges.HasValue)
        {
            ReadIntInto(badges.Value, cols, "chestbadge", "chest");
            ReadIntInto(badges.Value, cols, "jerseyleftsleevebadge", "leftSleeve");
            ReadIntInto(badges.Value, cols, "jerseyrightsleevebadge", "rightSleeve");
            ReadIntInto(badges.Value, cols, "captainarmband", "captainArmband");
            ReadIntInto(badges.Value, cols, "armbandtype", "armbandType");
        }
        var rendering = Prop(root, "rendering");
        if (rendering.HasValue)
        {
            ReadIntInto(rendering.Value, cols, "renderingmaterialtype", "materialType");
            ReadIntInto(rendering.Value, cols, "jerseyrenderingdetailmaptype", "jerseyDetailMapType");
            ReadIntInto(rendering.Value, cols, "shortsrenderingdetailmaptype", "shortsDetailMapType");
            ReadBoolInto(rendering.Value, cols, "isinheritbasedetailmap", "inheritBaseDetailMap");
        }
        var flags = Prop(root, "flags");
        if (flags.HasValue)
        {
            ReadBoolInto(flags.Value, cols, "islocked", "locked");
            ReadBoolInto(flags.Value, cols, "isgeneric", "generic");
            ReadBoolInto(flags.Value, cols, "isembargoed", "embargoed");
            ReadBoolInto(flags.Value, cols, "hasadvertisingkit", "hasAdvertisingKit");
            ReadIntInto(flags.Value, cols, "jerseyrestriction", "jerseyRestriction");
        }

        // A zero team id or year is not written back here, but ReadInt has already recorded any
        // value that was actually present in the JSON, including 0; the kit type column is always
        // set, even when it defaulted to 0.
        if (teamId != 0) cols["teamtechid"] = teamId.Value;
        if (teamKitId is { } tk) cols["teamkitid"] = tk;
        cols["teamkittypetechid"] = kitType;
        if (year != 0) cols["year"] = year;

        var textures = new List<TextureRef>();
        var tex = Prop(root, "textures");
        // Only an object-shaped "textures" node is walked; an array or a string there yields no
        // textures and no error.
        if (tex.HasValue && tex.Value.ValueKind == JsonValueKind.Object)
            CollectTextures(tex.Value, "", textures, baseDir);

        // FormatVersion is read with no column table, so it never appears among the teamkits
        // columns.
        return new KitCreatorKit
        {
            FormatVersion = ReadInt(root, null, null, "formatVersion") ?? 0,
            Tool = Prop(root, "tool")?.GetString(),
            TeamId = teamId.Value,
            TeamKitId = teamKitId,
            KitType = kitType,
            Year = year,
            Variation = variation,
            TeamColorPrimary = primary,
            TeamColorSecondary = secondary,
            TeamColorTertiary = tertiary,
            JerseyNumberColorPrimary = numberColor,
            PlayerNameColor = nameColor,
            Textures = textures,
            TeamKitsColumns = cols,
            BaseDir = baseDir,
        };
    }

    /// <summary>
    /// Match manifest textures to the kit DDS slots for (team, kitType)
    /// and plan the DDS swaps. <paramref name="teamIdOverride"/> replaces the
    /// manifest team id for the slot lookup.
    /// Per-slot failures become warnings, never exceptions.
    /// </summary>
    public static BuildResult BuildImport(AssetCatalog cat, KitCreatorKit kit,
        string? teamIdOverride = null, BuildOptions? options = null)
    {
        // With no options, solid colour fill is enabled by default.
        options ??= new BuildOptions();
        var warnings = new List<string>();
        var plan = new List<SlotPlan>();
        var edits = new List<ResReplaceEdit>();

        // The override replaces only the id used for the slot lookup; the kit and its column table
        // keep the manifest team id.
        string team = teamIdOverride ?? kit.TeamId.ToString(CultureInfo.InvariantCulture);
        // A negative kit type is passed on as null rather than as its number.
        string? type = kit.KitType >= 0 ? kit.KitType.ToString(CultureInfo.InvariantCulture) : null;
        var slots = KitImport.FindKitTextures(cat, team, type);
        // Returns empty edit and plan lists with a single warning when the catalog has no slots
        // for this team and type.
        if (slots.Count == 0)
        {
            warnings.Add($"No kit slots found for team '{team}' kitType '{type}'. " +
                "The team may have no dedicated kit textures in this install (big-license teams are sparse).");
            return new BuildResult(edits, plan, warnings);
        }

        // Index the manifest images by slot leaf (file stem).
        var byLeaf = new Dictionary<string, TextureRef>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first texture for each stem, so a later manifest entry with the same
        // stem (for example "jersey_color.dds" and "jersey_color.DDS") is never used, and because
        // the used set is keyed by stem it is not reported as unmatched either.
        foreach (var t in kit.Textures) byLeaf.TryAdd(Path.GetFileNameWithoutExtension(t.FileName), t);

        // Resource ids that already received an edit; this stops a second edit for the same rid
        // and lets the colour pass skip slots that an image already covered.
        var swapped = new HashSet<ulong>();
        // Track which manifest textures were matched against a slot (so unmatched
        // leftovers can be reported), keyed by file stem.
        var usedTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var slot in slots)
        {
            // A slot is matched first by its leaf name and then by its slot key; slots with no
            // matching image are left to the colour pass.
            if (!byLeaf.TryGetValue(slot.Leaf, out var tex) &&
                !byLeaf.TryGetValue(slot.SlotKey, out tex)) continue;
            usedTextures.Add(Path.GetFileNameWithoutExtension(tex.FileName));
            string source = "file:" + tex.FileName;
            // Missing and non-DDS images still produce a plan entry marked not applied, so the
            // caller can show what was skipped.
            if (!File.Exists(tex.FullPath))
            {
                warnings.Add($"Manifest image '{tex.FileName}' not found on disk ({tex.FullPath}); skipped.");
                plan.Add(new SlotPlan(slot.Leaf, slot.ResRid, source, false));
                continue;
            }
            if (!Path.GetExtension(tex.FullPath).Equals(".dds", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"'{tex.FileName}': only DDS is supported in v1 (PNG/other need conversion); skipped.");
                plan.Add(new SlotPlan(slot.Leaf, slot.ResRid, source, false));
                continue;
            }
            // The whole file is read into memory and handed to the rebuild step; any decode
            // failure comes back as null plus a warning.
            var edit = BuildSlotEditFromDds(cat, slot, File.ReadAllBytes(tex.FullPath), warnings);
            // A null edit adds no plan entry, because its warning was already added; an edit for a
            // rid that was already swapped is dropped.
            if (edit != null && swapped.Add(slot.ResRid)) { edits.Add(edit); plan.Add(new SlotPlan(slot.Leaf, slot.ResRid, source, true)); }
        }

        // Report manifest images that did not match any slot.
        foreach (var t in kit.Textures)
            if (!usedTextures.Contains(Path.GetFileNameWithoutExtension(t.FileName)))
                warnings.Add($"Manifest image '{t.FileName}' ({t.Label}) matched no kit slot; skipped.");

        // Solid-colour fill from the manifest's colour block for uncovered
        // colour slots.
        if (options.SolidFillFromColors)
        {
            // Only slots that no image covered are considered, and SolidColorForSlot decides which
            // of them get a colour.
            foreach (var slot in slots)
            {
                if (swapped.Contains(slot.ResRid)) continue;
                var color = SolidColorForSlot(slot, kit);
                if (color == null) continue;
                var edit = BuildSolidSlotEdit(cat, slot, color, warnings);
                if (edit != null && swapped.Add(slot.ResRid))
                { edits.Add(edit); plan.Add(new SlotPlan(slot.Leaf, slot.ResRid, "color:" + color.Hex, true)); }
            }
        }

        // This warning is added on top of any per-slot warnings when neither pass produced an
        // edit.
        if (edits.Count == 0)
            warnings.Add("Nothing to import: the design supplied no matching textures and no fillable colours.");

        return new BuildResult(edits, plan, warnings);
    }

    /// <summary>Jersey/shorts/socks main-colour slots take the matching colour
    /// block entry; other slots get no fill.</summary>
    private static KitColor? SolidColorForSlot(KitImport.KitTextureSlot slot, KitCreatorKit kit)
    {
        // Matching is by prefix and suffix of the leaf: "shorts_color" takes the secondary colour,
        // or the primary when there is no secondary; "jersey_crest" does not end in "_color" and
        // gets no fill; a jersey slot with no primary colour also gets null.
        string name = slot.Leaf;
        if (!name.EndsWith("_color", StringComparison.OrdinalIgnoreCase)) return null;
        if (name.StartsWith("jersey_", StringComparison.OrdinalIgnoreCase)) return kit.TeamColorPrimary;
        if (name.StartsWith("shorts_", StringComparison.OrdinalIgnoreCase)) return kit.TeamColorSecondary ?? kit.TeamColorPrimary;
        if (name.StartsWith("socks_", StringComparison.OrdinalIgnoreCase)) return kit.TeamColorTertiary ?? kit.TeamColorSecondary ?? kit.TeamColorPrimary;
        return null;
    }

    private static ResReplaceEdit? BuildSlotEditFromDds(AssetCatalog cat, KitImport.KitTextureSlot slot,
        byte[] dds, List<string> warnings)
    {
        // The catalog entry must match both the rid and the resource type of the slot; if it does
        // not, the slot is skipped with a warning.
        var asset = cat.Res.FirstOrDefault(r => r.Rid == slot.ResRid && r.ResType == slot.ResType);
        if (asset == null) { warnings.Add($"Slot '{slot.Leaf}': base RES rid not found in catalog."); return null; }
        try
        {
            // The base resource is decoded only to get its texture info, which BuildReplacement
            // uses together with the new DDS to produce the new metadata, payload and linked
            // chunk.
            byte[] baseRes = cat.ReadBytes(asset);
            var info = TextureResource.ReadInfo(asset.ResType, asset.ResMeta, baseRes);
            var rep = TextureResource.BuildReplacement(info, dds);
            return new ResReplaceEdit
            {
                Name = slot.AssetName,
                ResRid = slot.ResRid,
                ResType = slot.ResType,
                ResMeta = rep.ResMeta,
                Data = rep.ResPayload,
                LinkedChunkId = rep.ChunkId,
                ChunkData = rep.ChunkPixels,
                ChunkLogicalSize = (uint)rep.ChunkPixels.Length,
                DisplayName = "kit: " + slot.Leaf,
            };
        }
        catch (Exception ex) { warnings.Add($"Slot '{slot.Leaf}': could not rebuild from DDS ({ex.Message})."); return null; }
    }

    /// <summary>
    /// Shares the lookup and edit layout with BuildSlotEditFromDds, but generates the DDS itself at
    /// the base texture's format and size.
    /// </summary>
    private static ResReplaceEdit? BuildSolidSlotEdit(AssetCatalog cat, KitImport.KitTextureSlot slot, KitColor color, List<string> warnings)
    {
        var asset = cat.Res.FirstOrDefault(r => r.Rid == slot.ResRid && r.ResType == slot.ResType);
        if (asset == null) { warnings.Add($"Slot '{slot.Leaf}': base RES rid not found in catalog."); return null; }
        try
        {
            byte[] baseRes = cat.ReadBytes(asset);
            var baseInfo = TextureResource.ReadInfo(asset.ResType, asset.ResMeta, baseRes);
            // Colour channels are passed as clamped bytes, and alpha is always fully opaque (255).
            byte[] dds = SolidColorDds.Build(baseInfo.DxgiFormat, baseInfo.Width, baseInfo.Height,
                color.Rb, color.Gb, color.Bb, 255, out bool encodable);
            // When the base format cannot be encoded as a solid colour, the generated DDS is
            // uncompressed RGBA; this is reported as a warning, not treated as a failure.
            if (!encodable)
                warnings.Add($"Slot '{slot.Leaf}': format {baseInfo.RenderFormatName} not solid-encodable; " +
                    "filled as uncompressed RGBA (larger, but correct colour).");
            var rep = TextureResource.BuildReplacement(baseInfo, dds);
            return new ResReplaceEdit
            {
                Name = slot.AssetName,
                ResRid = slot.ResRid,
                ResType = slot.ResType,
                ResMeta = rep.ResMeta,
                Data = rep.ResPayload,
                LinkedChunkId = rep.ChunkId,
                ChunkData = rep.ChunkPixels,
                ChunkLogicalSize = (uint)rep.ChunkPixels.Length,
                DisplayName = $"kit: {slot.Leaf} ({color.Hex})",
            };
        }
        catch (Exception ex) { warnings.Add($"Slot '{slot.Leaf}': could not build solid fill ({ex.Message})."); return null; }
    }

    /// <summary>Lua for the optional AssignKit row ("player_kit.lua"); null
    /// when the design has no positive explicit team-kit id.</summary>
    public static LuaTarget? BuildAssignKitLua(KitCreatorKit kit)
    {
        // The pattern "is not > 0" is true for a null id as well as for zero or negative ids, so
        // only a positive explicit id yields a script.
        if (kit.TeamKitId is not > 0) return null;
        int id = kit.TeamKitId.Value;
        var t = new LuaTarget { Key = "player_kit.lua" };
        t.Scripts.Add($"AssignKit({id})");
        return t;
    }

    // -- manifest reading helpers ----------------------------------------------

    private static JsonElement? Prop(JsonElement obj, string name)
    {
        // A non-object element has no properties, so it yields null instead of throwing on
        // enumeration.
        if (obj.ValueKind != JsonValueKind.Object) return null;
        // Properties are checked in document order and the first one whose name matches either
        // exactly or case-insensitively wins, so {"TeamId":5} answers a lookup for "teamId".
        foreach (var p in obj.EnumerateObject())
            if (p.NameEquals(name) || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return null;
    }

    /// <summary>
    /// Lets a missing parent block chain straight through to null, so callers can pass the result
    /// of one Prop call into the next.
    /// </summary>
    private static JsonElement? Prop(JsonElement? obj, string name) =>
        obj.HasValue ? Prop(obj.Value, name) : null;

    /// <summary>
    /// The manifest key is tried first and then the column name, and the value is recorded under
    /// the column. For example, {"teamtechid":12} with no "teamId" returns 12 and sets
    /// cols["teamtechid"]=12; with a null column or null cols the value is only returned.
    /// </summary>
    private static int? ReadInt(JsonElement root, Dictionary<string, int>? cols, string? column, string nestedOrFlatKey)
    {
        int? v = AsInt(Prop(root, nestedOrFlatKey));
        if (v == null && column != null) v = AsInt(Prop(root, column));
        if (v != null && cols != null && column != null) cols[column] = v.Value;
        return v;
    }

    /// <summary>
    /// Same lookup as ReadInt; the caller keeps the null result instead of replacing it with a
    /// default.
    /// </summary>
    private static int? ReadIntNullable(JsonElement root, Dictionary<string, int>? cols, string? column, string nestedKey) =>
        ReadInt(root, cols, column, nestedKey);

    /// <summary>
    /// Same key order as ReadInt, but it looks inside a nested block and only stores the value,
    /// leaving the column absent when neither key is present.
    /// </summary>
    private static void ReadIntInto(JsonElement obj, Dictionary<string, int> cols, string column, string nestedKey)
    {
        int? v = AsInt(Prop(obj, nestedKey)) ?? AsInt(Prop(obj, column));
        if (v is { } x) cols[column] = x;
    }

    /// <summary>
    /// true/false become 1/0, and numbers or numeric strings are normalised so that any non-zero
    /// value is stored as 1 (for example "2" becomes 1); an unparseable string such as "yes" leaves
    /// the column unset.
    /// </summary>
    private static void ReadBoolInto(JsonElement obj, Dictionary<string, int> cols, string column, string nestedKey)
    {
        var e = Prop(obj, nestedKey) ?? Prop(obj, column);
        if (e == null) return;
        var v = e.Value;
        if (v.ValueKind == JsonValueKind.True) { cols[column] = 1; return; }
        if (v.ValueKind == JsonValueKind.False) { cols[column] = 0; return; }
        if (AsInt(v) is { } n) cols[column] = n != 0 ? 1 : 0;
    }

    /// <summary>
    /// The nested block is used only when the entry there is a JSON object. If it is an object but
    /// lacks a channel, the flat root keys are not tried as a fallback, and the colour is null.
    /// </summary>
    private static KitColor? ReadColor(JsonElement? block, JsonElement root,
        Dictionary<string, int> cols, string nestedKey, string flatPrefix)
    {
        var node = Prop(block, nestedKey);
        int? r, g, b, p;
        if (node is { ValueKind: JsonValueKind.Object } nested)
        {
            r = AsInt(Prop(nested, "r")); g = AsInt(Prop(nested, "g")); b = AsInt(Prop(nested, "b"));
            p = AsInt(Prop(nested, "percent"));
        }
        else
        {
            r = AsInt(Prop(root, flatPrefix + "r")); g = AsInt(Prop(root, flatPrefix + "g")); b = AsInt(Prop(root, flatPrefix + "b"));
            p = AsInt(Prop(root, flatPrefix + "percent"));
        }
        // All three channels are required; a colour missing any of them records no columns at all.
        if (r == null || g == null || b == null) return null;
        cols[flatPrefix + "r"] = r.Value;
        cols[flatPrefix + "g"] = g.Value;
        cols[flatPrefix + "b"] = b.Value;
        // Percent is written to the table only when it is given, but the returned colour defaults
        // it to 100.
        if (p != null) cols[flatPrefix + "percent"] = p.Value;
        return new KitColor(r.Value, g.Value, b.Value, p ?? 100);
    }

    private static int? AsInt(JsonElement? e)
    {
        if (e == null) return null;
        var v = e.Value;
        switch (v.ValueKind)
        {
            // Non-integral or out-of-range numbers are rounded from their double value, so 12.6
            // reads as 13.
            case JsonValueKind.Number: return v.TryGetInt32(out int i) ? i : (int)Math.Round(v.GetDouble());
            // Strings must be plain integers in invariant culture: "12" gives 12, while "12.5" or
            // "" gives null.
            case JsonValueKind.String: return int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ? x : null;
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            default: return null;
        }
    }

    /// <summary>Walk a textures object tree depth-first, collecting every
    /// non-empty file path.</summary>
    private static void CollectTextures(JsonElement obj, string prefix, List<TextureRef> into, string baseDir)
    {
        // Nested objects extend a dotted label, so {"jersey":{"front":"a.dds"}} yields the label
        // "jersey.front" with the full path baseDir/a.dds; arrays, numbers and empty strings are
        // ignored.
        foreach (var p in obj.EnumerateObject())
        {
            string cpath = prefix.Length == 0 ? p.Name : prefix + "." + p.Name;
            if (p.Value.ValueKind == JsonValueKind.Object)
            {
                CollectTextures(p.Value, cpath, into, baseDir);
            }
            else if (p.Value.ValueKind == JsonValueKind.String)
            {
                string file = p.Value.GetString() ?? "";
                if (file.Length == 0) continue;
                // Rooted paths are kept as written; relative ones are resolved against the
                // manifest's directory.
                string full = Path.IsPathRooted(file) ? file : Path.Combine(baseDir, file);
                into.Add(new TextureRef(cpath, file, full));
            }
        }
    }

    // -- result types -----------------------------------------------------------

    public sealed record KitColor(int R, int G, int B, int Percent = 100)
    {
        /// <summary>
        /// Channels are kept as read but clamped when converted to bytes, so R=300 becomes 255 and
        /// appears as "FF" in Hex.
        /// </summary>
        public byte Rb => (byte)Math.Clamp(R, 0, 255);
        public byte Gb => (byte)Math.Clamp(G, 0, 255);
        public byte Bb => (byte)Math.Clamp(B, 0, 255);
        public string Hex => $"#{Rb:X2}{Gb:X2}{Bb:X2}";
    }

    /// <summary>
    /// Label is the dotted path inside the textures object, and FileName is the value as written in
    /// the manifest, whose stem is what gets matched to slot names.
    /// </summary>
    public sealed record TextureRef(string Label, string FileName, string FullPath);

    /// <summary>
    /// Parsed manifest; TeamKitsColumns is the same dictionary that Parse filled, holding only the
    /// columns that were found or forced.
    /// </summary>
    public sealed class KitCreatorKit
    {
        public int FormatVersion { get; init; }
        public string? Tool { get; init; }
        public int TeamId { get; init; }
        public int? TeamKitId { get; init; }
        public int KitType { get; init; }
        public int Year { get; init; }
        public int Variation { get; init; }
        public KitColor? TeamColorPrimary { get; init; }
        public KitColor? TeamColorSecondary { get; init; }
        public KitColor? TeamColorTertiary { get; init; }
        public KitColor? JerseyNumberColorPrimary { get; init; }
        public KitColor? PlayerNameColor { get; init; }
        public IReadOnlyList<TextureRef> Textures { get; init; } = Array.Empty<TextureRef>();
        public IReadOnlyDictionary<string, int> TeamKitsColumns { get; init; } = new Dictionary<string, int>();
        public string BaseDir { get; init; } = "";
    }

    /// <summary>
    /// Applied is false for images that were missing or not DDS; slots whose rebuild failed get no
    /// plan entry at all.
    /// </summary>
    public sealed record SlotPlan(string SlotLeaf, ulong ResRid, string Source, bool Applied)
    {
        public override string ToString() => $"{SlotLeaf} ← {Source} ({(Applied ? "applied" : "skipped")})";
    }

    /// <summary>
    /// Edits and Plan entries are added together for applied slots, while Warnings also covers
    /// skipped and unmatched inputs.
    /// </summary>
    public sealed record BuildResult(
        IReadOnlyList<ResReplaceEdit> Edits,
        IReadOnlyList<SlotPlan> Plan,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Turning SolidFillFromColors off limits the import to image-matched slots only.
    /// </summary>
    public sealed record BuildOptions
    {
        /// <summary>Fill unmatched *_color slots with the manifest's colour
        /// block.</summary>
        public bool SolidFillFromColors { get; init; } = true;
    }
}
