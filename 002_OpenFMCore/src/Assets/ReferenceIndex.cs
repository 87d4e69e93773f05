/*
 * Builds a lookup of which catalog assets reference which by reading each EBX file's bytes and
 * pulling two things from one header chunk: the file's own GUID and the list of GUIDs it
 * references. Build scans the files in parallel into a results array with one slot per catalog
 * entry. It stops early when the time budget runs out or after maxAssets entries. A second,
 * single-threaded pass then resolves each referenced GUID to a catalog name. The forward and
 * reverse maps are keyed by name without regard to case, and Outgoing, Incoming and NameOf only
 * read them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace OpenFM.Core.Assets;

/// <summary>
/// A resolved reference between assets. <paramref name="Name"/> is the other end (may be unresolved:
/// shows as <c>&lt;external GUID&gt;</c>).
/// </summary>
public sealed record AssetRef(string Name, Guid FileGuid);

/// <summary>
/// Whole-catalog reference index built from the EFIX chunk of each EBX: the file's own GUID and the
/// GUIDs it references, read straight from the header, no payload decode needed. One full-file read
/// per EBX, run in parallel.
/// </summary>
public sealed class ReferenceIndex
{
    public int EbxTotal { get; }
    public int Scanned { get; }
    public int Failed { get; }
    public TimeSpan Elapsed { get; }
    /// <summary>
    /// False when the scan was cut short, because files never reached count as neither scanned nor
    /// failed; with 1,000 EBX and maxAssets 400, Scanned + Failed is at most 400.
    /// </summary>
    public bool Complete => Scanned + Failed >= EbxTotal;

    private readonly Dictionary<string, AssetRef[]> _outgoing;
    private readonly Dictionary<string, AssetRef[]> _incoming;
    private readonly Dictionary<Guid, string> _nameByGuid;

    private ReferenceIndex(Dictionary<string, AssetRef[]> outgoing, Dictionary<string, AssetRef[]> incoming,
        Dictionary<Guid, string> nameByGuid, int ebxTotal, int scanned, int failed, TimeSpan elapsed)
    {
        _outgoing = outgoing; _incoming = incoming; _nameByGuid = nameByGuid;
        EbxTotal = ebxTotal; Scanned = scanned; Failed = failed; Elapsed = elapsed;
    }

    /// <summary>What <paramref name="asset"/> references (empty when nothing is indexed under that name).</summary>
    public IReadOnlyList<AssetRef> Outgoing(string asset) => _outgoing.TryGetValue(asset, out var l) ? l : Empty;

    /// <summary>Assets that reference <paramref name="asset"/>.</summary>
    public IReadOnlyList<AssetRef> Incoming(string asset) => _incoming.TryGetValue(asset, out var l) ? l : Empty;

    /// <summary>Catalog name a file-GUID resolves to, or null when no EBX in the catalog has it.</summary>
    public string NameOf(Guid fileGuid) => _nameByGuid.GetValueOrDefault(fileGuid);

    /// <param name="timeBudget">Stop scanning when exceeded.</param>
    public static ReferenceIndex Build(AssetCatalog cat, EbxTypeSdk sdk, Action<string>? progress = null,
        TimeSpan? timeBudget = null, int? maxAssets = null)
    {
        LegacyCatalog.EnsureCodecs(cat.GameDir);
        var ebx = cat.Ebx;
        int n = ebx.Count;
        int limit = Math.Min(n, maxAssets ?? int.MaxValue);
        var sw = Stopwatch.StartNew();
        long budgetTicks = timeBudget?.Ticks ?? long.MaxValue;

        // Sized for the whole catalog so each slot is written by exactly one iteration without
        // locking; a null slot marks a file that was not reached, threw, or did not parse.
        var results = new (Guid FileGuid, Guid[] Imports)?[n];
        int scanned = 0, failed = 0, reported = 0;
        Parallel.For(0, limit,
            () => 0,
            (i, state, _) =>
            {
                // Checked before each file: once over budget, Stop keeps further iterations from
                // starting, while those already running finish their file.
                if (sw.Elapsed.Ticks > budgetTicks) { state.Stop(); return 0; }
                try
                {
                    // Any exception from reading or parsing counts as a failure instead of
                    // aborting the whole scan.
                    var b = cat.ReadBytes(ebx[i]);
                    if (TryParseEfixHeader(b, out var fileGuid, out var imports))
                    {
                        results[i] = (fileGuid, imports);
                        Interlocked.Increment(ref scanned);
                    }
                    else
                    {
                        Interlocked.Increment(ref failed);
                    }
                }
                catch { Interlocked.Increment(ref failed); }

                if (progress is not null)
                {
                    int done = scanned + failed;
                    int bucket = done / 25_000;
                    // Reports about once per 25,000 files: at done = 50,000 the bucket is 2, and
                    // only the thread whose Exchange returns an older value below 2 prints, so
                    // threads crossing the same boundary together report once.
                    if (bucket > reported && Interlocked.Exchange(ref reported, bucket) < bucket)
                        progress($"reference index: {done:N0}/{limit:N0} ebx scanned ({sw.Elapsed.TotalSeconds:F0}s)");
                }
                return 0;
            },
            _ => { });

        // GUID → catalog name over every EBX that parsed.
        var nameByGuid = new Dictionary<Guid, string>(scanned);
        // Walks the array in catalog order, so when two files share a GUID the earlier entry keeps
        // the name; empty GUIDs are never mapped.
        for (int i = 0; i < n; i++)
            if (results[i] is { Item1: var g } && g != Guid.Empty)
                nameByGuid.TryAdd(g, ebx[i].Name);

        // Outgoing: resolved where we can name the target; unresolved targets keep the GUID.
        var outgoing = new Dictionary<string, AssetRef[]>(scanned, StringComparer.OrdinalIgnoreCase);
        var incoming = new Dictionary<string, List<AssetRef>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < n; i++)
        {
            // Skips files that were not scanned, failed, or import nothing; they get no outgoing
            // entry, so Outgoing returns the empty list for them.
            if (results[i] is not var (fileGuid, imports) || imports.Length == 0) continue;
            string name = ebx[i].Name;
            var refs = new AssetRef[imports.Length];
            for (int k = 0; k < imports.Length; k++)
            {
                var target = imports[k];
                string? tn = nameByGuid.GetValueOrDefault(target);
                // Targets with no catalog name still appear in the outgoing list, labelled with
                // their GUID, but never get an incoming entry.
                refs[k] = new AssetRef(tn ?? $"<external {target}>", target);
                if (tn is not null)
                {
                    if (!incoming.TryGetValue(tn, out var l)) incoming[tn] = l = new List<AssetRef>();
                    l.Add(new AssetRef(name, fileGuid));
                }
            }
            // A later file whose name matches without regard to case replaces an earlier file's
            // list.
            outgoing[name] = refs;
        }
        var incomingArr = new Dictionary<string, AssetRef[]>(incoming.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in incoming) incomingArr[k] = v.ToArray();

        sw.Stop();
        var idx = new ReferenceIndex(outgoing, incomingArr, nameByGuid, n, scanned, failed, sw.Elapsed);
        // Coverage is scanned plus failed over the full catalog, e.g. 150 + 10 of 200 gives 80.0%;
        // an empty catalog reports 100.
        progress?.Invoke($"reference index: done — {scanned:N0} scanned, {failed:N0} failed of {n:N0} " +
            $"({(n > 0 ? 100.0 * (scanned + failed) / n : 100):F1}% coverage) in {sw.Elapsed.TotalSeconds:F1}s; " +
            $"{outgoing.Count:N0} assets with outgoing refs, {incomingArr.Count:N0} referenced");
        return idx;
    }

    /// <summary>
    /// Extracts the file GUID and every distinct non-empty reference GUID (32-byte entries) from the
    /// EFIX chunk of a RIFF container. False when the bytes don't parse.
    /// </summary>
    private static bool TryParseEfixHeader(byte[] b, out Guid fileGuid, out Guid[] imports)
    {
        fileGuid = default;
        imports = Array.Empty<Guid>();
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return false;

        int dataOff = -1, dataLen = 0, pos = 12;
        while (pos + 8 <= b.Length)
        {
            uint magic = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(pos));
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + 4));
            int data = pos + 8;
            // Stops at the first chunk whose big-endian tag equals the constant; its length is the
            // declared size clamped to the bytes actually present, so a truncated file gives a
            // shorter chunk instead of reading out of range.
            if (magic == 0x45464958) { dataOff = data; dataLen = (int)Math.Min(size, (uint)Math.Max(0, b.Length - data)); break; }
            long next = data + (long)size;
            // Chunks start on even offsets: data at 20 with size 5 ends at 25, so the next chunk
            // starts at 26.
            if ((next & 1) == 1) next++;
            // Ends the walk when a size would move backwards or past the end, so a corrupt size
            // can neither loop nor overrun.
            if (next <= pos || next > b.Length) break;
            pos = (int)next;
        }
        // At least 20 bytes are needed: 16 for the file GUID plus one 4-byte count.
        if (dataOff < 0 || dataLen < 20) return false;

        int p = dataOff, end = dataOff + dataLen;
        fileGuid = new Guid(b.AsSpan(p, 16)); p += 16;

        // Steps over the counted arrays between the file GUID and the reference list; each call
        // returns false instead of reading past the chunk end.
        if (!SkipCounted(b, ref p, end, 16)) return false;
        if (!SkipCounted(b, ref p, end, 4)) return false;
        p += 4;
        if (!SkipCounted(b, ref p, end, 4)) return false;
        if (!SkipCounted(b, ref p, end, 4)) return false;
        if (!SkipCounted(b, ref p, end, 4)) return false;
        if (p + 4 > end) return false;

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)); p += 4;
        // Rejects counts above the cap, or counts whose 32-byte entries would run past the chunk;
        // the check uses long arithmetic so a huge count cannot overflow.
        if (count > 65536 || p + (long)count * 32 > end) return false;

        if (count == 0) return true;
        var seen = new HashSet<Guid>((int)count);
        var list = new List<Guid>((int)count);
        for (int i = 0; i < count; i++)
        {
            // Only the first 16 bytes of each entry are read as the referenced GUID; empty GUIDs
            // and repeats are dropped and first-seen order is kept.
            var g = new Guid(b.AsSpan(p, 16)); p += 32; // 32-byte entries
            if (g != Guid.Empty && seen.Add(g)) list.Add(g);
        }
        imports = list.ToArray();
        return true;
    }

    /// <summary>
    /// Reads a little-endian count at p and moves p past count × elemSize bytes; p has already
    /// moved past the count when it returns false, but every caller gives up then.
    /// </summary>
    private static bool SkipCounted(byte[] b, ref int p, int end, int elemSize)
    {
        if (p + 4 > end) return false;
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)); p += 4;
        if (count > 4_194_304) return false;
        long advance = p + (long)count * elemSize;
        if (advance > end) return false;
        p = (int)advance;
        return true;
    }

    private static readonly IReadOnlyList<AssetRef> Empty = Array.Empty<AssetRef>();
}
