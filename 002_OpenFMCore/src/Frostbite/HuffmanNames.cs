/*
 * Packs names into one shared bit stream with a Huffman code and reads single names back. Generate
 * lowercases every name, counts its characters plus one 0 terminator, and builds the tree. It then
 * flattens the tree's internal nodes into a decode table and encodes the names in list order,
 * recording each start bit. Decode follows the stream from such an offset through the table until
 * it reaches the terminator.
 */
namespace OpenFM.Core.Frostbite;

public static class HuffmanNames
{
    /// <summary>
    /// Bits are read least significant first within each 32-bit word, starting at the root, which
    /// is the table's last pair. A non-negative entry names the next pair, and a negative one is a
    /// leaf holding -1 - symbol. Symbol 0 ends the name and is not appended. With the table [-99,
    /// -1, -98, 0] built for "ab" and "a", bit 0 yields 'a' and bits 1, 1 yield the terminator.
    /// </summary>
    public static string Decode(uint[] names, int[] decodeTable, int bitIndex)
    {
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var part = decodeTable.Length / 2 - 1;
            do
            {
                var s = (names[bitIndex >> 5] >> (bitIndex & 31)) & 1u;
                part = decodeTable[part * 2 + (int)s];
                bitIndex++;
            } while (part >= 0);

            var c = (char)(-1 - part);
            if (c == '\0')
                break;
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Offsets are keyed by each name as given, but each name is encoded from its lowercase form. A
    /// repeated name is encoded again and keeps the later offset. An empty name writes only the
    /// terminator.
    /// </summary>
    public static (uint[] Data, int[] DecodeTable, Dictionary<string, uint> Indices) Generate(
        IReadOnlyList<string> bundleNames)
    {
        var tree = new HuffmanTree();
        tree.SetMaxSymbol(128);

        foreach (var name in bundleNames)
        {
            var n = name.ToLowerInvariant();
            tree.CountSymbols(n);
        }

        tree.BuildTree();

        var decodeTable = new List<int>();
        tree.BuildDecodingTable(decodeTable);

        var encoder = new HuffmanEncoder(tree);
        var indices = new Dictionary<string, uint>(bundleNames.Count);
        foreach (var name in bundleNames)
        {
            var n = name.ToLowerInvariant();
            indices[name] = encoder.EncodeData(n);
        }

        return (encoder.Data, decodeTable.ToArray(), indices);
    }

    private sealed class HuffmanTree
    {
        public void SetMaxSymbol(int max)
        {
            _counts.Clear();
            for (var i = 0; i <= max; i++)
                _counts.Add(0);
            _maxSymbol = max;
        }

        /// <summary>
        /// The 0 counted after each non-empty string matches the terminator EncodeData writes; null
        /// or empty strings count nothing.
        /// </summary>
        public void CountSymbols(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            foreach (var ch in text)
                CountSymbol(ch);
            CountSymbol(0);
        }

        private void CountSymbol(int s)
        {
            if (_maxSymbol >= 0 && s <= _maxSymbol)
            {
                _counts[s]++;
                return;
            }

            _overflow.TryGetValue(s, out var c);
            _overflow[s] = c + 1;
        }

        /// <summary>
        /// Leaves are sorted, then internal nodes are appended as they are made, with the root
        /// last. Merged weights never decrease, so the internal nodes form a second sorted queue
        /// and each merge takes the two smallest queue heads without re-sorting. Leaves 'b'(1),
        /// 0(2), 'a'(2) give node 3 from 'b' and 0 with weight 3, then root 4 from 'a' and node 3.
        /// </summary>
        public void BuildTree()
        {
            _nodes.Clear();
            var count = _overflow.Count + _counts.Count(x => x != 0);
            if (count == 0)
                return;

            foreach (var (key, value) in _overflow)
                _nodes.Add(new Node(key, value));
            for (var i = 0; i < _counts.Count; i++)
                if (_counts[i] > 0)
                    _nodes.Add(new Node(i, _counts[i]));

            // A lone symbol gets a one-child root so it still has a one-bit code.
            if (count == 1)
            {
                _nodes.Add(new Node(this, 0));
                return;
            }

            var cmp = new NodeComparer(this);
            _nodes.Sort(cmp);
            var leafCount = _nodes.Count;
            var leafPos = 0;
            var next = leafCount;
            var intPos = leafCount;

            // A leaf is taken unless the leaves are used up or the pending internal node compares
            // lower. On equal weight the leaf compares lower, so it goes first.
            uint takeNext()
            {
                return (uint)(leafPos >= leafCount || (intPos < next && cmp.Compare(_nodes[leafPos], _nodes[intPos]) >= 0) ? intPos++ : leafPos++);
            }

            while (leafPos < leafCount || intPos + 1 < next)
            {
                _nodes.Add(new Node(this, takeNext(), takeNext()));
                next++;
            }
        }

        /// <summary>
        /// L leaves give 2L-1 nodes, so indexes from begin = (end+1)/2 = L upward are the internal
        /// nodes. Each writes two entries: a leaf child as -1 - symbol, an internal child as its
        /// index minus begin, and a missing child as 0. The example tree has end 5 and begin 3,
        /// giving [-99, -1, -98, 0].
        /// </summary>
        public void BuildDecodingTable(List<int> table)
        {
            var end = (uint)_nodes.Count;
            var begin = (end + 1) / 2;
            for (var i = begin; i < end; ++i)
            {
                var children = _nodes[(int)i].Children;
                foreach (var child in children)
                    if (child == uint.MaxValue)
                    {
                        table.Add(0);
                    }
                    else
                    {
                        var n = _nodes[(int)child];
                        table.Add(n.IsLeaf ? -1 - n.Symbol : (int)(child - begin));
                    }
            }
        }

        public Node Root => _nodes.Count > 0 ? _nodes[^1] : null!;
        public Node NodeAt(uint i) => _nodes[(int)i];

        public int MaxSymbol => _maxSymbol;

        private readonly Dictionary<int, uint> _overflow = new();
        private readonly List<uint> _counts = new();
        private readonly List<Node> _nodes = new();
        private int _maxSymbol = -1;

        internal sealed class Node
        {
            public bool IsLeaf;
            public int Symbol;
            public uint SymbolCount;
            public uint LeafCount;
            public uint[] Children = [uint.MaxValue, uint.MaxValue];

            public Node(int symbol, uint count)
            {
                IsLeaf = true;
                Symbol = symbol;
                SymbolCount = count;
                LeafCount = 1;
            }

            public Node(HuffmanTree t, uint c)
            {
                var ch = t._nodes[(int)c];
                SymbolCount = ch.SymbolCount;
                LeafCount = ch.LeafCount;
                Children[0] = c;
            }

            public Node(HuffmanTree t, uint c0, uint c1)
            {
                var ch0 = t._nodes[(int)c0];
                var ch1 = t._nodes[(int)c1];
                SymbolCount = ch0.SymbolCount + ch1.SymbolCount;
                LeafCount = ch0.LeafCount + ch1.LeafCount;
                Children[0] = c0;
                Children[1] = c1;
            }
        }

        /// <summary>
        /// Orders by weight first, then leaves before internal nodes, then leaves by symbol and
        /// internal nodes by leaf count and then by first child. This way a given name list always
        /// yields the same tree.
        /// </summary>
        private sealed class NodeComparer(HuffmanTree tree) : IComparer<Node>
        {
            public int Compare(Node? l, Node? r)
            {
                if (l == null && r == null) return 0;
                if (l == null) return -1;
                if (r == null) return 1;
                var r2 = (int)(l.SymbolCount - r.SymbolCount);
                if (r2 != 0) return r2;
                if (l.IsLeaf && r.IsLeaf) return l.Symbol - r.Symbol;
                r2 = (l.IsLeaf ? 1 : 0) - (r.IsLeaf ? 1 : 0);
                if (r2 != 0) return -r2;
                r2 = (int)(l.LeafCount - r.LeafCount);
                if (r2 != 0) return r2;
                return Compare(tree._nodes[(int)l.Children[0]], tree._nodes[(int)r.Children[0]]);
            }
        }
    }

    private sealed class HuffmanEncoder
    {
        private readonly (List<uint> code, uint len)[] _codes;
        private readonly List<uint> _stream;
        private readonly Dictionary<int, (List<uint> code, uint len)> _overflowCodes = new();
        private uint _length;

        public uint[] Data => _stream.ToArray();

        public HuffmanEncoder(HuffmanTree tree)
        {
            _stream = [0];
            _codes = new (List<uint> code, uint len)[tree.MaxSymbol + 1];
            for (var i = 0; i < _codes.Length; i++)
                _codes[i] = ([], 0);

            var root = tree.Root;
            if (root != null)
                Build(tree, root, [], 0);
        }

        /// <summary>
        /// One shared buffer holds the current path, and a word is added when the new bit starts
        /// one. The left child is visited with the bit clear and the right child with it set. On
        /// return the bit is cleared, or its word is dropped if the bit began it, and leaves store
        /// a copy of the buffer.
        /// </summary>
        private void Build(HuffmanTree t, HuffmanTree.Node node, List<uint> code, uint len)
        {
            if (node.IsLeaf)
            {
                if (node.Symbol >= 0 && node.Symbol < _codes.Length)
                    _codes[node.Symbol] = ([.. code], len);
                else
                    _overflowCodes[node.Symbol] = ([.. code], len);
                return;
            }

            if (code.Count <= len / 32)
                code.Add(0);

            len++;
            if (node.Children[0] != uint.MaxValue)
                Build(t, t.NodeAt(node.Children[0]), code, len);
            code[(int)((len - 1) / 32)] |= 1u << (int)((len - 1) % 32);
            if (node.Children[1] != uint.MaxValue)
                Build(t, t.NodeAt(node.Children[1]), code, len);
            var num = len - 1;
            if (num % 32 == 0)
                code.RemoveAt(code.Count - 1);
            else
                code[(int)(num / 32)] &= ~(1u << (int)(num % 32));
        }

        /// <summary>
        /// Returns the start bit. In the example, "ab" writes 0, 10, 11 into bits 0 to 4 and
        /// returns 0, then "a" writes 0, 11 into bits 5 to 7 and returns 5.
        /// </summary>
        public uint EncodeData(string? data)
        {
            var result = _length;
            foreach (var c in data ?? "")
                EncodeSymbol(c);
            EncodeSymbol(0);
            return result;
        }

        private void EncodeSymbol(int symbol)
        {
            (List<uint> code, uint len) entry;
            if (symbol >= 0 && symbol < _codes.Length)
                entry = _codes[symbol];
            else if (!_overflowCodes.TryGetValue(symbol, out entry))
                return;
            var (code, len) = entry;
            for (var i = 0; i < len; ++i)
            {
                while (_stream.Count <= _length / 32)
                    _stream.Add(0);
                if (i / 32 < code.Count && ((code[i / 32] >> (i % 32)) & 1) != 0)
                    _stream[(int)(_length / 32)] |= 1u << (int)(_length % 32);
                _length++;
            }
        }
    }
}
