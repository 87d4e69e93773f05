/*
 * Turns a team id and a folder of DDS files into texture replacement edits. FindKitTextures picks
 * kit texture resources for the team from the catalogue. MatchFiles pairs each slot with a .dds
 * file, and BuildImport reads each matched texture's current info to produce one ResReplaceEdit
 * per pair. Each step only consumes the list the previous step returned.
 */

namespace OpenFM.Core.Assets;

public static class KitImport
{
    const string KitRoot = "content/character/kit/";
    const uint TextureResType = 1809719482;
    /// <summary>
    /// Parses the kit folder segment. For example, "loc2_goalie_home_3_1" gives name "goalie_home",
    /// no 3 and var 1: the optional loc prefix is dropped and the lazy name stops before the last
    /// two digit groups.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex KitFolderRx = new(
        @"^(?:loc\d+_)?(?<name>[a-z][a-z_]*?)_(?<no>\d+)_(?<var>\d+)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    public sealed record KitTextureSlot(string AssetName, ulong ResRid, uint ResType, string Suggested)
    {
        public string Leaf => AssetName.Contains('/') ? AssetName[(AssetName.LastIndexOf('/') + 1)..] : AssetName;
        public string SlotKey { get; init; } = Suggested;

        public string KitFolder { get; init; } = "";

        public string KitName { get; init; } = "";

        public int KitNumber { get; init; }

        public int KitVariation { get; init; }
    }

    public sealed record SlotMatch(KitTextureSlot Slot, string? DdsPath)
    {
        public bool Matched => DdsPath is not null;
    }

    /// <summary>
    /// Takes the last run of digits, skipping any trailing non-digits. So "team_80" and "80x" both
    /// give "80", while blank input or input without digits gives an empty string.
    /// </summary>
    static string NormalizeId(string? teamId)
    {
        if (string.IsNullOrWhiteSpace(teamId))
        {
            return "";
        }
        // Accept "team_80", "team80" or bare "80" — the kit ids are the digits.
        int end = teamId.Length;
        while (end > 0 && !char.IsDigit(teamId[end - 1]))
        {
            end--;
        }
        int start = end;
        while (start > 0 && char.IsDigit(teamId[start - 1]))
        {
            start--;
        }
        return teamId[start..end];
    }

    /// <summary>
    /// A blank kit type matches every kit, and an all-digit value is compared with the kit number,
    /// so "2" matches only kit 2. Otherwise the names are compared ignoring case, with the
    /// goalkeeper aliases first mapped to "goalie_home".
    /// </summary>
    static bool KitTypeMatches(string? kitType, string kitName, int kitNumber)
    {
        if (string.IsNullOrWhiteSpace(kitType))
        {
            return true;
        }
        string want = kitType.Trim();
        if (want.All(char.IsAsciiDigit))
        {
            return int.TryParse(want, out int n) && n == kitNumber;
        }
        if (want.Equals("gk", StringComparison.OrdinalIgnoreCase) || want.Equals("goalie", StringComparison.OrdinalIgnoreCase)
            || want.Equals("goalkeeper", StringComparison.OrdinalIgnoreCase) || want.Equals("keeper", StringComparison.OrdinalIgnoreCase))
        {
            want = "goalie_home";
        }
        return want.Equals(kitName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty list when the id has no digits. A resource qualifies only with the texture
    /// type, a path under the kit root of at least seven segments, a fifth segment ending in "_"
    /// plus the id, and a sixth that parses as a kit folder.
    /// </summary>
    public static IReadOnlyList<KitTextureSlot> FindKitTextures(AssetCatalog cat, string teamId, string? kitType = null)
    {
        string id = NormalizeId(teamId);
        if (id.Length == 0)
        {
            return Array.Empty<KitTextureSlot>();
        }
        // The leading underscore stops id 80 from matching a segment ending in "_180".
        string suffix = "_" + id;
        var slots = new List<KitTextureSlot>();
        var seen = new HashSet<ulong>();
        foreach (CatalogAsset a in cat.Res)
        {
            if (a.ResType != TextureResType || !a.Name.StartsWith(KitRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string[] parts = a.Name.Split('/');
            if (parts.Length < 7 || !parts[4].EndsWith(suffix, StringComparison.Ordinal))
            {
                continue;
            }
            if (KitFolderRx.Match(parts[5]) is not { Success: true } folder)
            {
                continue;
            }
            string kitName = folder.Groups["name"].Value;
            int kitNumber = int.Parse(folder.Groups["no"].Value);
            // The kit filter runs before seen.Add, so filtered entries never claim a Rid. A later
            // entry repeating an accepted Rid is dropped.
            if (!KitTypeMatches(kitType, kitName, kitNumber) || !seen.Add(a.Rid))
            {
                continue;
            }
            string leaf = a.LeafName;
            slots.Add(new KitTextureSlot(a.Name, a.Rid, a.ResType, leaf + ".dds")
            {
                SlotKey = StripId(leaf, id),
                KitFolder = parts[5],
                KitName = kitName,
                KitNumber = kitNumber,
                KitVariation = int.Parse(folder.Groups["var"].Value),
            });
        }
        // Sorting ordinally by path makes the order independent of catalogue order.
        slots.Sort((x, y) => string.CompareOrdinal(x.AssetName, y.AssetName));
        return slots;
    }

    static readonly string[] DdsExtensions = { ".dds" };

    /// <summary>
    /// Every inner "_80_" collapses to "_", so "shirt_80_col" becomes "shirt_col". Only when
    /// nothing inner matched is a trailing "_80" cut, so "shirt_80" becomes "shirt".
    /// </summary>
    static string StripId(string leaf, string id)
    {
        string stripped = leaf.Replace("_" + id + "_", "_", StringComparison.Ordinal);
        if (stripped == leaf && leaf.EndsWith("_" + id, StringComparison.Ordinal))
        {
            stripped = leaf[..^("_" + id).Length];
        }
        return stripped;
    }

    /// <summary>
    /// Returns one SlotMatch per slot in input order, and a missing folder leaves every slot
    /// unmatched instead of failing.
    /// </summary>
    public static IReadOnlyList<SlotMatch> MatchFiles(IReadOnlyList<KitTextureSlot> slots, string ddsFolder)
    {
        var byLeaf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (System.IO.Directory.Exists(ddsFolder))
        {
            foreach (string path in System.IO.Directory.EnumerateFiles(ddsFolder))
            {
                if (DdsExtensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                {
                    // Keys are case-insensitive names without extension, so of two files differing
                    // only in case the first one enumerated is kept.
                    byLeaf.TryAdd(System.IO.Path.GetFileNameWithoutExtension(path), path);
                }
            }
        }
        var pairs = new List<SlotMatch>(slots.Count);
        foreach (KitTextureSlot slot in slots)
        {
            // An exact leaf-name file wins over one named by the id-stripped SlotKey.
            string? path = byLeaf.TryGetValue(slot.Leaf, out string? p) ? p
                : byLeaf.TryGetValue(slot.SlotKey, out string? q) ? q : null;
            pairs.Add(new SlotMatch(slot, path));
        }
        return pairs;
    }

    /// <summary>
    /// Unmatched slots and slots whose resource is not found again in the catalogue are skipped, so
    /// there can be fewer edits than slots.
    /// </summary>
    public static IReadOnlyList<ResReplaceEdit> BuildImport(AssetCatalog cat, EbxTypeSdk sdk, string teamId, string ddsFolder, string? kitType = null)
    {
        IReadOnlyList<SlotMatch> pairs = MatchFiles(FindKitTextures(cat, teamId, kitType), ddsFolder);
        var edits = new List<ResReplaceEdit>();
        foreach (SlotMatch pair in pairs)
        {
            if (pair.DdsPath is null)
            {
                continue;
            }
            KitTextureSlot slot = pair.Slot;
            CatalogAsset? entry = cat.Res.FirstOrDefault(r => r.Rid == slot.ResRid && r.ResType == slot.ResType);
            if (entry is null)
            {
                continue;
            }
            byte[] resBytes = cat.ReadBytes(entry);
            // The existing texture's info is read first because BuildReplacement needs it with the
            // DDS bytes. Its result supplies the edit's metadata, payload, chunk id and chunk
            // pixels.
            TextureInfo info = TextureResource.ReadInfo(entry.ResType, entry.ResMeta, resBytes);
            byte[] ddsBytes = System.IO.File.ReadAllBytes(pair.DdsPath);
            TextureResource.Replacement repl = TextureResource.BuildReplacement(info, ddsBytes);
            edits.Add(new ResReplaceEdit
            {
                Name = slot.AssetName, ResRid = slot.ResRid, ResType = slot.ResType,
                ResMeta = repl.ResMeta, Data = repl.ResPayload,
                LinkedChunkId = repl.ChunkId, ChunkData = repl.ChunkPixels,
                ChunkLogicalSize = (uint)repl.ChunkPixels.Length,
                DisplayName = "kit: " + slot.Leaf,
            });
        }
        return edits;
    }
}
