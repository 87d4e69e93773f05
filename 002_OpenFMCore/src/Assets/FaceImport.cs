/*
 * Finds the resources under the player content root whose path names a face id, pairs exported DDS
 * files with the texture slots by file name, and turns each pair into a resource replacement edit.
 * Control runs FindFaceTextures, then MatchFiles, then BuildImport. BuildImport rereads each
 * matched asset's current bytes to learn its texture layout before building the new meta, payload
 * and chunk pixels. A face id is reduced to its trailing digit run. A path belongs to the face
 * only when one of its components holds that run after an underscore.
 */
namespace OpenFM.Core.Assets;

/// <summary>
/// Bring a player's customised face (exported as DDS) back into the game.
///
/// A face is a set of texture resources under the player content root whose names carry the
/// face id. Each matched DDS file becomes a resource replacement whose pixels go into a linked chunk.
/// </summary>
public static class FaceImport
{
    /// The 'Mesh' resource type.
    public const uint MeshResType = 0x49B156D4;

    /// <summary>
    /// Compared as a case-insensitive prefix by both finders.
    /// </summary>
    private const string FaceRoot = "content/character/player/";

    /// <summary>
    /// Compared case-insensitively, so ".DDS" files count as well.
    /// </summary>
    private static readonly string[] DdsExtensions = [".dds"];

    /// <summary>
    /// Suggested is the leaf plus an extension. Both finders overwrite SlotKey's default with the
    /// leaf minus the id.
    /// </summary>
    public sealed record FaceTextureSlot(string AssetName, ulong ResRid, uint ResType, string Suggested)
    {
        /// The asset name's last path component.
        public string Leaf => AssetName.Contains('/') ? AssetName[(AssetName.LastIndexOf('/') + 1)..] : AssetName;

        /// <summary>How the DDS file may be named to be a candidate for this asset: the asset's
        /// leaf with the face id stripped.</summary>
        public string SlotKey { get; init; } = Suggested;
    }

    public sealed record SlotMatch(FaceTextureSlot Slot, string? DdsPath)
    {
        /// <summary>
        /// False when neither the leaf nor the SlotKey named any file in the folder.
        /// </summary>
        public bool Matched => DdsPath is not null;
    }

    /// Every face texture asset in a catalog: the player root, this id, Texture resources.
    public static IReadOnlyList<FaceTextureSlot> FindFaceTextures(AssetCatalog cat, string faceId)
    {
        var id = NormalizeId(faceId);
        // An id with no digits scans nothing and yields an empty list.
        if (id.Length == 0) return [];
        var list = new List<FaceTextureSlot>();
        var seen = new HashSet<ulong>();
        foreach (var a in cat.Res)
        {
            if (a.ResType != 0x6BDE20BA) continue;   // Texture
            if (!a.Name.StartsWith(FaceRoot, StringComparison.OrdinalIgnoreCase)) continue;
            if (!BelongsToFace(a.Name, id)) continue;
            // Keyed on Rid alone, so the first name in catalog order is kept.
            if (!seen.Add(a.Rid)) continue;   // same Rid under two names is one asset twice
            var leaf = a.LeafName;
            // With id "47", leaf "face_47_diffuse" gives Suggested "face_47_diffuse.dds" and
            // SlotKey "face_diffuse".
            list.Add(new FaceTextureSlot(a.Name, a.Rid, a.ResType, leaf + ".dds") { SlotKey = StripId(leaf, id) });
        }
        // An ordinal sort on the path gives the same order whatever order the catalog is in.
        list.Sort((x, y) => string.CompareOrdinal(x.AssetName, y.AssetName));
        return list;
    }

    /// Every face Mesh asset in a catalog: the player root, this id, Mesh resources; the
    /// suggested file name is the leaf with ".fbx".
    public static IReadOnlyList<FaceTextureSlot> FindFaceMeshes(AssetCatalog cat, string faceId)
    {
        var id = NormalizeId(faceId);
        if (id.Length == 0) return [];
        var list = new List<FaceTextureSlot>();
        var seen = new HashSet<ulong>();
        foreach (var a in cat.Res)
        {
            if (a.ResType != MeshResType) continue;
            if (!a.Name.StartsWith(FaceRoot, StringComparison.OrdinalIgnoreCase)) continue;
            if (!BelongsToFace(a.Name, id)) continue;
            if (!seen.Add(a.Rid)) continue;
            list.Add(new FaceTextureSlot(a.Name, a.Rid, a.ResType, a.LeafName + ".fbx") { SlotKey = StripId(a.LeafName, id) });
        }
        list.Sort((x, y) => string.CompareOrdinal(x.AssetName, y.AssetName));
        return list;
    }

    /// Match DDS files to slots: first by the asset's leaf, then by the stripped SlotKey.
    public static IReadOnlyList<SlotMatch> MatchFiles(IReadOnlyList<FaceTextureSlot> slots, string ddsFolder)
    {
        // Keyed on the file name without its extension, ignoring case. TryAdd keeps whichever of
        // "a.dds" and "A.DDS" the enumeration yields first.
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing folder leaves the map empty, so every slot comes back unmatched.
        if (Directory.Exists(ddsFolder))
            foreach (var f in Directory.EnumerateFiles(ddsFolder))
            {
                var ext = Path.GetExtension(f);
                if (DdsExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    raw.TryAdd(Path.GetFileNameWithoutExtension(f), f);
            }
        var matches = new List<SlotMatch>(slots.Count);
        foreach (var s in slots)
        {
            string? hit = null;
            // The exact leaf wins over the stripped key. "face_47_diffuse.dds" matches by leaf,
            // and "face_diffuse.dds" matches by SlotKey. Slots that share a SlotKey can receive
            // the same file.
            if (raw.TryGetValue(s.Leaf, out var leafHit)) hit = leafHit;
            else if (raw.TryGetValue(s.SlotKey, out var keyHit)) hit = keyHit;
            matches.Add(new SlotMatch(s, hit));
        }
        return matches;
    }

    /// The resource-level edits for every matched slot: new resource meta and payload, with the
    /// pixels in a linked chunk.
    public static IReadOnlyList<ResReplaceEdit> BuildImport(
        AssetCatalog cat, EbxTypeSdk sdk, string faceId, string ddsFolder)
    {
        // Only texture slots are gathered here; meshes play no part.
        var matches = MatchFiles(FindFaceTextures(cat, faceId), ddsFolder);
        var edits = new List<ResReplaceEdit>();
        foreach (var m in matches)
        {
            if (m.DdsPath is null) continue;
            var slot = m.Slot;
            // Looks the row up again by Rid and type, and skips the slot if no such row exists.
            var asset = cat.Res.FirstOrDefault(r => r.Rid == slot.ResRid && r.ResType == slot.ResType);
            if (asset is null) continue;
            // The current bytes and meta let ReadInfo describe the texture, so the DDS pixels are
            // rebuilt in that same layout.
            var original = cat.ReadBytes(asset);
            var info = TextureResource.ReadInfo(asset.ResType, asset.ResMeta, original);
            var replacement = TextureResource.BuildReplacement(info, File.ReadAllBytes(m.DdsPath));
            edits.Add(new ResReplaceEdit
            {
                Name = slot.AssetName, ResRid = slot.ResRid, ResType = slot.ResType,
                ResMeta = replacement.ResMeta, Data = replacement.ResPayload,
                LinkedChunkId = replacement.ChunkId,
                ChunkData = replacement.ChunkPixels, ChunkLogicalSize = (uint)replacement.ChunkPixels.Length,
                DisplayName = "face: " + slot.Leaf,
            });
        }
        return edits;
    }

    /// <summary>
    /// With no digit anywhere, end falls to 0 and the result is empty.
    /// </summary>
    private static string NormalizeId(string? faceId)
    {
        if (string.IsNullOrWhiteSpace(faceId)) return "";
        // The id is the trailing digit run: "47-235615265" -> "235615265", "player.47.x" -> "47".
        var end = faceId.Length;
        while (end > 0 && !char.IsDigit(faceId[end - 1])) end--;
        var start = end;
        while (start > 0 && char.IsDigit(faceId[start - 1])) start--;
        return faceId[start..end];
    }

    private static bool BelongsToFace(string assetName, string id)
    {
        // With id "48", "head_48" and "head_48_lod0" match, while "head_1248" does not.
        var suffix = "_" + id;
        // A path component that ends in _id or holds _id_ belongs to the face; the leading
        // underscore keeps "_48" from matching inside "_1248".
        foreach (var part in assetName.Split('/'))
        {
            // Skips the empty components that leading or doubled slashes produce.
            if (part.Length == 0) continue;
            if (part.EndsWith(suffix, StringComparison.Ordinal)) return true;
            if (part.Contains(suffix + "_", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// Every "_id_" becomes "_"; failing that, a trailing "_id" is cut.
    private static string StripId(string leaf, string id)
    {
        // "skin_47" has no "_47_" and is left unchanged, so the trailing cut below gives "skin".
        // "a_47_b_47" becomes "a_b_47" and keeps its tail, because the replace already changed it.
        var key = leaf.Replace("_" + id + "_", "_", StringComparison.Ordinal);
        return key == leaf && leaf.EndsWith("_" + id, StringComparison.Ordinal)
            ? leaf[..^("_" + id).Length] : key;
    }
}
