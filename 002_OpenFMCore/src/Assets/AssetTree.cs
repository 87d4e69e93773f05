/*
 * Builds a folder tree from asset names split on '/', with each asset attached to the node for the
 * path before its last slash, and supports a capped substring search. AssetTree.Build makes a
 * single pass that creates nodes on demand. AssetTreeNode then provides recursive counts and
 * depth-first enumeration of its subtree, which AssetListing and Search both rely on. Children are
 * keyed case-insensitively, so segments that differ only in case share the node created first, and
 * that node keeps the first spelling.
 */
namespace OpenFM.Core.Assets;

/// <summary>
/// Virtual-dir trie over every indexed asset: the Explorer's left tree and its in-place search
/// both walk this instead of re-grouping ~120k paths per keystroke. Node names are the EXACT
/// path segments, preserved byte-for-byte no matter how the view recases for display.
/// </summary>
public sealed class AssetTreeNode
{
    public required string Name { get; init; }     // raw segment text; "[root]" at the root
    public required string FullPath { get; init; } // slash-joined ancestors, raw
    public AssetTreeNode? Parent { get; init; }
    /// <summary>
    /// Because keys ignore case, "Data/x" and "data/y" end up under one node whose Name and
    /// FullPath use whichever spelling arrived first.
    /// </summary>
    public SortedList<string, AssetTreeNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CatalogAsset> Assets { get; } = new();
    public bool HasChildren => Children.Count > 0;
    public int DirectAssetCount => Assets.Count;
    /// <summary>The segment rendered per the active casing mode; FullPath keeps the raw
    /// names (paths the user copies/opens are always the archive's own casing).</summary>
    public string DisplayName => FullPath.Length == 0 ? Name : SegmentLabel(NameCasing.ActiveIndex?.Apply(FullPath) ?? NameCasing.DisplayCase(FullPath));

    private static string SegmentLabel(string path)
    {
        // Returns the text after the last '/' of the cased full path, or the whole path when it
        // has no slash.
        int i = path.LastIndexOf('/');
        return i >= 0 ? path[(i + 1)..] : path;
    }
    /// <summary>
    /// Recomputed on every read by walking the whole subtree, so the cost grows with subtree size.
    /// </summary>
    public int TotalAssetCount
    {
        get
        {
            int sum = Assets.Count;
            foreach (var c in Children.Values) sum += c.TotalAssetCount;
            return sum;
        }
    }
    /// <summary>Child folders only, sorted (Children is a SortedList).</summary>
    public IEnumerable<AssetTreeNode> ChildNodes => Children.Values;
    /// <summary>
    /// Depth-first order: this node's assets in insertion order, then each child subtree in sorted
    /// key order.
    /// </summary>
    public IEnumerable<CatalogAsset> AllAssets()
    {
        foreach (var a in Assets) yield return a;
        foreach (var c in Children.Values)
            foreach (var a in c.AllAssets()) yield return a;
    }
}

/// <summary>
/// Trie built once per asset set; a search walks it and finds every asset whose full path
/// contains the term.
/// </summary>
public sealed class AssetTree
{
    public AssetTreeNode Root { get; }
    public int NodeCount { get; }
    public int AssetCount { get; }
    private AssetTree(AssetTreeNode root, int nodeCount, int assetCount)
    {
        Root = root; NodeCount = nodeCount; AssetCount = assetCount;
    }

    /// <summary>Pure function of the asset sequence. '|' is ordinary segment content, never a
    /// separator; empty segments (leading/trailing/doubled '/') each become their own node,
    /// exactly as Split('/') produced them.</summary>
    public static AssetTree Build(IEnumerable<CatalogAsset> assets)
    {
        // The root's FullPath is empty, so first-level children get FullPath equal to their own
        // segment, with no leading slash.
        var root = new AssetTreeNode { Name = "[root]", FullPath = "" };
        int nodes = 1, count = 0;
        foreach (var a in assets)
        {
            count++;
            var path = a.Name;
            var cur = root;
            int start = 0;
            while (true)
            {
                // Only the text before each slash becomes a folder; the part after the final slash
                // is the leaf. For example, "a/b/c" creates nodes "a" and "a/b" and attaches the
                // asset to "a/b". A name without a slash stays on the root.
                int slash = path.IndexOf('/', start);
                if (slash < 0) break;
                var seg = path[start..slash];
                if (!cur.Children.TryGetValue(seg, out var next))
                {
                    next = new AssetTreeNode
                    {
                        Name = seg,
                        FullPath = ReferenceEquals(cur, root) ? seg : cur.FullPath + '/' + seg,
                        Parent = cur,
                    };
                    cur.Children.Add(seg, next);
                    // The node count starts at 1 because the root is included.
                    nodes++;
                }
                cur = next;
                start = slash + 1;
            }
            cur.Assets.Add(a);
        }
        return new AssetTree(root, nodes, count);
    }

    /// <summary>Every asset whose full path contains <paramref name="term"/> (ordinal case-
    /// insensitive), capped at <paramref name="limit"/>.</summary>
    public IReadOnlyList<CatalogAsset> Search(string term, int limit = 2000)
    {
        var hits = new List<CatalogAsset>();
        // A blank or whitespace-only term returns no hits rather than every asset.
        if (string.IsNullOrWhiteSpace(term)) return hits;
        Walk(Root);
        return hits;

        void Walk(AssetTreeNode n)
        {
            // The limit is rechecked at each level so the walk stops as soon as it is reached.
            // Because the walk is depth-first, hits favour earlier folders in sorted order, and a
            // limit of 0 or less returns nothing.
            if (hits.Count >= limit) return;
            foreach (var a in n.Assets)
            {
                if (hits.Count >= limit) break;
                if (a.Name.Contains(term, StringComparison.OrdinalIgnoreCase)) hits.Add(a);
            }
            if (hits.Count >= limit) return;
            foreach (var c in n.Children.Values) Walk(c);
        }
    }
}
