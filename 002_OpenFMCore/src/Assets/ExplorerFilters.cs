/*
 * Derives each catalog row's key in the edit overlay from the row's kind and asks the overlay
 * whether that asset has pending edits. The tree filters query the overlay on every call, so they
 * cannot go stale. The cached Modified flag on each row changes only when SyncModifiedFlags runs,
 * so it must run after the overlay changes.
 */
namespace OpenFM.Core.Assets;

/// <summary>
/// The Modified filter of explorer search, driven by the edit overlay.
///
/// The CatalogAsset.Modified flag is a denormalised cache so the grid does not go through the overlay
/// per cell; SyncModifiedFlags keeps it in step with the overlay.
/// </summary>
public static class ExplorerFilters
{
    /// The overlay's per-asset id for a catalog row. EBX keys on the lowercased path, RES on the
    /// 16-hex-digit Rid, chunks on their id.
    public static string OverlayId(CatalogAsset a) => a.Kind switch
    {
        AssetKind.Ebx => "ebx:" + a.Name.ToLowerInvariant(),
        AssetKind.Res => "res:" + a.Rid.ToString("X16"),
        AssetKind.Chunk => "chunk:" + a.Id,
        _ => a.Name,
    };

    /// <summary>
    /// An EBX row named "A/B" is looked up as "ebx:a/b"; any other kind falls back to the bare
    /// name.
    /// </summary>
    public static bool IsModified(CatalogAsset a, EditOverlay overlay) => overlay.IsDirty(OverlayId(a));

    /// Recompute every row's Modified flag from the overlay — three linear passes.
    public static void SyncModifiedFlags(AssetCatalog catalog, EditOverlay overlay)
    {
        // Read once and shared by all three passes. Every flag is overwritten, so rows that are no
        // longer dirty are cleared.
        var dirty = overlay.ModifiedAssetIds;
        foreach (var a in catalog.Ebx) a.Modified = dirty.Contains(OverlayId(a));
        foreach (var a in catalog.Res) a.Modified = dirty.Contains(OverlayId(a));
        foreach (var a in catalog.Chunks) a.Modified = dirty.Contains(OverlayId(a));
    }

    /// Narrow the tree to assets the overlay has edited.
    public static LazyAssetTree OnlyModified(LazyAssetTree tree, EditOverlay overlay)
        => tree.Where(a => IsModified(a, overlay));

    /// Narrow the tree to assets the overlay has not edited.
    public static LazyAssetTree OnlyUnmodified(LazyAssetTree tree, EditOverlay overlay)
        => tree.Where(a => !IsModified(a, overlay));
}
