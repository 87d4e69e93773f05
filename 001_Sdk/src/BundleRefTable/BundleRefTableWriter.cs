/*
 * Serializes a BundleRefTable into the byte layout the reader parses. BuildStringTable packs the
 * distinct non-empty paths into a compressed string table, handling longer strings first. This
 * lets later strings share a prefix found through a character trie and a suffix found through a
 * hash map of earlier emitted tails. Write then encodes bundle refs and asset lookups as
 * fixed-size entries pointing into that table. It lays out header, Table block, name, string table
 * and both arrays at 16-byte-aligned offsets, checks each section start against its computed
 * offset, and appends a table of five header field positions.
 */
using System.Buffers.Binary;
using System.Text;
using Sdk.Games;

namespace Sdk.BundleRefTable;

public static class BundleRefTableWriter
{
    /// <summary>
    /// 64-bit FNV-1a offset basis and prime.
    /// </summary>
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;
    private const int HeaderPointerCount = 5;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ulong UpdateFnv(ulong hash, char c)
    {
        // Only the low byte of each char enters the hash, matching the one byte per char that
        // Latin-1 writes.
        return (hash ^ (byte)c) * FnvPrime;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static SuffixKey GetSuffixKey(string s, int startIndex, int length)
    {
        ulong hash = FnvOffset;
        // Hashes from the last character backwards so the key equals the running hash that
        // BuildStringTable builds while extending a suffix one character at a time from the end of
        // another string.
        for (int i = startIndex + length - 1; i >= startIndex; i--)
        {
            hash = UpdateFnv(hash, s[i]);
        }

        // The length is stored as a ushort.
        return new SuffixKey((ushort)length, hash);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int Align(int value, int alignment)
    {
        // Rounds up to a multiple of alignment; e.g. Align(100, 16) is 112 and Align(96, 16) stays
        // 96.
        int rem = value % alignment;
        return rem == 0 ? value : value + (alignment - rem);
    }

    /// <summary>
    /// Identifies a suffix by length and hash only; two suffixes with equal length and hash are
    /// treated as the same without comparing characters.
    /// </summary>
    private readonly struct SuffixKey : IEquatable<SuffixKey>
    {
        public readonly ushort Length;
        public readonly ulong Hash;

        public SuffixKey(ushort length, ulong hash)
        {
            Length = length;
            Hash = hash;
        }

        public bool Equals(SuffixKey other) => Length == other.Length && Hash == other.Hash;
        public override bool Equals(object? obj) => obj is SuffixKey k && Equals(k);
        public override int GetHashCode() => (Length * 397) ^ Hash.GetHashCode();
    }

    /// <summary>
    /// Open-addressing map from SuffixKey to the table offset of a suffix's text, using linear
    /// probing over power-of-two arrays. It grows before an insert once 70% of slots are taken, so
    /// an empty slot always remains and both probe loops end.
    /// </summary>
    private sealed class SuffixMap
    {
        private SuffixKey[] _keys;
        private uint[] _vals;
        private bool[] _occupied;
        private int _mask;
        private int _growThreshold;
        public int Count { get; private set; }

        public SuffixMap(int capacity)
        {
            // Uses at least 256 slots and at least twice the requested capacity, rounded up to a
            // power of two so masking can replace a modulo.
            int size = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)Math.Max(capacity * 2, 256));
            _keys = new SuffixKey[size];
            _vals = new uint[size];
            _occupied = new bool[size];
            _mask = size - 1;
            _growThreshold = (int)(size * 0.7);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool TryGetValue(SuffixKey key, out uint value)
        {
            // Uses the same mixing as SuffixKey.GetHashCode; masking also drops the sign of a
            // negative hash code.
            int idx = ((key.Length * 397) ^ key.Hash.GetHashCode()) & _mask;
            while (true)
            {
                if (!_occupied[idx])
                {
                    value = 0;
                    return false;
                }

                if (_keys[idx].Equals(key))
                {
                    break;
                }

                idx = (idx + 1) & _mask;
            }

            value = _vals[idx];
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Add(SuffixKey key, uint value)
        {
            if (Count >= _growThreshold)
            {
                Grow();
            }

            int idx = ((key.Length * 397) ^ key.Hash.GetHashCode()) & _mask;
            while (_occupied[idx])
            {
                if (_keys[idx].Equals(key))
                {
                    // An existing key keeps its slot and only its value is replaced, so Count does
                    // not change.
                    _vals[idx] = value;
                    return;
                }

                idx = (idx + 1) & _mask;
            }

            _keys[idx] = key;
            _vals[idx] = value;
            _occupied[idx] = true;
            Count++;
        }

        private void Grow()
        {
            int newSize = _keys.Length * 2;
            var newKeys = new SuffixKey[newSize];
            var newVals = new uint[newSize];
            var newOccupied = new bool[newSize];
            int newMask = newSize - 1;

            for (int i = 0; i < _keys.Length; i++)
            {
                if (!_occupied[i]) continue;

                // Each entry is rehashed against the new mask, since its slot depends on the table
                // size.
                int idx = ((_keys[i].Length * 397) ^ _keys[i].Hash.GetHashCode()) & newMask;
                while (newOccupied[idx])
                {
                    idx = (idx + 1) & newMask;
                }

                newKeys[idx] = _keys[i];
                newVals[idx] = _vals[i];
                newOccupied[idx] = true;
            }

            _keys = newKeys;
            _vals = newVals;
            _occupied = newOccupied;
            _mask = newMask;
            _growThreshold = (int)(newSize * 0.7);
        }
    }

    /// <summary>
    /// Trie of added strings whose edges live in one open-addressing table keyed by parent node and
    /// character. Node 0 is the root, and every node records the index of the first string added
    /// through it. A prefix lookup can therefore name a string that begins with the matched text.
    /// </summary>
    private sealed class CompactPrefixTrie
    {
        private long[] _keys;
        private int[] _vals;
        private int _mask;
        private int _count;
        private int _growThreshold;

        private int[] _ownerIdx;
        private int _nodeCount;

        public CompactPrefixTrie(int estimatedEdges)
        {
            int size = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)Math.Max(estimatedEdges * 2, 1024));
            _keys = new long[size];
            // -1 marks an empty slot; real keys are never negative because node numbers and chars
            // are non-negative.
            Array.Fill(_keys, -1L);
            _vals = new int[size];
            _mask = size - 1;
            _growThreshold = (int)(size * 0.7);

            // Node capacity is an estimate and grows by doubling in Add.
            int estimatedNodes = Math.Max(estimatedEdges / 3, 512);
            _ownerIdx = new int[estimatedNodes];
            Array.Fill(_ownerIdx, -1);
            // Starts at 1 because node 0 is the root.
            _nodeCount = 1;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private int Probe(long key)
        {
            // Multiplicative hashing with the 64-bit golden-ratio constant; the upper 32 bits of
            // the product are taken before masking.
            int idx = (int)(((key >> 16) ^ key) * unchecked((long)0x9E3779B97F4A7C15UL) >>> 32) & _mask;
            while (true)
            {
                long k = _keys[idx];
                if (k == key || k == -1L) break;
                idx = (idx + 1) & _mask;
            }

            return idx;
        }

        private void Grow()
        {
            int newSize = _keys.Length * 2;
            var newKeys = new long[newSize];
            Array.Fill(newKeys, -1L);
            var newVals = new int[newSize];
            int newMask = newSize - 1;

            for (int i = 0; i < _keys.Length; i++)
            {
                long k = _keys[i];
                if (k == -1L) continue;

                int idx = (int)(((k >> 16) ^ k) * unchecked((long)0x9E3779B97F4A7C15UL) >>> 32) & newMask;
                while (newKeys[idx] != -1L)
                {
                    idx = (idx + 1) & newMask;
                }

                newKeys[idx] = k;
                newVals[idx] = _vals[i];
            }

            _keys = newKeys;
            _vals = newVals;
            _mask = newMask;
            _growThreshold = (int)(newSize * 0.7);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Add(string s, int stringIndex)
        {
            int currentNode = 0;

            for (int i = 0; i < s.Length; i++)
            {
                // The key is the parent node shifted left 8 bits, with the character in the low
                // bits.
                long key = ((long)currentNode << 8) | s[i];
                int idx = Probe(key);

                int nextNode;
                if (_keys[idx] == -1L)
                {
                    // A missing edge creates a new node; when the node number reaches the owner
                    // array's length, that array is doubled and its new half filled with -1.
                    nextNode = _nodeCount++;

                    if (nextNode >= _ownerIdx.Length)
                    {
                        int newCap = _ownerIdx.Length * 2;
                        Array.Resize(ref _ownerIdx, newCap);
                        Array.Fill(_ownerIdx, -1, newCap / 2, newCap / 2);
                    }

                    _keys[idx] = key;
                    _vals[idx] = nextNode;
                    // The slot returned by Probe is filled before growth, so the rehash carries
                    // the new edge along.
                    if (++_count >= _growThreshold)
                    {
                        Grow();
                    }
                }
                else
                {
                    nextNode = _vals[idx];
                }

                currentNode = nextNode;

                // Only the first string through a node becomes its owner; later strings sharing
                // the prefix leave it unchanged.
                if (_ownerIdx[currentNode] == -1)
                {
                    _ownerIdx[currentNode] = stringIndex;
                }
            }
        }

        /// <summary>
        /// Walks the string through the trie, stopping at the first missing edge or after maxLen
        /// characters, and reports the owner and depth of the deepest node reached; e.g. after
        /// adding "abc" as index 4, "abd" yields owner 4 and length 2.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public bool TryGetLongestPrefix(string s, int maxLen, out int ownerResult, out int length)
        {
            int currentNode = 0;
            int bestOwner = -1;
            int bestLen = 0;

            int limit = Math.Min(s.Length, maxLen);

            for (int i = 0; i < limit; i++)
            {
                long key = ((long)currentNode << 8) | s[i];
                int idx = Probe(key);

                if (_keys[idx] == -1L) break;

                currentNode = _vals[idx];
                int o = _ownerIdx[currentNode];
                if (o != -1)
                {
                    bestOwner = o;
                    bestLen = i + 1;
                }
            }

            ownerResult = bestOwner;
            length = bestLen;
            return bestOwner != -1;
        }
    }

    /// <summary>
    /// Offset is where the string's record, or its borrowed prefix, sits. SuffixLength is the byte
    /// count written as the reference's top byte. EmittedLength is how many leading characters came
    /// from the trie. IsReference means the record points at shared suffix text instead of holding
    /// it.
    /// </summary>
    private struct StringInfo
    {
        public uint Offset;
        public int SuffixLength;
        public int EmittedLength;
        public bool IsReference;
    }

    /// <summary>
    /// Returns the packed string bytes and one StringInfo per input index; null entries keep a
    /// default StringInfo.
    /// </summary>
    private static (byte[] TextData, StringInfo[] Infos) BuildStringTable(string[] allStrings)
    {
        int n = allStrings.Length;
        int maxLen = 0;
        for (int i = 0; i < n; i++)
        {
            int len = allStrings[i]?.Length ?? 0;
            if (len > maxLen) maxLen = len;
        }

        // Counting sort by length: start positions are assigned from the longest length down, so
        // sortedIndices lists strings longest first and keeps input order within each length.
        // Nulls count as length 0.
        int[] counts = new int[maxLen + 1];
        for (int i = 0; i < n; i++)
        {
            counts[allStrings[i]?.Length ?? 0]++;
        }

        int[] prefixStart = new int[maxLen + 1];
        int current = 0;
        for (int len = maxLen; len >= 0; len--)
        {
            prefixStart[len] = current;
            current += counts[len];
        }

        int[] sortedIndices = new int[n];
        int[] tempStart = new int[maxLen + 1];
        Array.Copy(prefixStart, tempStart, prefixStart.Length);

        for (int i = 0; i < n; i++)
        {
            int len = allStrings[i]?.Length ?? 0;
            sortedIndices[tempStart[len]++] = i;
        }

        int estimatedBytes = 0;
        for (int i = 0; i < n; i++)
        {
            if (allStrings[i] != null)
                estimatedBytes += allStrings[i].Length;
        }

        // The initial size is the total characters plus 8 header bytes per string; the buffer is
        // resized when needed and trimmed at the end.
        estimatedBytes += n * 8;

        var engine = new byte[estimatedBytes];
        int engineUsed = 0;
        var infos = new StringInfo[n];

        var suffixMap = new SuffixMap(n * 2);
        var prefixTrie = new CompactPrefixTrie(n * 8);

        var latin1 = Encoding.Latin1;

        for (int q = 0; q < sortedIndices.Length; q++)
        {
            int idx = sortedIndices[q];
            var str = allStrings[idx];

            if (str == null) continue;

            bool bestMatchIsRange = false;
            int bestOffset = 0;
            uint bestSourceRef = 0;

            // Strings shorter than 3 chars skip the suffix search. Each suffix of length 3 to 255
            // is looked up as the running hash grows, and because the loop does not stop at a hit,
            // the longest matching suffix wins.
            if (str.Length >= 3 && suffixMap.Count > 0)
            {
                int len = str.Length;
                ulong runningHash = FnvOffset;

                for (int suffixLen = 1, limit = Math.Min(len, 255); suffixLen <= limit; suffixLen++)
                {
                    runningHash = UpdateFnv(runningHash, str[len - suffixLen]);

                    if (suffixLen >= 3)
                    {
                        var key = new SuffixKey((ushort)suffixLen, runningHash);
                        if (suffixMap.TryGetValue(key, out uint rawRef))
                        {
                            bestMatchIsRange = true;
                            bestOffset = suffixLen;
                            bestSourceRef = rawRef;
                        }
                    }
                }
            }

            int rawPrefixStringIndex = -1;
            int matchLen = 0;
            uint rawPrefixRef = 0xFFFFFFFF;

            if (bestMatchIsRange)
            {
                // A suffix match is kept only if the trie covers every character before it;
                // otherwise it is dropped and the longest prefix over the whole string is used
                // instead.
                int reserveLen = str.Length - bestOffset;
                bool found = prefixTrie.TryGetLongestPrefix(str, reserveLen, out rawPrefixStringIndex, out matchLen);
                rawPrefixRef = found ? infos[rawPrefixStringIndex].Offset : 0xFFFFFFFF;

                if (matchLen < reserveLen)
                {
                    bestMatchIsRange = false;
                    bestOffset = 0;
                    bestSourceRef = 0;

                    found = prefixTrie.TryGetLongestPrefix(str, str.Length, out rawPrefixStringIndex, out matchLen);
                    rawPrefixRef = found ? infos[rawPrefixStringIndex].Offset : 0xFFFFFFFF;
                }
            }
            else
            {
                bool found = prefixTrie.TryGetLongestPrefix(str, str.Length, out rawPrefixStringIndex, out matchLen);
                rawPrefixRef = found ? infos[rawPrefixStringIndex].Offset : 0xFFFFFFFF;
            }

            // isFull means the whole string is a prefix of an earlier, longer string, so no bytes
            // are written and the info reuses that string's offset with len2 as its length.
            bool isFull = matchLen == str.Length;
            int emittedLength = matchLen;

            int prefixEmittedLen = rawPrefixStringIndex != -1 ? infos[rawPrefixStringIndex].EmittedLength : 0;
            // len2 is the matched length minus the characters the owner string itself took from
            // its own prefix; e.g. a 10-char match against an owner with EmittedLength 4 gives 6.
            int len2 = matchLen - prefixEmittedLen;

            if (isFull)
            {
                infos[idx] = new StringInfo
                {
                    Offset = rawPrefixRef,
                    SuffixLength = len2,
                    IsReference = false,
                    EmittedLength = emittedLength
                };
                prefixTrie.Add(str, idx);
                continue;
            }

            // explicitLen counts the leading characters covered by the matched prefix, and
            // offsetInStr counts the trailing characters this record must supply; with no prefix,
            // the whole string is trailing.
            int explicitLen;
            int offsetInStr;

            if (matchLen > 0)
            {
                if (bestMatchIsRange)
                {
                    explicitLen = str.Length - bestOffset;
                    offsetInStr = bestOffset;
                }
                else
                {
                    explicitLen = emittedLength;
                    offsetInStr = str.Length - emittedLength;
                }
            }
            else
            {
                explicitLen = 0;
                offsetInStr = str.Length;
            }

            // The 8 bytes cover the header and a possible 4-byte suffix reference; Latin-1 needs
            // one byte per char, so tripling the text size leaves headroom.
            int requiredCapacity = 8 + (offsetInStr * 3);
            if (engineUsed + requiredCapacity > engine.Length)
            {
                Array.Resize(ref engine, Math.Max(engine.Length * 2, engineUsed + requiredCapacity));
            }

            uint srcOffsetVal = (uint)engineUsed;

            if (matchLen > 0)
            {
                // With a prefix, the header holds the prefix's offset with bit 23 set in its low
                // three bytes and len2 in the fourth; without one it is 0xFFFFFFFF, which the
                // reader treats as the chain terminator.
                uint offsetPart = rawPrefixRef | (0x80u << 16);
                engine[engineUsed++] = (byte)(offsetPart & 0xFF);
                engine[engineUsed++] = (byte)((offsetPart >> 8) & 0xFF);
                engine[engineUsed++] = (byte)((offsetPart >> 16) & 0xFF);
                engine[engineUsed++] = (byte)len2;
            }
            else
            {
                engine[engineUsed++] = 0xFF;
                engine[engineUsed++] = 0xFF;
                engine[engineUsed++] = 0xFF;
                engine[engineUsed++] = 0xFF;
            }

            bool usedIsReference;
            // A matched suffix is reused by writing the 4-byte offset of its text instead of the
            // text itself; this only happens when a prefix was also matched.
            if (matchLen > 0 && bestMatchIsRange && offsetInStr >= 3 && bestSourceRef != 0)
            {
                engine[engineUsed++] = (byte)(bestSourceRef & 0xFF);
                engine[engineUsed++] = (byte)((bestSourceRef >> 8) & 0xFF);
                engine[engineUsed++] = (byte)((bestSourceRef >> 16) & 0xFF);
                engine[engineUsed++] = (byte)((bestSourceRef >> 24) & 0xFF);
                usedIsReference = true;
            }
            else
            {
                if (offsetInStr >= 3)
                {
                    // The tail is registered only at its full length, pointing at where its text
                    // starts, so a later string matches it only by ending with the whole tail.
                    suffixMap.Add(GetSuffixKey(str, explicitLen, offsetInStr), (uint)engineUsed);
                }

                int bytesWritten = latin1.GetBytes(str.AsSpan(explicitLen, offsetInStr), engine.AsSpan(engineUsed));
                engineUsed += bytesWritten;
                usedIsReference = false;
            }

            infos[idx] = new StringInfo
            {
                Offset = srcOffsetVal,
                SuffixLength = offsetInStr,
                IsReference = usedIsReference,
                EmittedLength = emittedLength
            };

            // Strings whose tail is borrowed are kept out of the trie and are never offered as
            // prefixes.
            if (!usedIsReference)
            {
                prefixTrie.Add(str, idx);
            }
        }

        if (engineUsed < engine.Length)
        {
            // Trims the buffer to the bytes actually written.
            Array.Resize(ref engine, engineUsed);
        }

        return (engine, infos);
    }

    /// <summary>
    /// Produces the serialized table together with the position and byte size of the pointer table
    /// appended after it.
    /// </summary>
    public static (byte[] Data, int AssetLookupsOffset, int BrtNameOffset) Write(BundleRefTable brt,
        Version frostbiteVersion)
    {
        ArgumentNullException.ThrowIfNull(brt);
        ArgumentNullException.ThrowIfNull(frostbiteVersion);

        // Order by stored Index so round-tripping preserves structure.
        var bundleRefList = brt.BundleRefs.Values.OrderBy(b => b.Index).ToArray();
        // Asset lookups are written in ascending hash order, whatever the dictionary order.
        var assetLookupList = brt.AssetLookups.Values.OrderBy(a => a.Hash).ToArray();

        // Build unique string table preserving first-encountered order.
        var allStrings = new List<string>(bundleRefList.Length + assetLookupList.Length);
        // Paths are deduplicated ordinally; null and empty paths never get an index and are later
        // written as 0xFFFFFFFF.
        var stringIndices = new Dictionary<string, int>(bundleRefList.Length + assetLookupList.Length, StringComparer.Ordinal);
        foreach (var br in bundleRefList)
        {
            if (!string.IsNullOrEmpty(br.Path) && stringIndices.TryAdd(br.Path, allStrings.Count))
                allStrings.Add(br.Path);
        }

        foreach (var al in assetLookupList)
        {
            if (!string.IsNullOrEmpty(al.AssetPath) && stringIndices.TryAdd(al.AssetPath, allStrings.Count))
                allStrings.Add(al.AssetPath);
        }

        var stringArray = allStrings.ToArray();
        // Counts only distinct non-empty asset paths; the value is written only in the legacy
        // layout.
        var stringsCountDistinct = (uint)assetLookupList.Select(a => a.AssetPath).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.Ordinal).Count();
        var (textData, stringInfos) = BuildStringTable(stringArray);

        // Pads the text to a multiple of 16; e.g. 37 bytes get 11 bytes of padding, giving a
        // 48-byte section.
        var textPad = (16 - textData.Length % 16) % 16;
        var textSection = textData.Length + textPad;

        // Bundle refs: 8 bytes each (StringIndex u32 + ParentBundleIndex i32).
        var brSection = new byte[bundleRefList.Length * 8];
        for (var i = 0; i < bundleRefList.Length; i++)
        {
            var br = bundleRefList[i];
            var off = i * 8;
            if (br.Path != null && stringIndices.TryGetValue(br.Path, out var si))
            {
                ref var info = ref stringInfos[si];
                // When the string holds its own text, bit 23 is set so the reader takes the bytes
                // right after the header. A record that borrows a suffix leaves it clear, so the
                // reader follows the stored 4-byte offset. Only the low 24 bits go out, with
                // SuffixLength as the top byte.
                var offsetPart = info.IsReference ? info.Offset : (info.Offset | (1u << 23));

                brSection[off + 0] = (byte)(offsetPart & 0xFF);
                brSection[off + 1] = (byte)((offsetPart >> 8) & 0xFF);
                brSection[off + 2] = (byte)((offsetPart >> 16) & 0xFF);
                brSection[off + 3] = (byte)info.SuffixLength;
            }
            else
            {
                // Empty path: encode as 0xFFFFFFFF.
                brSection[off + 0] = 0xFF;
                brSection[off + 1] = 0xFF;
                brSection[off + 2] = 0xFF;
                brSection[off + 3] = 0xFF;
            }

            BinaryPrimitives.WriteInt32LittleEndian(brSection.AsSpan(off + 4, 4), br.ParentBundleIndex);
        }

        // Asset lookups: 16 bytes each (hash u64 + bundle ref index i32 + string index u32).
        var alSection = new byte[assetLookupList.Length * 16];
        for (var i = 0; i < assetLookupList.Length; i++)
        {
            var al = assetLookupList[i];
            var off = i * 16;
            BinaryPrimitives.WriteUInt64LittleEndian(alSection.AsSpan(off, 8), al.Hash);
            BinaryPrimitives.WriteInt32LittleEndian(alSection.AsSpan(off + 8, 4), al.BundleRefIndex);
            // Uses the same packed reference encoding as bundle refs, in bytes 12 to 15.
            if (!string.IsNullOrEmpty(al.AssetPath) && stringIndices.TryGetValue(al.AssetPath, out var si))
            {
                ref var info = ref stringInfos[si];
                var offsetPart = info.IsReference ? info.Offset : (info.Offset | (1u << 23));

                alSection[off + 12] = (byte)(offsetPart & 0xFF);
                alSection[off + 13] = (byte)((offsetPart >> 8) & 0xFF);
                alSection[off + 14] = (byte)((offsetPart >> 16) & 0xFF);
                alSection[off + 15] = (byte)info.SuffixLength;
            }
            else
            {
                alSection[off + 12] = 0xFF;
                alSection[off + 13] = 0xFF;
                alSection[off + 14] = 0xFF;
                alSection[off + 15] = 0xFF;
            }
        }

        // BrtName block.
        var nameBlockSize = Encoding.Latin1.GetByteCount(brt.BrtName ?? string.Empty) + 1; // ASCIIZ incl. NUL.

        // Strings serialized the same for BRT and BRT1;
        // only position shifts after the Table block.
        var isLegacyBrt1 = frostbiteVersion < FrostbiteVersions.V2025_1_2;
        // Older versions use a 112-byte block with an extra strings count; this value is written
        // as the Version field, which the reader compares against 0x70 to tell the layouts apart.
        var blockHeaderSize =  isLegacyBrt1 ? 112 : 96;

        // Example: a 96-byte block and the name "abc" (4 bytes with NUL) give 100, aligned to 112
        // for the string table start.
        var headerSize = Align(blockHeaderSize + nameBlockSize, 16); // Align BRT data
        var stringTableStart = headerSize;
        var brStart = stringTableStart + textSection;
        var alStart = brStart + brSection.Length;
        var totalSize = alStart + alSection.Length;
        var pointersSize = HeaderPointerCount * 4;   // 20 bytes

        // The array starts zeroed, so skipped block-header, reserved and padding bytes end up as
        // zeros.
        var buf = new byte[totalSize + pointersSize];
        var pos = 0;

        // block 'Header'
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos, 8), (ulong)blockHeaderSize);   // Version
        pos += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos, 8), (ulong)alStart);          // AssetLookups
        pos += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos, 8), (ulong)brStart);          // BundleRefs
        pos += 8;
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos, 8), (ulong)stringTableStart); // StringTable
        pos += 8;
        // Holds the end of the name block; the reader skips this field.
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos, 8), (ulong)(blockHeaderSize + nameBlockSize)); // Endian
        pos += 8;
        brt.BrtInstanceGuid.TryWriteBytes(buf.AsSpan(pos, 16));                                // InstanceId
        pos += 16;

        // Block 'Table'
        pos += 16;                                                           // Block Header (nofun)
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos, 4), (uint)assetLookupList.Length);
        pos += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos, 4), (uint)bundleRefList.Length);
        pos += 4;

        if (isLegacyBrt1)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos, 4), stringsCountDistinct);
            pos += 4;
        }

        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(pos, 4), 0);    // Unknown
        pos += 4;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(pos, 4), (int)brt.BundleHeapType);
        pos += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos, 4), brt.InitialHeapSize);
        pos += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos, 4), brt.AllowGrowRaw);
        pos += 4;

        // Block 'Reserved'
        var gap = Align(pos, 16) - pos;
        if (gap > 0)
        {
            pos += gap;
        }

        // Block 'Name'
        if (pos != blockHeaderSize)
            throw new InvalidOperationException("Internal layout miscalc (name)");
        if (!string.IsNullOrEmpty(brt.BrtName))
        {
            Encoding.Latin1.GetBytes(brt.BrtName.AsSpan(), buf.AsSpan(pos));
            pos += Encoding.Latin1.GetByteCount(brt.BrtName);
        }

        // The NUL is written even for an empty name, matching the size counted in nameBlockSize.
        buf[pos++] = 0;    // null terminator


        // Pad
        var gapFirst = (int)stringTableStart - pos;
        if (gapFirst > 0)
        {
            pos += gapFirst;
        }

        if (pos != stringTableStart)
            throw new InvalidOperationException("Internal layout miscalc (stringTable)");

        Buffer.BlockCopy(textData, 0, buf, pos, textData.Length);
        pos += textData.Length;
        var gap2 = textSection - textData.Length;
        if (gap2 > 0)
        {
            pos += gap2;
        }

        if (pos != brStart)
            throw new InvalidOperationException("Internal layout miscalc (bundleRefs)");
        Buffer.BlockCopy(brSection, 0, buf, pos, brSection.Length);
        pos += brSection.Length;
        if (pos != alStart)
            throw new InvalidOperationException("Internal layout miscalc (assetLookups)");
        Buffer.BlockCopy(alSection, 0, buf, pos, alSection.Length);
        pos += alSection.Length;

        // Pointer table (0, 8, 16, 24, 32)
        var pointerPos = totalSize;
        // Writes the five u32 values 0, 8, 16, 24 and 32, the byte positions of the five u64
        // header fields, after the table data.
        for (var i = 0; i < HeaderPointerCount; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pointerPos + i * 4, 4), (uint)(i * 8));
        }

        return (buf, pointerPos, pointersSize);
    }
}
