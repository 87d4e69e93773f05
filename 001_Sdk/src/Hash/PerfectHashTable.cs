/*
 * Builds and queries a two-level minimal perfect hash over a fixed key set. Build puts keys into
 * count buckets by a fixed-seed hash. Then, largest bucket first, it searches for a per-bucket
 * seed whose second hash sends each key of the bucket to distinct unused slots; single-key buckets
 * take the leftover slots directly. The returned seeds and values arrays must be kept by the
 * caller and passed to GetValue along with their length, using the same HashKey override.
 */
using System.Runtime.InteropServices;

namespace Sdk.Hash;

/// <summary>
///     Represents a perfect hash table implementation for static key-to-value mappings.
/// </summary>
public class PerfectHashTable<TKey, TValue>
{
    const uint PerfectHashSeed = 2166136261;
    const uint PerfectHashPrime = 16777619;

    /// <summary>
    /// FNV-1-style hash over bytes, each sign-extended first, so a byte of 0x80 or more is XORed in
    /// as 0xFFFFFF80 and up; the final modulo keeps the result below 16777619.
    /// </summary>
    static uint InternalHash(ReadOnlySpan<byte> bytes, uint seed = PerfectHashSeed)
    {
        var hash = seed;
        foreach (var b in bytes)
            hash = unchecked(hash * PerfectHashPrime ^ (uint)(sbyte)b);

        return hash % PerfectHashPrime;
    }

    protected static uint InternalHashAscii(ReadOnlySpan<char> value, uint seed = PerfectHashSeed)
    {
        var hash = seed;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // Every char at or above 128 is mixed in as '?', so strings differing only in
            // non-ASCII chars hash alike.
            var c1 = c >= 128 ? '?' : c;
            var b = (uint)c1;
            hash = unchecked(hash * PerfectHashPrime ^ b);
        }

        return hash % PerfectHashPrime;
    }

    protected static uint InternalHashAsciiIgnoreCase(ReadOnlySpan<char> value, uint seed = PerfectHashSeed)
    {
        var hash = seed;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            uint lower;
            if (c is >= 'A' and <= 'Z')
                lower = (uint)(c + 'a' - 'A');
            else if (c >= 128)
                lower = '?';
            else
                lower = c;

            hash = unchecked(hash * PerfectHashPrime ^ lower);
        }

        return hash % PerfectHashPrime;
    }

    protected virtual uint HashKey(TKey key, uint seed)
    {
        if (key is Guid guid)
        {
            Span<byte> guidBytes = stackalloc byte[16];
            guid.TryWriteBytes(guidBytes);
            return InternalHash(guidBytes, seed);
        }

        return InternalHash(ToByteArray(key), seed);
    }

    /// <summary>
    /// Expects the arrays Build returned, with size equal to their length. Only keys given to Build
    /// yield their own value; any other key still decodes to some index, for instance 0 when it
    /// lands on a bucket that held no key, and returns that value.
    /// </summary>
    public TValue GetValue(int[] slots, TValue[] values, int size, TKey key)
    {
        ArgumentNullException.ThrowIfNull(slots);
        ArgumentNullException.ThrowIfNull(values);

        if (size == 0)
            throw new ArgumentException("Hash table is empty or size is zero.");

        if (size != slots.Length || size != values.Length)
            throw new ArgumentException("Size parameter does not match slot/value array lengths.");

        // Uses the same seeded hash Build used for bucketing. The entry is either a seed
        // (non-negative) for a second hash or a direct index stored as -(index + 1); for example,
        // -3 decodes to 2 and -1 to 0.
        var slot = HashKey(key, PerfectHashSeed) % (uint)size;
        var entry = slots[slot];
        var index = (int)(entry < 0 ? (uint)(-(entry + 1)) : HashKey(key, (uint)entry) % (uint)size);

        if (index < 0 || index >= values.Length)
            throw new KeyNotFoundException($"Key not found or hash collision for key resulting in invalid slot {index}.");

        return values[index];
    }

    public (int[] seeds, TValue[] values) Build(IList<(TKey key, TValue value)> input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var count = input.Count;
        if (count == 0) return (Array.Empty<int>(), Array.Empty<TValue>());

        var keys = new TKey[count];
        var vals = new TValue[count];
        for (var i = 0; i < count; i++)
        {
            keys[i] = input[i].key;
            vals[i] = input[i].value;
        }

        return BuildCore(keys, vals);
    }

    public (int[] seeds, TValue[] values) Build(IReadOnlyDictionary<TKey, TValue> input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var count = input.Count;
        if (count == 0) return (Array.Empty<int>(), Array.Empty<TValue>());

        var keys = new TKey[count];
        var vals = new TValue[count];
        var idx = 0;
        foreach (var kvp in input)
        {
            keys[idx] = kvp.Key;
            vals[idx] = kvp.Value;
            idx++;
        }

        return BuildCore(keys, vals);
    }

    (int[] seeds, TValue[] values) BuildCore(TKey[] keys, TValue[] values)
    {
        var count = keys.Length;
        // Hashes are reduced modulo the prime, so with count at or above it, some slots could
        // never be reached.
        if (count >= PerfectHashPrime)
            throw new ArgumentException(
                $"Size of input ({count}) must be less than the perfect hash prime ({PerfectHashPrime}).", nameof(keys));

        var seeds = new int[count];
        var sortedTargetValues = new TValue[count];
        // Buckets that receive no key keep -1, which GetValue decodes as index 0.
        Array.Fill(seeds, -1);

        var keyHashes = new int[count];
        var bucketSizes = new int[count];

        var maxBucketSize = 0;
        for (var i = 0; i < count; i++)
        {
            var hashValue = (int)(HashKey(keys[i], PerfectHashSeed) % (uint)count);
            keyHashes[i] = hashValue;
            var newSize = ++bucketSizes[hashValue];
            if (newSize > maxBucketSize) maxBucketSize = newSize;
        }

        var bucketOffsets = new int[count + 1];
        // Prefix sums turn sizes into start offsets, so bucket b's items sit in bucketItems from
        // bucketOffsets[b] up to bucketOffsets[b + 1]. Example: count 4 with buckets 2, 0, 2, 3
        // gives sizes [1, 0, 2, 1], offsets [0, 1, 1, 3, 4] and bucketItems [1, 0, 2, 3].
        for (var i = 0; i < count; i++) bucketOffsets[i + 1] = bucketOffsets[i] + bucketSizes[i];

        var bucketItems = new int[count];
        var currentBucketFillIndex = new int[count];
        Array.Copy(bucketOffsets, currentBucketFillIndex, count);

        for (var i = 0; i < count; i++)
            bucketItems[currentBucketFillIndex[keyHashes[i]]++] = i;

        var sizeRangeOffsets = new int[maxBucketSize + 2];

        // Counting sort of buckets by size: after the prefix pass, sizeRangeOffsets[s] is the
        // number of buckets smaller than s. With sizes [1, 0, 2, 1] this yields [0, 1, 3, 4] and
        // sizeSortedBucketIndices [1, 0, 3, 2], ascending by size.
        for (var i = 0; i < count; i++) sizeRangeOffsets[bucketSizes[i] + 1]++;
        for (var i = 0; i <= maxBucketSize; i++) sizeRangeOffsets[i + 1] += sizeRangeOffsets[i];

        var sizeSortedBucketIndices = new int[count];
        var sizeGroupFillIndex = new int[maxBucketSize + 2];
        Array.Copy(sizeRangeOffsets, sizeGroupFillIndex, maxBucketSize + 2);

        for (var i = 0; i < count; i++)
            sizeSortedBucketIndices[sizeGroupFillIndex[bucketSizes[i]]++] = i;

        var isUsed = new bool[count];
        var visitedThisAttempt = new int[count];
        // visitedThisAttempt holds the attempt id that last claimed each slot, so bumping
        // currentAttemptId drops a failed attempt's claims without clearing the array.
        var currentAttemptId = 0;

        var scratchFreeSlots = new List<int>(maxBucketSize);
        var sizeIndicesLen = count - 1;
        while (sizeIndicesLen >= 0)
        {
            var currentBucketRankIndex = sizeSortedBucketIndices[sizeIndicesLen];
            var currentBucketStart = bucketOffsets[currentBucketRankIndex];
            var currentBucketItemCount = bucketOffsets[currentBucketRankIndex + 1] - currentBucketStart;

            // Sizes are sorted, so once a bucket of one key or fewer appears, every remaining
            // bucket is as small; those go to the direct-index loop below.
            if (currentBucketItemCount <= 1)
                break;

            scratchFreeSlots.Clear();

            var attemptSeed = 1u;
            currentAttemptId++;
            var processedCount = 0;
            while (processedCount < currentBucketItemCount)
            {
                var candidateFreeIndex =
                    (int)(HashKey(keys[bucketItems[currentBucketStart + processedCount]], attemptSeed) %
                          (uint)count);

                if (isUsed[candidateFreeIndex] || visitedThisAttempt[candidateFreeIndex] == currentAttemptId)
                {
                    if (!isUsed[candidateFreeIndex])
                    {
                        var currentKey = keys[bucketItems[currentBucketStart + processedCount]];
                        // scratchFreeSlots lists this attempt's slots in key order, so the
                        // clashing slot's position names the key that took it. Keys hashing alike
                        // under both seeds, as duplicate keys in an IList input do, are rejected.
                        var otherKey = keys[bucketItems[currentBucketStart + scratchFreeSlots.IndexOf(candidateFreeIndex)]];
                        if (HashKey(currentKey, attemptSeed) == HashKey(otherKey, attemptSeed) &&
                            HashKey(currentKey, PerfectHashSeed) == HashKey(otherKey, PerfectHashSeed))
                            throw new ArgumentException(
                                "Input contains keys that hash identically and cannot be distinguished.", nameof(keys));
                    }

                    attemptSeed++;
                    // Skipping the bucketing seed keeps the second hash distinct from the first; 0
                    // is skipped if the counter wraps.
                    if (attemptSeed == 0 || attemptSeed == PerfectHashSeed) attemptSeed++;

                    currentAttemptId++;
                    processedCount = 0;
                    scratchFreeSlots.Clear();
                    continue;
                }

                visitedThisAttempt[candidateFreeIndex] = currentAttemptId;
                scratchFreeSlots.Add(candidateFreeIndex);
                processedCount++;
            }

            // The winning seed is stored at the bucket's first-level index for GetValue to read
            // back, and each key's value goes to the slot its own seeded hash chose.
            seeds[keyHashes[bucketItems[currentBucketStart]]] = (int)attemptSeed;
            for (var i = 0; i < currentBucketItemCount; i++)
            {
                var freeIndex = scratchFreeSlots[i];
                sortedTargetValues[freeIndex] = values[bucketItems[currentBucketStart + i]];
                isUsed[freeIndex] = true;
            }

            sizeIndicesLen--;
        }

        var firstFreeSlot = 0;
        while (sizeIndicesLen >= 0)
        {
            var currentBucketRankIndex = sizeSortedBucketIndices[sizeIndicesLen];
            var currentBucketStart = bucketOffsets[currentBucketRankIndex];
            var itemCount = bucketOffsets[currentBucketRankIndex + 1] - currentBucketStart;

            if (itemCount == 0)
                break;

            while (firstFreeSlot < count && isUsed[firstFreeSlot])
                firstFreeSlot++;

            if (firstFreeSlot >= count)
                throw new InvalidOperationException("Ran out of free slots for non-colliding items.");

            var originalItemIndex = bucketItems[currentBucketStart];
            // Stored as -(slot + 1) so GetValue can tell it from a seed; slot 2 is stored as -3.
            seeds[keyHashes[originalItemIndex]] = -firstFreeSlot - 1;
            sortedTargetValues[firstFreeSlot] = values[originalItemIndex];
            isUsed[firstFreeSlot] = true;
            firstFreeSlot++;

            sizeIndicesLen--;
        }

        return (seeds, sortedTargetValues);
    }

    /// <summary>
    /// Copies the key's marshalled form into a pinned buffer of Marshal.SizeOf bytes; pinning fixes
    /// the address StructureToPtr writes to, and the handle is freed even if marshalling throws.
    /// </summary>
    protected byte[] ToByteArray(TKey value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var bytes = new byte[Marshal.SizeOf(value)];

        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            return bytes;
        }
        finally
        {
            handle.Free();
        }
    }
}

public sealed class StringPerfectHashIgnoreCase<T> : PerfectHashTable<string, T>
{
    /// <summary>
    /// Keys that differ only in ASCII letter case, or only in which non-ASCII chars they hold, hash
    /// alike under every seed, so Build treats them as indistinguishable and throws.
    /// </summary>
    protected override uint HashKey(string key, uint seed)
    {
        ArgumentNullException.ThrowIfNull(key);

        return InternalHashAsciiIgnoreCase(key.AsSpan(), seed);
    }
}
