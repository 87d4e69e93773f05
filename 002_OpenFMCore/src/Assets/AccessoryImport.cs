/*
 * Turns a folder of .dds files into texture replacement edits for one accessory item. FindTextures
 * scans the catalog for texture assets under the kind's path prefix whose parent folder ends with
 * "_" plus the id's trailing digit run, and builds a slot for each with its leaf name and an
 * id-free slot key. MatchFiles pairs slots with files by name. BuildImport reads each matched
 * original texture's info, builds a replacement from the file and wraps it as a ResReplaceEdit.
 * Slots with no file, or whose resource cannot be found, yield no edit.
 */
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Assets;

/// <summary>
/// Import a whole accessory (boots, gloves, ball, armband, stadium dressing) from .dds files: find every
/// texture asset whose parent folder carries the item's id, pair each with a supplied .dds of the same name
/// (or the same slot key), and build replacement edits for the matched ones.
/// </summary>
public static class AccessoryImport
{
    /// <summary>
    /// Only assets whose ResType equals exactly this value are treated as textures.
    /// </summary>
    private const uint TextureResType = 1809719482u;

    /// <summary>What can be imported, and where its textures live.</summary>
    public static readonly (AccessoryKind Kind, string Prefix, string Label)[] Families =
    [
        (AccessoryKind.Boots,    "content/character/shoe/",          "Boots"),
        (AccessoryKind.GkGloves, "content/character/gkglove/",       "GK Gloves"),
        (AccessoryKind.Ball,     "content/character/ball/",          "Ball"),
        (AccessoryKind.Armband,  "content/character/armband/",       "Captain's Armband"),
        (AccessoryKind.Adboard,  "content/worlds/adboard/textures/", "Adboard"),
        (AccessoryKind.Banner,   "content/worlds/banner/textures/",  "Banner"),
        (AccessoryKind.Flag,     "content/worlds/flag/textures/",    "Flag"),
        (AccessoryKind.Scarf,    "content/worlds/scarf/textures/",   "Scarf"),
        (AccessoryKind.Trophy,   "content/worlds/trophy/",           "Trophy"),
    ];

    /// <summary>
    /// First throws InvalidOperationException for a kind that has no entry in Families.
    /// </summary>
    public static string PathPrefixOf(AccessoryKind kind)
        => Families.First(f => f.Kind == kind).Prefix;

    public static string LabelOf(AccessoryKind kind)
        => Families.First(f => f.Kind == kind).Label;

    /// <summary>
    /// Compared case-insensitively, so ".DDS" also matches.
    /// </summary>
    private static readonly string[] DdsExtensions = [".dds"];

    /// <summary>A texture the asset expects to be replaced, and what to call it.</summary>
    public sealed record AccessorySlot(string AssetName, ulong ResRid, uint ResType, string Suggested)
    {
        /// <summary>
        /// The text after the last slash, or the whole name when there is no slash.
        /// </summary>
        public string Leaf => AssetName.Contains('/') ? AssetName[(AssetName.LastIndexOf('/') + 1)..] : AssetName;

        /// <summary>
        /// The item-independent part of the name — what remains after the id is taken out — so a supplied
        /// file can be matched even when it isn't named for this exact asset. Defaults to <see cref="Suggested"/>.
        /// </summary>
        public string SlotKey { get; init; } = Suggested;
    }

    /// <summary>Every texture asset under the kind's folder whose parent folder ends with the item's id.
    /// The id is matched as the folder's tail, so id 800 doesn't also catch a folder ending in 8004.</summary>
    public static IReadOnlyList<AccessorySlot> FindTextures(AssetCatalog cat, AccessoryKind kind, string id)
    {
        var prefix = PathPrefixOf(kind);
        var idDigits = NormalizeId(id);
        // An id with no digits yields no slots, rather than matching every folder.
        if (idDigits.Length == 0) return [];

        var found = new List<AccessorySlot>();
        var seen = new HashSet<ulong>();
        foreach (var a in cat.Res)
        {
            if (a.ResType != TextureResType) continue;
            if (!a.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!ParentFolderEndsWithId(a.Name, idDigits)) continue;
            // When several assets share a rid, only the first one seen becomes a slot.
            if (!seen.Add(a.Rid)) continue;

            var leaf = a.LeafName;
            // The suggested file name is the leaf plus ".dds", which is the name MatchFiles tries
            // first.
            found.Add(new AccessorySlot(a.Name, a.Rid, a.ResType, leaf + ".dds")
            {
                SlotKey = StripId(leaf, idDigits),
            });
        }
        // An ordinal sort by asset name makes the result order independent of catalog order.
        found.Sort((x, y) => string.CompareOrdinal(x.AssetName, y.AssetName));
        return found;
    }

    /// <summary>
    /// Pair each expected texture with a .dds from <paramref name="ddsFolder"/>: first by the asset's leaf name,
    /// then by its slot key. A slot with no file gets a null path, so callers can say which ones are missing.
    /// </summary>
    public static IReadOnlyList<SlotMatch> MatchFiles(IReadOnlyList<AccessorySlot> slots, string ddsFolder)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing folder leaves every slot unmatched. Files are keyed by name without extension,
        // and TryAdd keeps the first file enumerated when names differ only in case.
        if (Directory.Exists(ddsFolder))
            foreach (var f in Directory.EnumerateFiles(ddsFolder))
                if (DdsExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    files.TryAdd(Path.GetFileNameWithoutExtension(f), f);

        var matches = new List<SlotMatch>(slots.Count);
        foreach (var slot in slots)
        {
            string path = null;
            // The leaf name takes precedence over the slot key. For leaf "shoe_8004_color",
            // "shoe_8004_color.dds" wins over "shoe_color.dds".
            if (files.TryGetValue(slot.Leaf, out var byLeaf)) path = byLeaf;
            else if (files.TryGetValue(slot.SlotKey, out var bySlotKey)) path = bySlotKey;
            matches.Add(new SlotMatch(slot, path));
        }
        return matches;
    }

    /// <summary>
    /// The item's textures from .dds, as replace edits for the Apply pipeline. Slots without a file are skipped.
    /// </summary>
    public static IReadOnlyList<ResReplaceEdit> BuildImport(AssetCatalog cat, AccessoryKind kind, string id, string ddsFolder)
    {
        var matches = MatchFiles(FindTextures(cat, kind, id), ddsFolder);
        var label = LabelOf(kind).ToLowerInvariant() + ": ";

        var edits = new List<ResReplaceEdit>();
        foreach (var (slot, path) in matches)
        {
            if (path == null) continue;
            // The slot is looked up again by both rid and type; if no resource matches, the slot
            // is skipped.
            var res = cat.Res.FirstOrDefault(r => r.Rid == slot.ResRid && r.ResType == slot.ResType);
            if (res == null) continue;

            var payload = cat.ReadBytes(res);
            // The original texture's info is what BuildReplacement builds the new metadata and
            // chunk against.
            var info = TextureResource.ReadInfo(res.ResType, res.ResMeta, payload);
            var repl = TextureResource.BuildReplacement(info, File.ReadAllBytes(path));

            edits.Add(new ResReplaceEdit
            {
                Name = slot.AssetName,
                ResRid = slot.ResRid,
                ResType = slot.ResType,
                ResMeta = repl.ResMeta,
                Data = repl.ResPayload,
                LinkedChunkId = repl.ChunkId,
                ChunkData = repl.ChunkPixels,
                ChunkLogicalSize = (uint)repl.ChunkPixels.Length,
                DisplayName = label + slot.Leaf,
            });
        }
        return edits;
    }

    /// <summary>
    /// The bare id — "armband-8004" → 8004, and "gkglove-cl-034925" → 034925.
    /// A single \d+ search would return the first number, which for "mech-v2-cl-035002" is the 2 in "v2".
    /// </summary>
    private static string NormalizeId(string id)
    {
        // Example: "mech-v2-cl-035002" gives end at the string's end, start just after the last
        // '-', and the result "035002" with leading zeros kept. "abc" gives "".
        if (string.IsNullOrWhiteSpace(id)) return "";
        var end = id.Length;
        while (end > 0 && !char.IsDigit(id[end - 1])) end--;          // last trailing \d+ run
        var start = end;
        while (start > 0 && char.IsDigit(id[start - 1])) start--;
        return id[start..end];
    }

    /// <summary>
    /// True when the asset's own parent folder ends with `_<id>`. Matching the whole asset name instead
    /// would also catch folders whose digit run merely contains the id.
    /// </summary>
    private static bool ParentFolderEndsWithId(string assetName, string id)
    {
        var slash = assetName.LastIndexOf('/');
        // A name with no slash, or only a leading one, has no parent folder.
        if (slash <= 0) return false;
        // If there is no earlier slash, LastIndexOf gives -1, so the parent starts at 0. For
        // "…/shoe_8004/tex" the parent is "shoe_8004", which ends with "_8004". "shoe_18004" does
        // not end with "_8004".
        var parentStart = assetName.LastIndexOf('/', slash - 1) + 1;
        var parentLen = slash - parentStart;
        if (parentLen <= 0) return false;
        return assetName.AsSpan(parentStart, parentLen).EndsWith("_" + id, StringComparison.Ordinal);
    }

    /// <summary>
    /// The texture's name with the id taken out: every inner `_<id>_` becomes `_`, or else a trailing
    /// `_<id>` is dropped.
    /// </summary>
    private static string StripId(string leaf, string id)
    {
        // With id 8004, "shoe_8004_color" becomes "shoe_color" and "color_8004" becomes "color". A
        // leaf without the id comes back unchanged.
        var s = leaf.Replace("_" + id + "_", "_", StringComparison.Ordinal);
        if (s == leaf && leaf.EndsWith("_" + id, StringComparison.Ordinal))
            s = leaf[..^("_" + id).Length];                                 // trailing: name_<id> → name
        return s;
    }

    public sealed record SlotMatch(AccessorySlot Slot, string DdsPath)
    {
        /// <summary>
        /// False marks a slot whose .dds file was not found.
        /// </summary>
        public bool Matched => DdsPath != null;
    }
}
