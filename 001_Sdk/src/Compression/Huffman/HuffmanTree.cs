namespace Sdk.Compression.Huffman;

/// <summary>
/// Builds a Huffman tree from a symbol frequency count, and emits a decode table.
/// Huffman tree: symbol frequency accumulation, pairwise merge, decode-table emit.
/// </summary>
public sealed class HuffmanTree
{
    /// <summary>
    /// Represents a single node in a Huffman tree.
    /// </summary>
    public sealed class Node
    {
        /// <summary>Whether this node is a leaf (has no children).</summary>
        public bool IsLeaf { get; set; }

        /// <summary>The symbol value (leaf only; 0 for internal nodes).</summary>
        public int Symbol { get; set; }

        /// <summary>Cumulative symbol count for this subtree.</summary>
        public uint SymbolCount { get; set; }

        /// <summary>Number of leaf nodes in this subtree.</summary>
        public uint LeafCount { get; set; }

        /// <summary>Child node indices; <see cref="uint.MaxValue"/> marks a missing child.</summary>
        public uint[] Children { get; set; } = new uint[2] { uint.MaxValue, uint.MaxValue };

        /// <summary>Leaf constructor.</summary>
        public Node(int symbol, uint symbolCount)
        {
            IsLeaf = true;
            Symbol = symbol;
            SymbolCount = symbolCount;
            LeafCount = 1;
            Children[0] = uint.MaxValue;
            Children[1] = uint.MaxValue;
        }

        /// <summary>Unary internal constructor (single child).</summary>
        public Node(HuffmanTree tree, uint child)
        {
            IsLeaf = false;
            Symbol = 0;
            Node childNode = tree._nodes[(int)child];
            SymbolCount = childNode.SymbolCount;
            LeafCount = childNode.LeafCount;
            Children[0] = child;
            Children[1] = uint.MaxValue;
        }

        /// <summary>Binary internal constructor (two children).</summary>
        public Node(HuffmanTree tree, uint child0, uint child1)
        {
            IsLeaf = false;
            Symbol = 0;
            Node node0 = tree._nodes[(int)child0];
            Node node1 = tree._nodes[(int)child1];
            SymbolCount = node0.SymbolCount + node1.SymbolCount;
            LeafCount = node0.LeafCount + node1.LeafCount;
            Children[0] = child0;
            Children[1] = child1;
        }
    }

    /// <summary>
    /// Symbols above _maxSymbol, or all symbols when no max is set, are counted here. The dense
    /// vector covers 0 to _maxSymbol.
    /// </summary>
    private readonly Dictionary<int, uint> _symbolMap = new();
    private uint[] _symbolVec = Array.Empty<uint>();

    private readonly List<Node> _nodes = new();

    private int _maxSymbol = -1;

    // ─── Public API ───────────────────────────────────────────────────────────

    /// <summary>
    /// Pre-declare that the tree will contain symbols no greater than <paramref name="maxSymbol"/>.
    /// Allocates a dense vector for O(1) symbol lookups (vs. hash-map).
    /// Must be called before any symbols are added; throws if symbols were already added.
    /// </summary>
    public void SetMaxSymbol(int maxSymbol)
    {
        if (_symbolMap.Count > 0 || _symbolVec.Length > 0)
        {
            throw new InvalidOperationException(
                "Must set max symbol before adding any symbols");
        }

        // At 0x110000 or above, no vector is allocated, but _maxSymbol is still set. Counting then
        // uses the map for every symbol.
        if (maxSymbol < 0x110000)
        {
            _symbolVec = new uint[maxSymbol + 1];
        }

        _maxSymbol = maxSymbol;
    }

    /// <summary>
    /// Count all characters in <paramref name="text"/> plus the null-terminator sentinel.
    /// Characters at or below _maxSymbol use the dense vector; others use the hash map.
    /// </summary>
    public void CountSymbols(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (_maxSymbol >= 0 && _symbolVec.Length > 0)
        {
            uint[] vec = _symbolVec;
            int max = _maxSymbol;
            foreach (char c in text)
            {
                if (c <= max)
                {
                    // A char above _maxSymbol falls through to CountSymbol. That call again checks
                    // against _maxSymbol and sends it to the map.
                    vec[c]++;
                }
                else
                {
                    CountSymbol(c);
                }
            }

            // Null terminator
            vec[0]++;
        }
        else
        {
            foreach (char c in text)
            {
                CountSymbol(c);
            }

            // Null terminator
            CountSymbol(0);
        }
    }

    /// <summary>
    /// Count a single symbol.
    /// </summary>
    public void CountSymbol(int symbol)
    {
        if (_maxSymbol >= 0 && symbol <= _maxSymbol && symbol < _symbolVec.Length)
        {
            _symbolVec[symbol]++;
            return;
        }

        _symbolMap.TryGetValue(symbol, out uint currentCount);
        _symbolMap[symbol] = currentCount + 1;
    }

    /// <summary>
    /// Collect all symbols with non-zero counts into a list.
    /// </summary>
    public void ReadSymbols(List<int> symbols)
    {
        // Map symbols come first, then dense symbols in ascending order. The order only affects
        // insertion, not the codes assigned.
        foreach (KeyValuePair<int, uint> kv in _symbolMap)
        {
            symbols.Add(kv.Key);
        }

        for (int i = 0; i < _symbolVec.Length; i++)
        {
            if (_symbolVec[i] != 0)
            {
                symbols.Add(i);
            }
        }
    }

    // ─── Tree construction ────────────────────────────────────────────────────

    /// <summary>
    /// Build the Huffman tree from accumulated symbol counts.
    /// </summary>
    public void BuildTree()
    {
        // Rebuilding discards earlier nodes, so node indices from a previous build become invalid.
        _nodes.Clear();

        // Unique symbol count
        uint uniqueSymbolCount = (uint)(_symbolMap.Count + _symbolVec.Count(num => num != 0));

        switch (uniqueSymbolCount)
        {
            case 0:
            {
                // Empty tree — GetRootNode() will return null
                return;
            }

            // With one symbol, a bare leaf at the root would get a zero-length code. The unary
            // parent gives it the code "0", and child 1 stays missing.
            case 1:
            {
                // Single-symbol tree: the leaf gets a unary root so it has a one-bit code
                _nodes.Capacity = 2;

                foreach (KeyValuePair<int, uint> kv in _symbolMap)
                {
                    _nodes.Add(new Node(kv.Key, kv.Value));
                }

                for (int i = 0; i < _symbolVec.Length; i++)
                {
                    if (_symbolVec[i] != 0)
                    {
                        _nodes.Add(new Node(i, _symbolVec[i]));
                    }
                }

                _nodes.Add(new Node(this, 0));
                break;
            }

            default:
            {
                // Build tree by merging the two lightest nodes
                _nodes.Capacity = (int)uniqueSymbolCount * 2 - 1;

                foreach (KeyValuePair<int, uint> kv in _symbolMap)
                {
                    _nodes.Add(new Node(kv.Key, kv.Value));
                }

                for (int i = 0; i < _symbolVec.Length; i++)
                {
                    if (_symbolVec[i] != 0)
                    {
                        _nodes.Add(new Node(i, _symbolVec[i]));
                    }
                }

                // Sort leaves in ascending weight order
                _nodes.Sort(new HuffmanNodeComparer(this));

                // Merge pairs
                int firstLeaf = 0;
                int firstNode = _nodes.Count;
                int firstEmpty = firstNode;
                int nodeCount = _nodes.Count;
                var comparer = new HuffmanNodeComparer(this);

                // This is the two-queue merge: the sorted leaves and the merged nodes (created in
                // non-decreasing weight order) are each already sorted. Each step takes the two
                // lightest front items, and the loop stops when one node remains.
                while (firstLeaf < firstNode || firstEmpty + 1 < nodeCount)
                {
                    uint[] children = new uint[2];
                    for (int c = 0; c < 2; c++)
                    {
                        // On equal weight, the comparer puts a leaf before an internal node, so
                        // the leaf is taken first.
                        if (firstLeaf >= firstNode ||
                            (firstEmpty < nodeCount && comparer.Compare(_nodes[firstLeaf], _nodes[firstEmpty]) >= 0))
                        {
                            children[c] = (uint)firstEmpty++;
                        }
                        else
                        {
                            children[c] = (uint)firstLeaf++;
                        }
                    }

                    _nodes.Add(new Node(this, children[0], children[1]));
                    nodeCount++;
                }

                break;
            }
        }
    }

    // ─── Comparer (weight, then symbol, then leaf-first, then leaf count, then children) ────────

    private sealed class HuffmanNodeComparer : IComparer<Node>
    {
        private readonly HuffmanTree _tree;

        public HuffmanNodeComparer(HuffmanTree tree)
        {
            _tree = tree;
        }

        public int Compare(Node? lhs, Node? rhs)
        {
            if (lhs is null && rhs is null)
            {
                return 0;
            }

            if (lhs is null)
            {
                return -1;
            }

            if (rhs is null)
            {
                return 1;
            }

            // Level 1 — ascending weight
            int diff = (int)(lhs.SymbolCount - rhs.SymbolCount);
            if (diff != 0)
            {
                return diff;
            }

            if (lhs.IsLeaf && rhs.IsLeaf)
            {
                // Among leaves of equal weight, ordering by symbol makes the tree, and so the
                // codes, deterministic.
                return lhs.Symbol - rhs.Symbol;
            }

            // Level 2 — a leaf orders before an internal node
            diff = (lhs.IsLeaf ? 1 : 0) - (rhs.IsLeaf ? 1 : 0);
            if (diff != 0)
            {
                return -diff;
            }

            // Level 3 — ascending leaf count, then first children
            diff = (int)(lhs.LeafCount - rhs.LeafCount);
            if (diff == 0)
            {
                // Ties recurse into child 0. This assumes internal nodes always have a child 0,
                // which every internal constructor sets.
                return Compare(_tree.GetNode(lhs.Children[0]), _tree.GetNode(rhs.Children[0]));
            }

            return diff;
        }
    }

    // ─── Decode table ─────────────────────────────────────────────────────────

    /// <summary>
    /// Fill <paramref name="table"/> with the flat decode table of the internal nodes in node order.
    /// Each node occupies 2 consecutive entries (child0 then child1).
    /// Leaf negative value = -(symbol+1); null index = 0.
    /// </summary>
    public void BuildDecodingTable(List<int> table)
    {
        uint nodeCount = (uint)_nodes.Count;
        // Leaves fill the first half of the node list. Example: 5 nodes give startIndex 3, so
        // nodes 3 and 4 are written as table nodes 0 and 1.
        uint startIndex = (nodeCount + 1) / 2;

        // The capacity is increased rather than set, because the caller's list may already hold
        // entries.
        table.Capacity += (int)(nodeCount - startIndex) * 2;

        for (uint i = startIndex; i < nodeCount; i++)
        {
            Node node = _nodes[(int)i];
            foreach (uint child in node.Children)
            {
                if (child == uint.MaxValue)
                {
                    // A missing child becomes 0, which the decoder treats as an index to node 0.
                    table.Add(0);
                }
                else
                {
                    Node childNode = _nodes[(int)child];
                    if (childNode.IsLeaf)
                    {
                        // Negative encodes -(symbol+1)
                        table.Add(-1 - childNode.Symbol);
                    }
                    else
                    {
                        // Positive: local index into decode table relative to startIndex
                        table.Add((int)child - (int)startIndex);
                    }
                }
            }
        }
    }

    // ─── GetNode / GetRootNode ────────────────────────────────────────────────

    /// <summary>
    /// Gets a tree node by its index.
    /// </summary>
    public Node GetNode(uint index) => _nodes[(int)index];

    /// <summary>
    /// Returns the root node (last entry), or null if the tree is empty.
    /// </summary>
    public Node? GetRootNode() => _nodes.Count > 0 ? _nodes[^1] : null;

    /// <summary>Gets the max symbol for callers.</summary>
    public int GetMaxSymbol() => _maxSymbol;
}
