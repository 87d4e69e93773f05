/*
 * Finds an outfit's wardrobe texture resources in the catalog, pairs each one with a DDS file from
 * a folder, and turns each pair into a replacement edit. FindTextures filters by path shape,
 * piece, outfit-id folder suffix and gender. MatchFiles resolves each slot to a file, first by
 * exact leaf name, then by the id-free slot key. BuildImport chains the two, rereads each asset's
 * data and metadata, and has TextureResource rebuild both resource and chunk. No state is kept
 * between calls; every call rescans the catalog and the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenFM.Core.Assets;

/// <summary>One wardrobe texture slot found for an outfit id.</summary>
public sealed record WardrobeSlot(string AssetName, ulong ResRid, uint ResType, string Suggested)
{
    /// <summary>The texture file's name inside the asset (no folder).</summary>
    public string Leaf => AssetName.Contains('/') ? AssetName[(AssetName.LastIndexOf('/') + 1)..] : AssetName;

    /// <summary>Outfit-independent part of the slot, used to match a dragged file
    /// (e.g. <c>b_v</c> or <c>shield_d_01</c>) — the same for every id.</summary>
    public string SlotKey { get; init; } = Suggested;

    public WardrobePiece Piece { get; init; }
    public Gender Gender { get; init; }
}

/// <summary>
/// Finds and imports in-game <b>wardrobe textures</b> — shirt / shorts / socks
/// (<c>content/character/wardrobe/&lt;piece&gt;/…</c>, TEXTURE) — of an outfit id,
/// replacing each slot with a matching DDS file.
/// </summary>
public static class WardrobeImport
{
    const string WardrobeRoot = "content/character/wardrobe/";
    static readonly string[] DdsExtensions = [".dds"];

    /// <summary>Finds the wardrobe texture slots whose folder ends <c>_&lt;outfitId&gt;</c>.
    /// <paramref name="piece"/> and <paramref name="gender"/> both narrow the
    /// result when given — leaving either <c>null</c> matches all.</summary>
    public static IReadOnlyList<WardrobeSlot> FindTextures(AssetCatalog cat, string outfitId,
        WardrobePiece? piece = null, Gender? gender = null)
    {
        // An input with no digits yields an empty id and an empty result; otherwise the suffix
        // would be a bare "_" and match any folder ending in an underscore.
        string id = NormalizeId(outfitId);
        if (id.Length == 0) return [];
        string folderSuffix = "_" + id;
        var slots = new List<WardrobeSlot>();
        // Deduplicates by resource id, so if the catalog lists a Rid twice the first entry wins.
        var seen = new HashSet<ulong>();

        foreach (var r in cat.Res)
        {
            if (r.ResType != 1809719482u || !r.Name.StartsWith(WardrobeRoot, StringComparison.OrdinalIgnoreCase))
                continue;
            var seg = r.Name.Split('/');
            // Splitting on '/' puts content, character and wardrobe at 0 to 2, the piece at 3, the
            // outfit folder at 5 and the gender folder at 6, so seven segments are the minimum.
            if (seg.Length < 7 || !TryParsePiece(seg[3], out var p)) continue;
            if (piece is { } want && p != want) continue;
            // The leading underscore prevents partial-id hits: for id 2031589 the folder
            // "kit_12031589" does not end with "_2031589".
            if (!seg[5].EndsWith(folderSuffix, StringComparison.Ordinal)) continue;
            var g = ParseGender(seg[6]);
            if (!GenderMatches(g, gender)) continue;
            if (!seen.Add(r.Rid)) continue;

            string leaf = r.LeafName;
            // Suggested is the leaf plus ".dds", while SlotKey is overridden with the id-stripped
            // leaf used for matching across outfits.
            slots.Add(new WardrobeSlot(r.Name, r.Rid, r.ResType, leaf + ".dds")
            {
                SlotKey = StripId(leaf, id),
                Piece = p,
                Gender = g,
            });
        }
        // Ordinal sorting by asset name gives the same order whatever order the catalog returns.
        slots.Sort((a, b) => string.CompareOrdinal(a.AssetName, b.AssetName));
        return slots;
    }

    /// <summary>How one slot resolved against a dropped source.</summary>
    public sealed record SlotMatch(WardrobeSlot Slot, string? DdsPath)
    {
        public bool Matched => DdsPath != null;
    }

    /// <summary>
    /// Works out how each wardrobe slot of an outfit pairs with a dropped source,
    /// for a UI that shows this before committing. A slot matches a same-named
    /// <c>.dds</c> ignoring case; otherwise it matches by
    /// <see cref="WardrobeSlot.SlotKey"/>.
    /// </summary>
    public static IReadOnlyList<SlotMatch> MatchFiles(IReadOnlyList<WardrobeSlot> slots, string ddsFolder)
    {
        // The lookup ignores case, and TryAdd keeps the first file seen for a name; if the folder
        // is missing the map stays empty and every slot comes back unmatched.
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(ddsFolder))
            foreach (var f in Directory.EnumerateFiles(ddsFolder))
                if (DdsExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    byName.TryAdd(Path.GetFileNameWithoutExtension(f), f);

        var result = new List<SlotMatch>(slots.Count);
        foreach (var s in slots)
        {
            string? f = null;
            // The exact leaf takes priority: a file named after the full leaf beats one named
            // after the shared key (e.g. b_v).
            if (byName.TryGetValue(s.Leaf, out var exact)) f = exact;
            else if (byName.TryGetValue(s.SlotKey, out var shared)) f = shared;
            result.Add(new SlotMatch(s, f));
        }
        return result;
    }

    /// <summary>
    /// Edits replacing every wardrobe texture of an outfit with the DDS dropped
    /// for it (<see cref="MatchFiles"/>). Unmatched slots are skipped.
    /// </summary>
    public static IReadOnlyList<ResReplaceEdit> BuildImport(AssetCatalog cat, string outfitId,
        string ddsFolder, WardrobePiece? piece = null, Gender? gender = null)
    {
        var matches = MatchFiles(FindTextures(cat, outfitId, piece, gender), ddsFolder);

        var edits = new List<ResReplaceEdit>();
        foreach (var (slot, path) in matches)
        {
            if (path == null) continue;
            // The asset is looked up again by both Rid and type, and a slot whose asset is no
            // longer present is skipped.
            var asset = cat.Res.FirstOrDefault(r => r.Rid == slot.ResRid && r.ResType == slot.ResType);
            if (asset == null) continue;
            byte[] res = cat.ReadBytes(asset);
            var info = TextureResource.ReadInfo(asset.ResType, asset.ResMeta, res);

            // No resolution gate here: TextureResource.BuildReplacement rebuilds
            // the slot at the dropped file's own size.
            byte[] dds = File.ReadAllBytes(path);
            var repl = TextureResource.BuildReplacement(info, dds);

            // One edit carries both the resource rewrite and its linked chunk, and the chunk's
            // logical size equals the new pixel length.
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
                DisplayName = "wardrobe " + slot.Piece.ToString().ToLowerInvariant() + ": " + slot.Leaf,
            });
        }
        return edits;
    }

    #region helpers

    /// <summary>
    /// Accepts both "sock" and "socks". On failure the out value is a placeholder that callers
    /// ignore.
    /// </summary>
    static bool TryParsePiece(string seg, out WardrobePiece piece)
    {
        if (seg.Equals("top", StringComparison.OrdinalIgnoreCase)) { piece = WardrobePiece.Top; return true; }
        if (seg.Equals("bottom", StringComparison.OrdinalIgnoreCase)) { piece = WardrobePiece.Bottom; return true; }
        if (seg.Equals("sock", StringComparison.OrdinalIgnoreCase) || seg.Equals("socks", StringComparison.OrdinalIgnoreCase))
        { piece = WardrobePiece.Sock; return true; }
        piece = WardrobePiece.Top; return false;
    }

    /// <summary>
    /// Only a prefix is tested, so "female" never matches "male". Any other folder name counts as
    /// Both.
    /// </summary>
    static Gender ParseGender(string seg)
    {
        if (seg.StartsWith("male", StringComparison.OrdinalIgnoreCase)) return Gender.Male;
        if (seg.StartsWith("female", StringComparison.OrdinalIgnoreCase)) return Gender.Female;
        return Gender.Both;
    }

    /// <summary>
    /// A null or Both request matches every slot, and a Both slot matches any request.
    /// </summary>
    static bool GenderMatches(Gender slot, Gender? want)
        => want is not { } w || w == Gender.Both || slot == Gender.Both || slot == w;

    /// <summary>Reduces any form an outfit id is typed in down to its last run
    /// of digits as written (<c>Tops-2031589</c>→<c>2031589</c>,
    /// <c>Archive-19-200342</c>→<c>200342</c>).</summary>
    static string NormalizeId(string outfitId)
    {
        // Trace for "Archive-19-200342": end stays at 17, start walks back to 11, giving "200342".
        // A trailing non-digit is skipped first, so "x12y" gives "12".
        if (string.IsNullOrWhiteSpace(outfitId)) return "";
        int end = outfitId.Length;
        while (end > 0 && !char.IsDigit(outfitId[end - 1])) end--;
        int start = end;
        while (start > 0 && char.IsDigit(outfitId[start - 1])) start--;
        return outfitId[start..end];
    }

    /// <summary>Removes the <c>_&lt;outfitId&gt;</c> part the folder suffix adds,
    /// yielding the slot name shared across every outfit.</summary>
    static string StripId(string leaf, string id)
    {
        // Removes every middle occurrence, e.g. "shield_2031589_d_01" becomes "shield_d_01". The
        // suffix form, as in "b_v_2031589" becoming "b_v", is tried only when there was no middle
        // occurrence.
        string stripped = leaf.Replace("_" + id + "_", "_", StringComparison.Ordinal);
        if (stripped == leaf && leaf.EndsWith("_" + id, StringComparison.Ordinal))
            stripped = leaf[..^("_" + id).Length];
        return stripped;
    }
    #endregion
}
