using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// BUNDLE REFERENCE TABLE ('brt')
/// </summary>
/// <remarks>
/// <para>
/// A <c>'brt'</c> blob maps asset path hashes to the bundle that defines them and
/// records the parent of every referenced bundle.
/// </para>
/// <para>
/// The layout is offset-linked. A fixed 112-byte header carries absolute offsets
/// to a NUL-terminated bank name, the asset-lookup table, the string data that
/// every <c>stringRef</c> is relative to, and the bundle reference table.
/// </para>
/// <para>
/// Every path referenced by the table is a <c>stringRef</c>, which
/// compresses a string as an offset into an earlier string, with a length that
/// truncates the reused portion.
/// </para>
/// </remarks>
public sealed class BundleRefTable
{
    private const int HeaderSize = 112;
    private const int MaxStringBytes = 255;
    private const int MaxTableOffset = 8388607;

    private readonly List<BundleRef> _refs;
    private readonly Dictionary<string, int> _refIndexByPath;
    private readonly List<AssetLookup> _lookups;
    private readonly Dictionary<ulong, int> _lookupSlotByHash;

    public string BrtName { get; }
    public Guid Guid { get; }
    public int BundleHeapType { get; }
    public uint InitialHeapSize { get; }
    public int AllowGrow { get; }
    public int MaxParentBundleIndex { get; }

    public bool AssetLookupUsesPathAndName { get; }

    public IReadOnlyList<BundleRef> BundleRefs => _refs;
    public IReadOnlyList<AssetLookup> AssetLookups => _lookups;

    /// <summary>
    /// A single bundle reference table entry.
    /// </summary>
    /// <param name="Path">The bundle's asset path.</param>
    /// <param name="ParentIndex">The index of the parent bundle in the reference table.</param>
    /// <param name="Index">
    /// The index of this entry in the bundle reference table.
    /// </param>
    public readonly record struct BundleRef(string Path, int ParentIndex, int Index);

    /// <summary>
    /// An asset lookup table entry (<c>AssetRefPair</c>).
    /// </summary>
    /// <param name="Hash">CRC64 of <c>&lt;bank-name&gt; + &lt;bundle-file-without-suffix&gt; + &lt;asset-name&gt;</c>.</param>
    /// <param name="RefIndex">
    /// The index in the bundle reference table of the bundle that defines this asset.
    /// </param>
    /// <param name="AssetPath">The asset's full path, e.g. <c>{path}/{grouped-types}/{asset-name}</c>.</param>
    public readonly record struct AssetLookup(ulong Hash, int RefIndex, string AssetPath);

    private readonly record struct StringRef(int Offset, int Identifier, int Length);

    private BundleRefTable(
        string brtName, Guid guid, int bundleHeapType, uint initialHeapSize, int allowGrow,
        int maxParentBundleIndex, bool usesPathAndName,
        List<BundleRef> refs, Dictionary<string, int> refIndexByPath,
        List<AssetLookup> lookups, Dictionary<ulong, int> lookupSlotByHash)
    {
        BrtName = brtName;
        Guid = guid;
        BundleHeapType = bundleHeapType;
        InitialHeapSize = initialHeapSize;
        AllowGrow = allowGrow;
        MaxParentBundleIndex = maxParentBundleIndex;
        AssetLookupUsesPathAndName = usesPathAndName;
        _refs = refs;
        _refIndexByPath = refIndexByPath;
        _lookups = lookups;
        _lookupSlotByHash = lookupSlotByHash;
    }

    public bool TryGetBundleRef(string path, out BundleRef bundleRef)
    {
        if (_refIndexByPath.TryGetValue(path, out int idx)) { bundleRef = _refs[idx]; return true; }
        bundleRef = default;
        return false;
    }

    public bool TryGetAssetLookup(ulong hash, out AssetLookup lookup)
    {
        if (_lookupSlotByHash.TryGetValue(hash, out int slot)) { lookup = _lookups[slot]; return true; }
        lookup = default;
        return false;
    }

    /// <summary>
    /// Returns the index of the referenced bundle's table entry, appending a new entry
    /// when the path is unknown. When the path
    /// already exists but its recorded parent differs from <paramref name="parentIndex"/>,
    /// the recorded parent is updated in place.
    /// </summary>
    public int GetOrAddBundleRef(string path, int parentIndex)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (_refIndexByPath.TryGetValue(path, out int existing))
        {
            BundleRef prev = _refs[existing];
            if (prev.ParentIndex != parentIndex) _refs[existing] = prev with { ParentIndex = parentIndex };
            return existing;
        }
        int idx = _refs.Count;
        _refs.Add(new BundleRef(path, parentIndex, idx));
        _refIndexByPath[path] = idx;
        return idx;
    }

    /// <summary>
    /// Records an asset lookup entry. Duplicate hashes are skipped.
    /// </summary>
    /// <param name="hash">CRC64 of <c>&lt;bank-name&gt; + &lt;bundle-file-without-suffix&gt; + &lt;asset-name&gt;</c>.</param>
    /// <param name="refIndex">
    /// Index of the defining bundle in the bundle reference table.
    /// </param>
    /// <param name="assetPath">The asset's full path, e.g. <c>{path}/{grouped-types}/{asset-name}</c>.</param>
    /// <returns>True when an entry was added, false when the hash was already present.</returns>
    public bool TryAddAssetLookup(ulong hash, int refIndex, string assetPath)
    {
        ArgumentNullException.ThrowIfNull(assetPath);
        if (_lookupSlotByHash.ContainsKey(hash)) return false;
        _lookupSlotByHash[hash] = _lookups.Count;
        _lookups.Add(new AssetLookup(hash, refIndex, assetPath));
        return true;
    }

    public static BundleRefTable Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < HeaderSize)
            throw new InvalidDataException("BRT header is truncated.");

        ulong brtNameOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(0));
        ulong lookupTableOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8));
        ulong stringTableOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(16));
        ulong refTableOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(24));

        Guid guid = new(data.AsSpan(40, 16));

        uint assetRefPairCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(72));
        uint bundleRefPairCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(76));
        int bundleHeapType = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(88));
        uint initialHeapSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(92));
        int allowGrow = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(96));

        ulong dataLength = (ulong)data.Length;
        if (brtNameOffset > dataLength || stringTableOffset > dataLength)
            throw new InvalidDataException("BRT header offset lies outside the data.");
        if (refTableOffset > dataLength || bundleRefPairCount > (dataLength - refTableOffset) / 8)
            throw new InvalidDataException("BRT bundle reference table lies outside the data.");
        if (lookupTableOffset > dataLength || assetRefPairCount > (dataLength - lookupTableOffset) / 16)
            throw new InvalidDataException("BRT asset lookup table lies outside the data.");

        string brtName = ReadNulTerminated(data, (int)brtNameOffset);

        Dictionary<(int Offset, int Id, int Length), string> stringCache = [];

        int tablePos = (int)stringTableOffset;
        List<BundleRef> refs = new((int)bundleRefPairCount);
        var refIndexByPath = new Dictionary<string, int>((int)bundleRefPairCount, StringComparer.Ordinal);
        int maxParent = -1;
        int refCursor = (int)refTableOffset;
        for (int i = 0; i < bundleRefPairCount; i++)
        {
            StringRef sref = ReadStringRef(data, refCursor);
            int parent = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(refCursor + 4));
            refCursor += 8;

            string path = sref.Offset != -1 ? ResolveString(data, sref, tablePos, stringCache) : string.Empty;
            refs.Add(new BundleRef(path, parent, i));
            refIndexByPath[path] = i;
            if (parent > maxParent) maxParent = parent;
        }

        List<AssetLookup> lookups = new((int)assetRefPairCount);
        var lookupSlotByHash = new Dictionary<ulong, int>((int)assetRefPairCount);
        var allTableHashes = new HashSet<string>((int)assetRefPairCount, StringComparer.Ordinal);
        bool lookupUsesPathAndName = false;
        int cursor = (int)lookupTableOffset;
        for (int i = 0; i < assetRefPairCount; i++)
        {
            ulong hash = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(cursor));
            int refIdx = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(cursor + 8));
            StringRef sref = ReadStringRef(data, cursor + 12);
            cursor += 16;

            string assetPath = sref.Offset != -1
                ? ResolveString(data, sref, tablePos, stringCache)
                : string.Empty;

            // Bundles can occasionally contain duplicate asset lookup hashes.
            // When one does, the later entry is the one that stays.
            AssetLookup lookup = new(hash, refIdx, assetPath);
            if (lookupSlotByHash.TryGetValue(hash, out int slot))
            {
                lookups[slot] = lookup;
            }
            else
            {
                lookupSlotByHash[hash] = lookups.Count;
                lookups.Add(lookup);
            }
            if (!lookupUsesPathAndName && !allTableHashes.Add(assetPath))
                lookupUsesPathAndName = true;
        }

        return new BundleRefTable(
            brtName, guid, bundleHeapType, initialHeapSize, allowGrow,
            maxParent,
            lookupUsesPathAndName,
            refs, refIndexByPath,
            lookups,
            lookupSlotByHash);
    }

    /// <summary>
    /// Serialises the table: (data, first and second size words of the RES meta, that is the
    /// offset and size of the trailing pointer table). The header is followed by the bank name,
    /// the string table, the bundle reference table (in index order) and the asset lookups
    /// (by hash); the five trailing words point at the five offset fields of the header.
    /// </summary>
    public (byte[] Data, uint MetaFirst, uint MetaSecond) Write()
    {
        var refs = _refs.OrderBy(r => r.Index).ToArray();
        var lookups = _lookups.OrderBy(a => a.Hash).ToArray();
        // Unique non-empty paths in first-encountered order; empty paths are written as 0xFFFFFFFF.
        var strings = new List<string>();
        var stringIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string p in refs.Select(r => r.Path).Concat(lookups.Select(a => a.AssetPath)))
            if (p.Length > 0 && stringIndex.TryAdd(p, strings.Count)) strings.Add(p);
        var (text, stringRefs) = BuildStringTable(strings);
        uint StringRefOf(string path) => path.Length > 0 ? stringRefs[stringIndex[path]] : uint.MaxValue;

        byte[] name = Encoding.UTF8.GetBytes(BrtName);
        int stringTable = Align16(HeaderSize + name.Length + 1);
        int refTable = stringTable + Align16(text.Length);
        int lookupTable = refTable + 8 * refs.Length;
        int total = lookupTable + 16 * lookups.Length;
        var buf = new byte[total + 20];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, HeaderSize);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(8), (ulong)lookupTable);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(16), (ulong)stringTable);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(24), (ulong)refTable);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(32), (ulong)(HeaderSize + name.Length + 1));
        Guid.TryWriteBytes(buf.AsSpan(40));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(72), (uint)lookups.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(76), (uint)refs.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(80),
            (uint)lookups.Select(a => a.AssetPath).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).Count());
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(88), BundleHeapType);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(92), InitialHeapSize);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(96), AllowGrow);
        name.CopyTo(buf, HeaderSize);
        text.CopyTo(buf, stringTable);
        for (int i = 0; i < refs.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(refTable + 8 * i), StringRefOf(refs[i].Path));
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(refTable + 8 * i + 4), refs[i].ParentIndex);
        }
        for (int i = 0; i < lookups.Length; i++)
        {
            int at = lookupTable + 16 * i;
            BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(at), lookups[i].Hash);
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(at + 8), lookups[i].RefIndex);
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(at + 12), StringRefOf(lookups[i].AssetPath));
        }
        for (int i = 0; i < 5; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(total + 4 * i), (uint)(8 * i));
        return (buf, (uint)total, 20);
    }

    /// <summary>
    /// Compresses the strings against earlier ones, longest first: a record starts with the
    /// stringRef of its prefix (the longest prefix an earlier record spells out, or 0xFFFFFFFF),
    /// then holds the rest inline, or, when that rest (3 chars or more) is the whole inline part of
    /// an earlier record, the table offset of those bytes. Returns the table and each string's
    /// stringRef: offset, bit 23 when the bytes are inline, and the inline length in the top byte.
    /// </summary>
    private static (byte[] Text, uint[] Refs) BuildStringTable(List<string> strings)
    {
        var table = new MemoryStream();
        var refs = new uint[strings.Count];
        var emitted = new int[strings.Count];           // chars covered by each string's prefix
        var inlineRests = new Dictionary<string, uint>(StringComparer.Ordinal);
        // Character trie: (node, char) -> child; a node's owner is the first inline string through it.
        var trie = new Dictionary<(int Node, char C), int>();
        var owners = new List<int> { -1 };

        (int Owner, int Length) LongestPrefix(string s, int limit)
        {
            int node = 0, owner = -1, length = 0;
            for (int i = 0; i < Math.Min(s.Length, limit) && trie.TryGetValue((node, s[i]), out node); i++)
                if (owners[node] != -1) (owner, length) = (owners[node], i + 1);
            return (owner, length);
        }
        void AddToTrie(string s, int index)
        {
            int node = 0;
            foreach (char c in s)
            {
                if (!trie.TryGetValue((node, c), out int next))
                {
                    trie[(node, c)] = next = owners.Count;
                    owners.Add(-1);
                }
                node = next;
                if (owners[node] == -1) owners[node] = index;
            }
        }

        foreach (int idx in Enumerable.Range(0, strings.Count).OrderByDescending(i => strings[i].Length))
        {
            string str = strings[idx];
            // The longest shared rest of 3 to 255 chars counts only when a prefix covers the rest.
            int restLength = 0;
            uint restAt = 0;
            for (int len = Math.Min(str.Length, MaxStringBytes); len >= 3 && restLength == 0; len--)
                if (inlineRests.TryGetValue(str[^len..], out restAt)) restLength = len;
            var (owner, matchLen) = LongestPrefix(str, str.Length - restLength);
            if (restLength > 0 && matchLen < str.Length - restLength)
            {
                restLength = 0;
                (owner, matchLen) = LongestPrefix(str, str.Length);
            }
            uint prefixRef = owner == -1 ? uint.MaxValue
                : (refs[owner] & 0x00FF_FFFFu) | ((uint)(matchLen - emitted[owner]) << 24);
            emitted[idx] = matchLen;
            if (matchLen == str.Length)
            {
                // Wholly a prefix of an earlier string: its stringRef reuses that record.
                refs[idx] = prefixRef;
                AddToTrie(str, idx);
                continue;
            }

            uint at = (uint)table.Length;
            var word = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(word, prefixRef);
            table.Write(word);
            if (matchLen > 0 && restLength > 0)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(word, restAt);
                table.Write(word);
                refs[idx] = at | ((uint)restLength << 24);
                continue;
            }
            string rest = str[matchLen..];
            if (rest.Length >= 3) inlineRests[rest] = (uint)table.Length;
            table.Write(Encoding.UTF8.GetBytes(rest));
            refs[idx] = at | 0x80_0000u | ((uint)rest.Length << 24);
            AddToTrie(str, idx);
        }
        return (table.ToArray(), refs);
    }

    private static int Align16(int value) => (value + 15) & ~15;

    private static string ReadNulTerminated(byte[] data, int offset)
    {
        int end = offset;
        while (end < data.Length && data[end] != 0) end++;
        return Encoding.UTF8.GetString(data, offset, end - offset);
    }

    private static StringRef ReadStringRef(byte[] data, int pos)
    {
        byte b0 = data[pos], b1 = data[pos + 1], b2 = data[pos + 2], b3 = data[pos + 3];
        if (b0 == MaxStringBytes && b1 == MaxStringBytes && b2 == MaxStringBytes && b3 == MaxStringBytes)
            return new StringRef(-1, -1, -1);

        int offset = (b0 | (b1 << 8) | (b2 << 16)) & MaxTableOffset;
        int identifier = b2 & 0x80;
        return new StringRef(offset, identifier, b3);
    }

    private static string ResolveString(byte[] data, StringRef sref, int tablePos, Dictionary<(int, int, int), string> cache)
    {
        int offset = tablePos + sref.Offset;
        var key = (offset, sref.Identifier, sref.Length);
        if (cache.TryGetValue(key, out string? cached)) return cached;

        // Resolve the prefix chain from its oldest link first, so that every prefix
        // is already cached when the string that reuses it is resolved.
        List<StringRef> chain = [];
        HashSet<int> visited = [offset];
        StringRef link = ReadStringRef(data, offset);
        while (link.Offset != -1 && !cache.ContainsKey((tablePos + link.Offset, link.Identifier, link.Length)))
        {
            int linkOffset = tablePos + link.Offset;
            if (!visited.Add(linkOffset))
                throw new InvalidDataException("BRT stringRef: prefix chain refers back to itself.");
            chain.Add(link);
            link = ReadStringRef(data, linkOffset);
        }
        for (int i = chain.Count - 1; i >= 0; i--)
            ResolveString(data, chain[i], tablePos, cache);

        StringRef prevRef = ReadStringRef(data, offset);

        string result;
        if (sref.Identifier == 0x80)
        {
            result = Encoding.UTF8.GetString(data, offset + 4, sref.Length);
        }
        else if (sref.Identifier == 0x00)
        {
            uint nstrOffset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4));
            result = Encoding.UTF8.GetString(data, tablePos + (int)nstrOffset, sref.Length);
        }
        else
        {
            throw new InvalidDataException($"BRT stringRef: unknown identifier {sref.Identifier}.");
        }

        if (prevRef.Offset != -1)
        {
            string prevResolved = ResolveString(data, prevRef, tablePos, cache);

            if (prevResolved.Length >= prevRef.Length && prevRef.Length > 0)
            {
                result = prevResolved + result;
            }
            else
            {
                int prevOffset = tablePos + prevRef.Offset;
                string prevTruncated;
                if (prevRef.Identifier == 0x00)
                {
                    uint nstrOffset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(prevOffset + 4));
                    prevTruncated = Encoding.UTF8.GetString(data, tablePos + (int)nstrOffset, prevRef.Length);
                }
                else
                {
                    prevTruncated = Encoding.UTF8.GetString(data, prevOffset + 4, prevRef.Length);
                }

                int idx = prevResolved.LastIndexOf(prevTruncated, StringComparison.Ordinal);
                result = idx >= 0
                    ? prevResolved[..idx] + prevTruncated + result
                    : prevResolved + result;
            }
        }

        cache[key] = result;
        return result;
    }
}
