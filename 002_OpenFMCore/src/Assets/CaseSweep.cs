/*
 * Recovers the original letter case of EBX asset names by reading each asset's bytes in parallel
 * until a time budget, an asset cap or cancellation stops it. Every cased name found is fed into a
 * case index. That index and the raw name list are returned, so the names can be written as UTF-8
 * lines and later replayed into a new index without rescanning.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>
/// Outcome of a case sweep. Holding the index separately lets callers report or cache it.
/// </summary>
public sealed class CaseSweepResult
{
    /// <summary>Case index learned from the recovered names.</summary>
    public required NameCasing.CaseIndex Index { get; init; }

    /// <summary>Every recovered cased name.</summary>
    public required IReadOnlyList<string> Names { get; init; }

    /// <summary>EBX assets actually processed before the budget expired (≤ the catalog's EBX count).</summary>
    public int Scanned { get; init; }

    /// <summary>Number of names recovered.</summary>
    public int Recovered { get; init; }

    /// <summary>
    /// Stopwatch time from the start of the scan until after the index has been built, so it
    /// includes the learning step.
    /// </summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>True when the whole EBX catalog was scanned (not cut short by the budget).</summary>
    public bool Complete { get; init; }
}

/// <summary>
/// Sweep over every EBX asset: recover each asset's cased name through
/// <see cref="NameCasing.TryRecoverCase"/> and learn the recovered names into a case index.
/// </summary>
public static class CaseSweep
{
    /// <summary>
    /// Scan up to <paramref name="timeBudget"/> / <paramref name="maxAssets"/> (both optional).
    /// </summary>
    public static CaseSweepResult Sweep(
        AssetCatalog cat, TimeSpan? timeBudget = null, int? maxAssets = null,
        Action<string>? progress = null, CancellationToken ct = default)
    {
        // Called once on the calling thread before any parallel read starts.
        LegacyCatalog.EnsureCodecs(cat.GameDir);
        var ebx = cat.Ebx;
        int n = ebx.Count;
        // maxAssets caps the count by taking the lower indices. For example, 300,000 assets with
        // maxAssets 1,000 scans indices 0 to 999.
        int limit = Math.Min(n, maxAssets ?? int.MaxValue);

        var sw = Stopwatch.StartNew();
        long budgetTicks = timeBudget is { } tb ? tb.Ticks : long.MaxValue;
        // The bag lets workers add names without locking. Its enumeration order is unspecified, so
        // Names is not in catalog order.
        var recovered = new ConcurrentBag<string>();
        int processed = 0;   // shared across threads

        int reported = 0;   // throttled progress marker

        // The thread-local integer and the no-op finalizer exist only to satisfy this overload. No
        // per-thread state is actually kept.
        Parallel.For(0, limit, () => 0, (i, state, _) =>
        {
            // The budget and cancellation are checked before each asset. Stop prevents new
            // iterations from starting, while iterations already running still finish and count.
            if (ct.IsCancellationRequested || sw.Elapsed.Ticks > budgetTicks) { state.Stop(); return 0; }
            var asset = ebx[i];
            try
            {
                string? cased = NameCasing.TryRecoverCase(cat.ReadBytes(asset), asset.Name);
                if (cased != null) recovered.Add(cased);
            }
            catch { /* unparsable asset: nothing to recover, keep sweeping */ }
            // Failed and unrecovered assets are counted too, so Scanned measures work done, not
            // success.
            int done = Interlocked.Increment(ref processed);
            if (progress is not null)
            {
                // Progress is reported once per 25,000 assets. At done = 50,000, m is 2. Exchange
                // returns the old marker, so only the thread that raised it from below 2 prints
                // that report.
                int m = done / 25_000;
                if (m > reported && Interlocked.Exchange(ref reported, m) < m)
                    progress($"case sweep: {done:N0}/{limit:N0} ebx scanned, {recovered.Count:N0} recovered ({sw.Elapsed.TotalSeconds:F0}s)");
            }
            return 0;
        }, static _ => { });

        // Build the case index from the recovered names.
        var names = recovered.ToArray();
        var idx = new NameCasing.CaseIndex();
        foreach (var nm in names) idx.Learn(nm);

        sw.Stop();
        // This compares against the full EBX count, not the cap, so a run limited by maxAssets
        // below the catalog size reports Complete as false.
        bool complete = processed >= n;
        // When the catalog is empty, coverage is shown as 100 to avoid dividing by zero.
        progress?.Invoke(
            $"case sweep: done — {names.Length:N0} recovered from {processed:N0}/{n:N0} ebx " +
            $"({(n > 0 ? 100.0 * processed / n : 100):F1}% coverage, {(complete ? "complete" : "partial")}) " +
            $"in {sw.Elapsed.TotalSeconds:F1}s; index holds {idx.Count:N0} cased prefixes");

        return new CaseSweepResult
        {
            Index = idx,
            Names = names,
            Scanned = processed,
            Recovered = names.Length,
            Elapsed = sw.Elapsed,
            Complete = complete,
        };
    }

    // ---------------------------------------------------------------------------------------
    // Cache: a finished sweep is replayed from plain UTF-8 lines.
    // ---------------------------------------------------------------------------------------

    /// <summary>Persist recovered cased names (one per line, UTF-8).</summary>
    public static void SaveCache(IEnumerable<string> casedNames, string path)
    {
        ArgumentNullException.ThrowIfNull(casedNames);
        ArgumentException.ThrowIfNullOrEmpty(path);
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, in which case nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // UTF-8 is written without a byte order mark, one name per line.
        File.WriteAllLines(path, casedNames, new UTF8Encoding(false));
    }

    /// <summary>Rebuild a <see cref="NameCasing.CaseIndex"/> from a saved cache (replay, no sweep).</summary>
    public static NameCasing.CaseIndex LoadCache(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var idx = new NameCasing.CaseIndex();
        foreach (var line in File.ReadLines(path, Encoding.UTF8))
            if (!string.IsNullOrWhiteSpace(line)) idx.Learn(line.Trim());
        return idx;
    }
}
