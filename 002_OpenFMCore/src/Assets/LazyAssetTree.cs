/*
 * Builds a folder tree over slash-separated asset names, all held in one array sorted by ordinal
 * name. A node stores only an index range of that array and its path prefix. Reading Children or
 * DirectAssets runs Materialise once, which scans the range and cuts it into child ranges and
 * direct assets. Where and Search make new trees over a filtered subset, which stays sorted
 * because filtering keeps order.
 */
namespace OpenFM.Core.Assets
{
    /// <summary>
    /// The Asset Explorer's folder tree — lazy, and built from a catalogue that is <b>already
    /// sorted</b>.
    ///
    /// <para>This has <b>no</b> per-folder node state built up front. It sorts once (ordinal char
    /// comparison), then a <i>folder</i> is just a range <c>[lo, hi)</c> plus a prefix length. A folder
    /// is materialised into real nodes only when the tree view expands it (<see cref="LazyAssetTreeNode.Children"/>
    /// builds on first access, from those bounds) — so startup does nothing per folder, and opening a
    /// folder is a scan of its range.</para>
    ///
    /// <para>Memory is the catalogue array plus one small node per <i>visited</i> folder.</para>
    /// </summary>
    public sealed class LazyAssetTree
    {
        /// <summary>
        /// Every node stores indices into this array, so it must keep its order for the tree's
        /// whole lifetime.
        /// </summary>
        private readonly CatalogAsset[] _assets; // sorted
        public LazyAssetTreeNode Root { get; }
        public int AssetCount => _assets.Length;

        private LazyAssetTree(CatalogAsset[] sortedAssets)
        {
            _assets = sortedAssets;
            // The root's empty path gives an empty scan prefix, so its children are the first path
            // segments.
            Root = new LazyAssetTreeNode(this, "[root]", "", 0, sortedAssets.Length);
        }

        /// <summary>Builds over a catalogue: sorts once (global ordinal), then the root is just all of it.</summary>
        public static LazyAssetTree Build(IEnumerable<CatalogAsset> assets)
        {
            // ToArray makes a new array, so the sort below leaves the caller's collection
            // untouched.
            var arr = assets.ToArray();
            // Global ordinal sort.
            Array.Sort(arr, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            // Ordinal order puts every name sharing a prefix into one contiguous run, and
            // Materialise's range cuts depend on that.
            return new LazyAssetTree(arr);
        }

        public static LazyAssetTree ForDataExplorer(AssetCatalog catalog) =>
            Build(catalog.Ebx.Concat(catalog.Res));

        /// <summary>A filtered copy (kind tabs / pinned lists) — a tree over the matching subset.</summary>
        public LazyAssetTree Where(Func<CatalogAsset, bool> predicate)
        {
            var kept = new List<CatalogAsset>();
            // The filter keeps the existing sorted order, so the new tree needs no second sort.
            foreach (var a in _assets)
                if (predicate(a)) kept.Add(a);
            return new LazyAssetTree(kept.ToArray());
        }

        /// <summary>Case-insensitive (ordinal) substring filter over full paths.</summary>
        public LazyAssetTree Search(string query)
        {
            // A null or empty query returns this same tree instead of a copy.
            if (string.IsNullOrEmpty(query)) return this;
            return Where(a => a.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // ——— node helpers ———

        internal ReadOnlySpan<CatalogAsset> Slice(int lo, int hi) => _assets.AsSpan(lo, hi - lo);
        internal CatalogAsset At(int i) => _assets[i];
        internal string NameAt(int i) => _assets[i].Name;
    }

    /// <summary>
    /// One folder in the lazy tree: a name, its full path, and the index range covering every
    /// (transitively) contained asset. Children and direct assets are materialised on first access
    /// (<see cref="Children"/>), so building a fresh root or expanding one folder costs nothing for
    /// the rest of the tree.
    /// </summary>
    public sealed class LazyAssetTreeNode
    {
        private readonly LazyAssetTree _tree;
        private readonly int _lo, _hi;          // assets [lo, hi) all share this subtree
        private readonly string _scanPrefix;    // "" for root, else FullPath + "/"
        private List<LazyAssetTreeNode>? _children;
        private List<CatalogAsset>? _directAssets;

        public string Name { get; }
        public string FullPath { get; }

        internal LazyAssetTreeNode(LazyAssetTree tree, string name, string fullPath, int lo, int hi)
        {
            _tree = tree;
            Name = name;
            FullPath = fullPath;
            _lo = lo; _hi = hi;
            // For the path "a/b", the prefix is "a/b/"; every name in [lo, hi) starts with it.
            _scanPrefix = fullPath.Length == 0 ? "" : fullPath + "/";
        }

        /// <summary>All assets under this folder, transitively — without materialising anything
        /// below it.</summary>
        public int TotalAssetCount => _hi - _lo;

        /// <summary>
        /// Reading this materialises the folder, so even asking whether to show an expander costs
        /// one scan of the range.
        /// </summary>
        public bool HasChildren => Children.Count > 0;

        /// <summary>Sub-folders, materialised on first access. Each child is itself a lazy node (its
        /// range only), so nothing deeper is touched.</summary>
        public IReadOnlyList<LazyAssetTreeNode> Children
        {
            get { Materialise(); return _children!; }
        }

        /// <summary>Assets sitting directly in this folder, materialised on first access.</summary>
        public IReadOnlyList<CatalogAsset> DirectAssets
        {
            get { Materialise(); return _directAssets!; }
        }

        /// <summary>Every asset under this node, transitively — streamed off the range, no allocation.</summary>
        public IEnumerable<CatalogAsset> AllAssets()
        {
            for (int i = _lo; i < _hi; i++) yield return _tree.At(i);
        }

        /// <summary>Sub-folder slices are cut at the first '/' after the prefix. Sorted order keeps
        /// names sharing a folder prefix contiguous, so each slice ends where the prefix stops
        /// matching. Comparisons are ordinal.</summary>
        private void Materialise()
        {
            // _children and _directAssets are always set together, so a non-null _children means
            // both are ready.
            if (_children is not null) return;
            var children = new List<LazyAssetTreeNode>();
            var direct = new List<CatalogAsset>();
            int plen = _scanPrefix.Length;
            int i = _lo;
            while (i < _hi)
            {
                // Every name in the range starts with the scan prefix, so skipping plen characters
                // leaves the path relative to this folder.
                var rest = _tree.NameAt(i).AsSpan(plen);
                int slash = rest.IndexOf('/');
                if (slash < 0)
                {
                    direct.Add(_tree.At(i));
                    i++;
                }
                else
                {
                    // For prefix "" and names "a/x", "a/y/z" and "b": folder is "a", j moves past
                    // "a/y/z" and stops at "b", so child "a" covers [0, 2) and "b" becomes a
                    // direct asset.
                    var folder = rest[..slash].ToString();
                    var folderPrefix = _scanPrefix + folder + "/";
                    int j = i + 1;
                    // Only the part after plen is compared, because the first plen characters
                    // already match in every name here.
                    while (j < _hi && _tree.NameAt(j).AsSpan(plen).StartsWith(
                               folderPrefix.AsSpan(plen), StringComparison.Ordinal))
                        j++;
                    children.Add(new LazyAssetTreeNode(_tree, folder, _scanPrefix + folder, i, j));
                    // Jumping past the whole sub-folder means each asset is looked at once per
                    // level.
                    i = j;
                }
            }
            _children = children;
            _directAssets = direct;
        }
    }
}
