/*
 * Rebuilds the header of each bundle that has a container table with
 * CasBundleWriter.WriteSubHeader and splices the changed ones into a copy of the original TOC
 * bytes. A header that matches disk is skipped, and one no longer than its slot overwrites it. A
 * longer one goes to a buffer that is joined to the end afterwards. Either way, the matching
 * bundle record gets the new offset and length.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Splices <see cref="CasBundleWriter.WriteSubHeader"/>'s freshly written bundle headers into an original
/// SuperBundle.toc - the counterpart to <see cref="SuperBundleToc"/>'s read-only parse. Only the bundles
/// whose recomputed header differs from what's on disk are touched. A header that fits is written in
/// place; one that is too big is appended at the end, with the bundle record's offset/length repointed
/// to the new location.
/// </summary>
public static class SuperBundleTocWriter
{
    public sealed class Result
    {
        /// <summary>
        /// Patched and Appended count the rewritten bundles by where they went.
        /// </summary>
        public required byte[] Bytes { get; init; }
        public int Patched { get; init; }
        public int Appended { get; init; }
        public List<string> SizeChanged { get; } = [];
    }

    // NameOffset(4) + LengthAndFlags(4) + Offset(8) - matches SuperBundleToc.Parse's bundle-record reads.
    private const int RecordSize = 16;

    public static Result Rewrite(byte[] original, SuperBundleToc toc, bool zeroXorKey = false)
    {
        // Works on a clone, so the caller's array is left as it was; appended headers are kept
        // apart so the offsets computed for them stay valid until the final join.
        var patched = (byte[])original.Clone();
        var appended = new List<byte>();
        int patchedCount = 0, appendedCount = 0;

        foreach (var bundle in toc.CasBundles)
        {
            byte[] replacement = CasBundleWriter.WriteSubHeader(bundle);
            int destOffset = TocHeader.Size + (int)bundle.TocOffset;
            int originalSize = (int)bundle.TocLength;

            if (replacement.Length == originalSize
                && destOffset + originalSize <= original.Length
                && replacement.AsSpan().SequenceEqual(original.AsSpan(destOffset, originalSize)))
                continue;

            ulong newOffset;
            if (replacement.Length <= originalSize && destOffset + originalSize <= patched.Length)
            {
                var slot = patched.AsSpan(destOffset, originalSize);
                // The whole old slot is cleared first, so a shorter header leaves zeros after it
                // rather than old bytes.
                slot.Clear();
                replacement.CopyTo(patched.AsSpan(destOffset));
                newOffset = bundle.TocOffset;
                patchedCount++;
            }
            else
            {
                // Offsets count from the end of the header: with a 10000-byte TOC and 300 bytes
                // already appended, the next header lands at 10300 - 556 = 9744.
                newOffset = (ulong)(patched.Length + appended.Count - TocHeader.Size);
                appended.AddRange(replacement);
                appendedCount++;
            }

            // Runs for in-place writes too, so the record's length shrinks to the new header size.
            RepointBundleRecord(patched, toc, bundle.TocOffset, newOffset, (uint)replacement.Length);
        }

        // Zeroes the XOR key region of the header (0x108 up to 0x229).
        if (zeroXorKey)
        {
            for (int i = 0x108; i < 0x229 && i < patched.Length; i++)
                patched[i] = 0;
        }

        byte[] bytes = appended.Count == 0
            ? patched
            : [.. patched, .. appended];

        return new Result { Bytes = bytes, Patched = patchedCount, Appended = appendedCount };
    }

    private static void RepointBundleRecord(byte[] toc, SuperBundleToc sb, ulong oldOffset, ulong newOffset, uint newLength)
    {
        int recordBase = TocHeader.Size + sb.BundleRecordsOffset;
        for (int i = 0; i < sb.BundleCount; i++)
        {
            int recordPos = recordBase + i * RecordSize;
            if (recordPos + RecordSize > toc.Length)
                break;
            ulong recordOffset = BinaryPrimitives.ReadUInt64BigEndian(toc.AsSpan(recordPos + 8));
            if (recordOffset != oldOffset)
                continue;
            uint currentLengthAndFlags = BinaryPrimitives.ReadUInt32BigEndian(toc.AsSpan(recordPos + 4));
            // Only the first record whose offset equals the old one is changed; the top two flag
            // bits are kept and the new length is masked to 30 bits.
            BinaryPrimitives.WriteUInt32BigEndian(toc.AsSpan(recordPos + 4), (newLength & 0x3FFF_FFFFu) | (currentLengthAndFlags & 0xC000_0000u));
            BinaryPrimitives.WriteUInt64BigEndian(toc.AsSpan(recordPos + 8), newOffset);
            return;
        }
    }
}
