/*
 * Parses a bundle reference table resource from a memory stream into a BundleRefTable. It reads a
 * fixed header whose offsets are relative to the header start, checks that the bundle-ref and
 * asset-lookup arrays fit in the stream, then walks both arrays in order. DecompressString
 * resolves each entry's string reference by following a chain of prefix segments in the string
 * table. It memoizes every resolved reference in a dictionary shared by both loops, so shared
 * prefixes are decoded once. Duplicate bundle paths or asset hashes raise InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;
using Sdk.IO;

namespace Sdk.BundleRefTable;

public static class BundleRefTableReader
{
    public static BundleRefTable Read(MemoryStream stream, Version frostbiteVersion)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(frostbiteVersion);

        using var reader = new FileReader(stream, false, true);

        var headerBase = reader.Position;
        // The version value is also the byte distance from headerBase to the NUL-terminated table
        // name, which is read below.
        var version = reader.ReadUInt64LittleEndian();    // 0x00
        var assetLookupsOffset = reader.ReadUInt64LittleEndian();  // 0x08
        var bundleRefsOffset = reader.ReadUInt64LittleEndian();    // 0x10
        var stringTableOffset = reader.ReadUInt64LittleEndian();   // 0x18
        _ = reader.ReadUInt64LittleEndian();                       // 0x20 endian marker
        var brtInstanceGuid = reader.ReadGuid(Endian.Little);      // 0x28

        // Next header block 'Table'
        _ = reader.ReadBytes(16);                                  // 0x38 block header marker

        var assetLookupsCount = reader.ReadUInt32LittleEndian();   // 0x48
        var bundleRefsCount = reader.ReadUInt32LittleEndian();     // 0x4C
        // Tables with version 0x70 or higher carry an extra strings count, which shifts every
        // later field by four bytes; older tables reuse the asset lookup count instead. The offset
        // comments on the following fields describe the 0x70 layout.
        var stringsCount = version >= 0x70 ? reader.ReadUInt32LittleEndian() : assetLookupsCount; // 0x50
        _ = reader.ReadInt32LittleEndian();                        // 0x54 unknown

        var bundleHeapType = (BundleHeapType)reader.ReadInt32LittleEndian(); // 0x58
        var initialHeapSize = reader.ReadUInt32LittleEndian();                // 0x5C
        var allowGrowRaw = (uint)reader.ReadInt32LittleEndian();              // 0x60

        reader.Pad(0x10);                                                      // 0x64 → 0x70

        // Read BrtName: it follows the header blocks at headerBase + version
        var savedPos = reader.Position;
        // Jumps to the name and restores the position afterwards; the name is only used in error
        // messages and in the result.
        reader.Position = headerBase + (long)version;
        var brtName = reader.ReadNullTerminatedString();
        reader.Position = savedPos;

        // Absolute positions
        var stringTableAbs = headerBase + (long)stringTableOffset;
        var assetLookupsAbs = headerBase + (long)assetLookupsOffset;
        var bundleRefsAbs = headerBase + (long)bundleRefsOffset;

        // Entries are 8 bytes per bundle ref and 16 per asset lookup; these checks reject counts
        // that would read past the end before any dictionary is sized from them.
        if (!FitsInStream(bundleRefsAbs, bundleRefsCount, 8, stream.Length))
            throw new InvalidDataException(
                $"BundleRefTable '{brtName}': header declares {bundleRefsCount} bundle refs which do not fit in the resource.");
        if (!FitsInStream(assetLookupsAbs, assetLookupsCount, 16, stream.Length))
            throw new InvalidDataException(
                $"BundleRefTable '{brtName}': header declares {assetLookupsCount} asset lookups which do not fit in the resource.");

        // Capacity is capped by the number of entries that can reference a string, so an inflated
        // strings count cannot oversize the cache; e.g. stringsCount 1000 with 10 bundle refs and
        // 20 lookups gives 30.
        var stringsCapacity = (int)Math.Min((ulong)stringsCount, (ulong)bundleRefsCount + assetLookupsCount);
        var indexToPath = new Dictionary<uint, string>(stringsCapacity);
        var bundleRefs = new Dictionary<string, BundleRef>((int)bundleRefsCount);
        var assetLookups = new Dictionary<ulong, AssetLookup>((int)assetLookupsCount);

        // String resolution: inlined suffix decoding with explicit stack.
        var chainStack = new List<(uint RawRef, long DataPos, int Len)>(64);
        // Used as the step limit for string chains: a chain with more steps than the resource has
        // bytes must revisit a reference.
        var resourceSize = (int)stream.Length;

        // --- Bundle references ---
        Span<byte> strBuf4 = stackalloc byte[4];
        var maxParentBundleIndex = -1;
        reader.Position = bundleRefsAbs;
        for (var i = 0u; i < bundleRefsCount; i++)
        {
            // Each entry is a packed string reference followed by the parent bundle index.
            reader.ReadBytes(strBuf4, true);
            var stringIndex = BinaryPrimitives.ReadUInt32LittleEndian(strBuf4);
            var parentBundleIndex = reader.ReadInt32LittleEndian();

            // 0xFFFFFFFF marks an absent string and yields the empty path.
            var str = stringIndex == 0xFFFFFFFF
                ? string.Empty
                : DecompressString(reader, stringIndex, stringTableAbs, indexToPath, chainStack, resourceSize);
            // Keyed by path, so a repeated path overwrites the earlier entry and the count check
            // after the loop turns that into an error; two absent paths also count as a duplicate.
            bundleRefs[str] = new BundleRef { Path = str, ParentBundleIndex = parentBundleIndex, Index = (int)i };

            // Stays -1 when there are no bundle refs or every parent index is negative.
            if (parentBundleIndex > maxParentBundleIndex)
                maxParentBundleIndex = parentBundleIndex;
        }

        if (bundleRefs.Count != (int)bundleRefsCount)
            throw new InvalidDataException(
                $"BundleRefTable '{brtName}': header declares {bundleRefsCount} bundle refs but only {bundleRefs.Count} unique paths (duplicate or empty path).");

        // --- Asset lookups ---
        var assetLookupsAreSorted = false;
        // Only used to detect the first repeated asset path.
        var seenPaths = new HashSet<string>((int)assetLookupsCount);
        reader.Position = assetLookupsAbs;
        for (var i = 0u; i < assetLookupsCount; i++)
        {
            // Each entry is a 64-bit hash, a bundle ref index and a packed string reference.
            var hash = reader.ReadUInt64LittleEndian();
            var bundleRefIndex = reader.ReadInt32LittleEndian();
            reader.ReadBytes(strBuf4, true);
            var stringIndex = BinaryPrimitives.ReadUInt32LittleEndian(strBuf4);

            var str = stringIndex == 0xFFFFFFFF
                ? string.Empty
                : DecompressString(reader, stringIndex, stringTableAbs, indexToPath, chainStack, resourceSize);
            assetLookups[hash] = new AssetLookup { Hash = hash, BundleRefIndex = bundleRefIndex, AssetPath = str };

            // Once any asset path repeats, empty paths included, the flag stays true and no
            // further paths are tracked; it is returned as AssetLookupUsesPathAndName.
            if (!assetLookupsAreSorted && !seenPaths.Add(str))
            {
                assetLookupsAreSorted = true;
            }
        }

        // Lookups are keyed by hash, so a repeated hash overwrites an entry and is caught here.
        if (assetLookups.Count != (int)assetLookupsCount)
            throw new InvalidDataException(
                $"BundleRefTable '{brtName}': header declares {assetLookupsCount} asset lookups but only {assetLookups.Count} unique hashes (duplicate hash).");

        return new BundleRefTable
        {
            BrtName = brtName,
            BrtInstanceGuid = brtInstanceGuid,
            BundleHeapType = bundleHeapType,
            InitialHeapSize = initialHeapSize,
            AllowGrowRaw = allowGrowRaw,
            MaxParentBundleIndex = maxParentBundleIndex,
            AssetLookupUsesPathAndName = assetLookupsAreSorted,
            BundleRefs = bundleRefs,
            AssetLookups = assetLookups
        };
    }

    private static bool FitsInStream(long start, uint count, int entrySize, long length)
    {
        // The product is computed in ulong so a large count cannot overflow; e.g. start 0x100, 3
        // entries of 8 bytes and length 0x110 fail because 24 bytes exceed the 16 left.
        return start >= 0 && start <= length && (ulong)count * (ulong)entrySize <= (ulong)(length - start);
    }

    /// <summary>
    /// Resolves a packed string reference to its text. Phase 1 follows each segment's header back
    /// toward the start of the string until it reaches a cached reference or the 0xFFFFFFFF
    /// terminator. Phase 2 concatenates the segments from the base outward and caches the string at
    /// every level. The reader position is restored on return so the caller's sequential entry loop
    /// carries on from where it was.
    /// </summary>
    private static string DecompressString(FileReader reader, uint rawRef, long stBase, Dictionary<uint, string> cache,
        List<(uint RawRef, long DataPos, int Len)> chain, int maxSteps)
    {
        if (cache.TryGetValue(rawRef, out var cached))
            return cached;

        var savedPos = reader.Position;
        Span<byte> headerBuf = stackalloc byte[4];
        Span<byte> dataBuf = stackalloc byte[256]; // max 255 bytes per suffix + 1
        // The chain list is shared across calls and only used as scratch space.
        chain.Clear();

        // Phase 1: walk the reference chain backward.
        var baseString = string.Empty;
        var currentRef = rawRef;
        var steps = 0;

        while (true)
        {
            if (cache.TryGetValue(currentRef, out var cachedBase))
            {
                baseString = cachedBase;
                break;
            }

            if (++steps > maxSteps)
                throw new InvalidDataException("BundleRefTable string chain is cyclic (exceeds the resource size).");

            // The reference packs three fields: the low 23 bits are the segment offset in the
            // string table, bit 23 is the isReference flag, and the top byte is the segment's byte
            // length; e.g. 0x05800010 gives offset 0x10, flag set, length 5.
            var offset = (int)(currentRef & 0x007FFFFF);
            var isReference = (currentRef >> 16 & 0x80u) != 0;
            var len = (int)(currentRef >>> 24);

            // Each segment starts with a 4-byte header holding the reference of the preceding
            // segment, or 0xFFFFFFFF when there is none.
            reader.Position = stBase + offset;
            reader.ReadBytes(headerBuf, true);
            var su = BinaryPrimitives.ReadUInt32LittleEndian(headerBuf);

            long dataPos;
            // Without the flag, a u32 after the header gives the bytes' position relative to the
            // string table; with it, the bytes follow the header directly.
            if (!isReference)
            {
                var dataOffset = reader.ReadUInt32LittleEndian();
                dataPos = stBase + dataOffset;
            }
            else
            {
                dataPos = reader.Position;
            }

            chain.Add((currentRef, dataPos, len));
            if (su == 0xFFFFFFFF) break;
            currentRef = su;
        }

        // Phase 2: build the string walking from base to top.
        var result = baseString;
        // The chain lists the requested reference first, so walking it backwards builds the string
        // starting from its first segment.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var (_, dataPos, len) = chain[i];
            reader.Position = dataPos;
            // The length comes from the reference's top byte, so it is at most 255 and always fits
            // the 256-byte buffer.
            var buffer = dataBuf[..len];
            reader.ReadBytes(buffer, true);

            if (result.Length == 0)
            {
                result = Encoding.Latin1.GetString(buffer);
            }
            else
            {
                // Latin-1 is a 1:1 byte:char mapping so result.Length == prefix byte length.
                var newLen = result.Length + len;
                // The span is copied to an array because a stack span cannot be stored in the
                // string.Create state tuple.
                var bufferCopy = buffer.ToArray();
                var prefix = result;
                result = string.Create(newLen, (Prefix: prefix, Suffix: bufferCopy, BufferLen: len),
                    static (dest, state) =>
                    {
                        state.Prefix.AsSpan().CopyTo(dest);
                        var d = dest[state.Prefix.Length..];
                        for (var k = 0; k < state.BufferLen; k++)
                            d[k] = (char)state.Suffix[k];
                    });
            }

            // Caching each intermediate result lets a later lookup of any reference in this chain
            // stop at phase 1's first cache check.
            cache[chain[i].RawRef] = result;
        }

        reader.Position = savedPos;
        return result;
    }
}
