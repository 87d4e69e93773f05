using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Numerics;

namespace Sdk.Compression.Huffman;

/// <summary>
/// Produces a Huffman encoding table from a <see cref="HuffmanTree"/> and encodes
/// symbol data into a packed uint32 bit-stream.
/// </summary>
public sealed class HuffmanEncoder
{
    /// <summary>
    /// Represents the result of encoding a string, including the starting bit position in the stream.
    /// </summary>
    public sealed class EncodeResult
    {
        public uint BitIndex { get; set; }
    }

    private readonly Dictionary<int, HuffmanCode> _codeMap = new();
    /// <summary>
    /// _codeVec is used when the tree has a max symbol set, and _codeMap otherwise and for the
    /// symbols above it.
    /// </summary>
    private readonly HuffmanCode[] _codeVec = Array.Empty<HuffmanCode>();

    private uint[] _buf = new uint[64];
    /// <summary>
    /// _wordCount starts at 1, so Data always returns at least one word, even before anything is
    /// encoded.
    /// </summary>
    private int _wordCount = 1;

    // Fast-path lookup tables — precomputed from _codeVec when the tree uses dense symbol IDs.
    // _fastBits[s] = the code bits packed LSB-first into one uint32 (bit 0 = first code bit).
    // _fastLen[s]  = number of code bits for symbol s, or 0 if s has no assigned code.
    private readonly uint[]? _fastBits;
    private readonly int[]? _fastLen;

    /// <summary>
    /// Gets the number of valid bits in the accumulated bit-stream.
    /// </summary>
    public uint Length { get; private set; }

    /// <summary>
    /// Gets the packed uint32 word array (each word holds 32 code bits, LSB first).
    /// </summary>
    public uint[] Data => _buf.AsSpan(0, _wordCount).ToArray();

    /// <summary>
    /// Constructs an encoding table from the supplied Huffman tree.
    /// All internal nodes are visited; leaf symbols get their assigned codes.
    /// </summary>
    public HuffmanEncoder(HuffmanTree tree)
    {
        Length = 0;

        // If the tree has a deterministic max symbol, pre-size the code vector
        int maxSymbol = tree.GetMaxSymbol();
        // A negative max symbol means SetMaxSymbol was never called, so each counted symbol gets
        // its own map entry.
        if (maxSymbol < 0)
        {
            var symbols = new List<int>();
            tree.ReadSymbols(symbols);
            foreach (int sym in symbols)
            {
                _codeMap[sym] = new HuffmanCode();
            }
        }
        else
        {
            // Every slot is pre-filled with an empty code. Symbols that never appear in the tree
            // keep Length 0, and EncodeSymbol skips them.
            _codeVec = new HuffmanCode[maxSymbol + 1];
            for (int i = 0; i <= maxSymbol; i++)
            {
                _codeVec[i] = new HuffmanCode();
            }
        }

        HuffmanTree.Node? rootNode = tree.GetRootNode();
        if (rootNode is not null)
        {
            var code = new HuffmanCode();
            BuildEncodingTable(tree, rootNode, code);
        }

        // Without a dense vector, the fast tables stay null and EncodeSymbol uses the map.
        if (_codeVec.Length == 0)
        {
            return;
        }

        // Build fast-path lookup tables from _codeVec.
        // For each symbol, precompute fastBits[s] = the code packed LSB-first into a uint32
        // (bit 0 = first code bit), and fastLen[s] = bit length.
        int symCount = _codeVec.Length;
        _fastBits = new uint[symCount];
        _fastLen = new int[symCount];
        for (int i = 0; i < symCount; i++)
        {
            HuffmanCode code = _codeVec[i];
            int len = (int)code.Length;
            _fastLen[i] = len;
            if (len >= 1 && len <= 32)
            {
                // Codes of up to 32 bits fit in the first word, bit 0 holding the first code bit.
                uint firstWord = code.Bits[0];
                // Bits above len in the first word are masked off so they cannot leak into the
                // stream. The len == 32 case avoids 1 << 32, which in C# equals 1 << 0.
                _fastBits[i] = (uint)(len == 32 ? (int)firstWord : ((int)firstWord & ((1 << len) - 1)));
            }
        }
    }

    /// <summary>
    /// Encodes a string using the Huffman table and appends the result to the bit-stream.
    /// </summary>
    public EncodeResult EncodeData(string data)
    {
        // This is the bit position the decoder must be given to read this string back. Null and
        // empty strings write only the terminator, so decoding it yields an empty string.
        uint bitIndex = Length;

        foreach (char c in data ?? "")
        {
            EncodeSymbol(c);
        }

        // Null terminator
        EncodeSymbol(0);

        return new EncodeResult { BitIndex = bitIndex };
    }

    // ─── Private helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Encodes one symbol using the precomputed fast-path table (when available) or the
    /// HuffmanCode fallback.
    /// </summary>
    private void EncodeSymbol(int symbol)
    {
        int[]? fastLen = _fastLen;
        if (fastLen is not null)
        {
            // The unsigned cast also rejects negative symbols in the same comparison.
            if ((uint)symbol >= (uint)fastLen.Length)
            {
                // A symbol outside the code vector takes its code from the map.
                if (_codeMap.TryGetValue(symbol, out HuffmanCode? overflowCode))
                {
                    EmitCode(overflowCode);
                }

                return;
            }

            int len = fastLen[symbol];
            if (len == 0)
            {
                // Symbol has no assigned code and is skipped.
                return;
            }

            if (len > 32)
            {
                // Codes longer than one word take the general path.
                EmitCode(_codeVec[symbol]);
                return;
            }

            uint bits = _fastBits![symbol];
            // EnsureWord(lastWord) ensures lastWord < _buf.Length and sets _wordCount = lastWord + 1.
            int lastWord = (int)(Length + (uint)len - 1) >>> 5;
            if (lastWord >= _wordCount)
            {
                EnsureWord(lastWord);
            }

            int w = (int)Length >>> 5;
            int s = (int)Length & 31;
            // This relies on the buffer bits being zero, which holds because _buf is only ever
            // grown, never reused.
            _buf[w] |= bits << s;
            if (s + len > 32)
            {
                // When s is 0 this branch cannot run, since len is at most 32. That avoids a shift
                // by 32.
                _buf[w + 1] |= bits >> (32 - s);
            }

            Length += (uint)len;
            return;
        }

        // HuffmanCode fallback (used when _fastLen is unavailable).
        if (_codeMap.TryGetValue(symbol, out HuffmanCode? code))
        {
            EmitCode(code);
        }
    }

    private void EmitCode(HuffmanCode code)
    {
        int len = (int)code.Length;
        if (len == 0)
        {
            return;
        }

        int lastWord = (int)(Length + (uint)len - 1) >>> 5;
        if (lastWord >= _wordCount)
        {
            EnsureWord(lastWord);
        }

        // Copy the code one source word at a time into _buf at advancing bit offsets.
        IReadOnlyList<uint> bits = code.Bits;
        uint cur = Length;
        int remaining = len;
        int srcIdx = 0;
        while (remaining > 0)
        {
            int toWrite = remaining < 32 ? remaining : 32;
            // Words past the end of the code's storage read as zero.
            uint word = srcIdx < bits.Count ? bits[srcIdx] : 0;
            srcIdx++;
            // Mask off bits above toWrite.
            if (toWrite < 32)
            {
                word &= (1u << toWrite) - 1u;
            }

            int wordIdx = (int)cur >>> 5;
            int sh = (int)cur & 31;
            _buf[wordIdx] |= word << sh;
            if (sh + toWrite > 32)
            {
                // This runs only when sh > 0, so the shift by 32 - sh always stays between 1 and
                // 31.
                _buf[wordIdx + 1] |= word >> (32 - sh);
            }

            cur += (uint)toWrite;
            remaining -= toWrite;
        }

        Length += (uint)len;
    }

    /// <summary>
    /// Grows the _buf array to hold at least <paramref name="lastWord"/>+1 uint32 words.
    /// </summary>
    private void EnsureWord(int lastWord)
    {
        if (lastWord >= _buf.Length)
        {
            int newSize = _buf.Length;
            while (lastWord >= newSize)
            {
                // Doubling keeps growth amortised. For example, with a 64-word buffer and lastWord
                // 130, the buffer grows to 256.
                newSize <<= 1;
            }

            // Array.Resize preserves existing data
            Array.Resize(ref _buf, newSize);
        }

        // This may lower _wordCount if lastWord is smaller. Callers only call it when lastWord >=
        // _wordCount.
        _wordCount = lastWord + 1;
    }

    /// <summary>
    /// DFS traversal of the Huffman tree to assign codes to each leaf symbol.
    /// </summary>
    private void BuildEncodingTable(HuffmanTree tree, HuffmanTree.Node node, HuffmanCode code)
    {
        if (node.IsLeaf)
        {
            if (_codeVec.Length > 0 && node.Symbol >= 0 && node.Symbol < _codeVec.Length)
            {
                // Dense ID path
                _codeVec[node.Symbol] = new HuffmanCode(code);
            }
            else
            {
                _codeMap[node.Symbol] = new HuffmanCode(code);
            }

            return;
        }

        // A depth-first walk: the new bit is 0 for child 0 and 1 for child 1, and it is removed on
        // the way back up. Every leaf therefore sees its full path from the root.
        code.AddBit();

        if (node.Children[0] != uint.MaxValue)
        {
            BuildEncodingTable(tree, tree.GetNode(node.Children[0]), code);
        }

        code.SetBit();

        if (node.Children[1] != uint.MaxValue)
        {
            BuildEncodingTable(tree, tree.GetNode(node.Children[1]), code);
        }

        // This restores the code to the parent's prefix so that sibling subtrees start from the
        // right bits.
        code.RemoveBit();
    }
}
