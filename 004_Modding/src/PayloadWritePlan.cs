/*
 * Gathers index entries whose payloads must be copied, then orders them so that neighbouring
 * entries from one source can be copied as single runs. Add accepts entries only until Complete is
 * called. Complete sorts them by source id and then file offset, and only after that may
 * GetCopyRunEnd walk the sorted list. Entries with no length, at offset 0, or at an offset below
 * -1 are never planned, and an entry whose hash was already seen is dropped, so each SHA-1 is
 * planned once.
 */
using System.Collections.Generic;

namespace Modding;

/// <summary>
/// Stable payload copy plan used whenever the <c>Binary</c> index order can
/// change for performance. Entries are sorted by backing package and file
/// offset, then emitted in order to reconstruct reset-resident payloads.
/// </summary>
internal sealed class PayloadWritePlan
{
    private readonly List<PlannedPayload> _entries;

    /// <summary>
    /// Holds the hashes Add has already seen, for its duplicate check; Complete sets it to null, so
    /// Add must refuse any later call.
    /// </summary>
    private System.Collections.Generic.HashSet<Sdk.Sha1Hash>? _hashes;
    private bool _completed;

    public int Count => _entries.Count;

    public PlannedPayload this[int index] => _entries[index];

    public PayloadWritePlan(int estimatedCount)
    {
        estimatedCount = System.Math.Max(estimatedCount, 0);
        _entries = new List<PlannedPayload>(estimatedCount);
        _hashes = new System.Collections.Generic.HashSet<Sdk.Sha1Hash>(estimatedCount);
    }

    public void Add(CommonIndex entry)
    {
        if (_completed)
            throw new System.InvalidOperationException("The payload plan has already been completed.");

        // Skipped entries never reach the hash set, so a later entry with the same hash and a real
        // length can still be planned.
        if (entry.Length <= 0)
            return;

        // Offset 0 is resident and is preserved automatically by the reset.
        if (entry.FileOffset is -1 or > 0 && _hashes!.Add(entry.Sha1))
            _entries.Add(new PlannedPayload(entry));
    }

    public void Complete()
    {
        if (_completed)
            return;

        _completed = true;
        _hashes = null;
        _entries.Sort(SourceOrderComparer.Instance);
    }

    /// <summary>
    /// Returns the exclusive end of a physically contiguous source run that fits
    /// in one output package without splitting the destination package.
    /// </summary>
    public int GetCopyRunEnd(int startIndex, long casOffset, uint maxCasSize)
    {
        if (!_completed)
            throw new System.InvalidOperationException("The payload plan has not been completed.");

        // The unsigned cast turns a negative index into a huge value, so one comparison rejects
        // both ends of the range.
        if ((uint)startIndex >= (uint)_entries.Count)
            throw new System.ArgumentOutOfRangeException(nameof(startIndex));

        var first = _entries[startIndex];
        // Entries at offset -1 have no source position, so they always form a run of one.
        if (first.FileOffset < 0)
            return startIndex + 1;

        long runLength = first.Length;
        long nextOffset = first.FileOffset + first.Length;
        int index = startIndex + 1;
        while (index < _entries.Count)
        {
            var next = _entries[index];
            // Example: the first entry is at offset 100 with length 50 and the next at 150 with
            // length 30 in the same source, with casOffset 1000 and a maximum of 1200; 1000+50+30
            // is within the limit, so the run grows to 80 bytes, while a next entry at 190 would
            // end the run because of the gap.
            if (next.FileOffset < 0 ||
                next.SourceId != first.SourceId ||
                next.FileOffset != nextOffset ||
                casOffset + runLength + next.Length > maxCasSize)
            {
                break;
            }

            runLength += next.Length;
            nextOffset += next.Length;
            index++;
        }

        return index;
    }

    private sealed class SourceOrderComparer : System.Collections.Generic.IComparer<PlannedPayload>
    {
        public static readonly SourceOrderComparer Instance = new();

        /// <summary>
        /// Entries with an offset sort before -1 entries, and -1 entries compare equal to each
        /// other, so they may end up in any order.
        /// </summary>
        public int Compare(PlannedPayload x, PlannedPayload y)
        {
            bool xHasOffset = x.FileOffset >= 0;
            bool yHasOffset = y.FileOffset >= 0;
            if (xHasOffset != yHasOffset)
                return xHasOffset ? -1 : 1;
            if (!xHasOffset)
                return 0;

            int sourceResult = x.SourceId.CompareTo(y.SourceId);
            return sourceResult == 0 ? x.FileOffset.CompareTo(y.FileOffset) : sourceResult;
        }
    }
}

internal readonly struct PlannedPayload
{
    public readonly long FileOffset;
    public readonly Sdk.Sha1Hash Sha1;
    public readonly int Length;
    public readonly ushort SourceId;

    public PlannedPayload(CommonIndex entry)
    {
        FileOffset = entry.FileOffset;
        Sha1 = entry.Sha1;
        Length = entry.Length;
        SourceId = entry.SourceId;
    }
}
