/*
 * Merges several decrypted packs into one mod source by renaming every mod key with its pack's
 * zero-based index, so equal keys from different packs never collide. The constructor builds one
 * routing table from global key to pack index and original key, along with a priority list in pack
 * order and an install list that walks the packs in reverse. Open decrypts each path, requires a
 * shared game version, and hands the opened sessions to the composite, which disposes them with
 * itself. Any failure while opening disposes the sessions opened so far before the exception is
 * rethrown.
 */
using OpenFM.Core.Crypto;
using OpenFM.Core.Frostbite;

namespace OpenFM.Core.Format;

/// <summary>
/// Read-only merge of several *players'* .ofm packs for one edition — the consumer side of
/// "many .ofm per edition".
///
/// Every mod key of every pack is exposed under a global key ("p{NN}__{modKey}") and served from the
/// session of the pack that owns it; nothing is repacked.
/// </summary>
public sealed class CompositeOfmSession : IDisposable
{
    /// <summary>
    /// Empty when packs are composed in memory without owned sessions, in which case Dispose
    /// releases nothing.
    /// </summary>
    private readonly List<OfmSession> _sessions;   // owned sessions: disposed with the composite
    /// <summary>
    /// Makes a second Dispose call return at once instead of disposing the sessions again.
    /// </summary>
    private bool _disposed;

    /// <summary>One pack's inputs. Constructed by <see cref="Open"/>, or directly by tests / a publish
    /// pipeline that wants to compose mods in memory.</summary>
    public sealed record PackInput(
        string KeyId,
        OfmManifest Manifest,
        IReadOnlyList<string> PriorityOrder,
        IReadOnlyList<string> InstallOrder,
        ModSource Source
    );

    public IReadOnlyList<OfmManifest> Manifests { get; }

    /// <summary>Global mod keys, strongest first — pack 1's mods in their order, then pack 2's, ….</summary>
    public IReadOnlyList<string> PriorityOrder { get; }

    /// <summary>Global mod keys, install order: lowest-priority pack first (its mods installed first),
    /// each pack's own internal install order preserved.</summary>
    public IReadOnlyList<string> InstallOrder { get; }

    public ModSource Source { get; }

    /// <summary>Identity of each input pack, in priority order.</summary>
    public IReadOnlyList<PackMarker> PackMarkers { get; }

    /// <summary>One pack's identity: which publish key protects it, the pack's own release version and
    /// its mods in priority order.</summary>
    public sealed record PackMarker(string KeyId, string PackVersion, IReadOnlyList<string> Mods);

    public CompositeOfmSession(IReadOnlyList<PackInput> packs, List<OfmSession>? owned = null)
    {
        ArgumentNullException.ThrowIfNull(packs);
        if (packs.Count == 0) throw new ArgumentException("At least one pack is required.", nameof(packs));

        // The caller's list is kept by reference, not copied, so passing it hands disposal of
        // those sessions to this instance.
        _sessions = owned ?? new List<OfmSession>();
        Manifests = packs.Select(p => p.Manifest).ToList();

        // Pack index is zero-based and padded to two digits: key "kits" in the second pack becomes
        // "p01__kits", and from the 101st pack the index simply grows to three digits.
        static string Global(int pack, string orig) => $"p{pack:D2}__{orig}";

        // Filled from both order lists, so a key that appears in only one of them still routes to
        // its pack.
        var route = new Dictionary<string, (int, string)>(StringComparer.Ordinal);

        var priority = new List<string>();
        for (int pack = 0; pack < packs.Count; pack++)
        {
            foreach (string key in packs[pack].PriorityOrder)
            {
                string global = Global(pack, key);
                priority.Add(global);
                route[global] = (pack, key);
            }
        }
        PriorityOrder = priority;

        var install = new List<string>();
        // Packs are walked last to first: with packs A and B, B's mods come before A's, while each
        // pack's own install order is kept.
        for (int pack = packs.Count - 1; pack >= 0; pack--)
        {
            foreach (string key in packs[pack].InstallOrder)
            {
                string global = Global(pack, key);
                install.Add(global);
                // TryAdd keeps the entry set during the priority pass and only adds keys that
                // appear in this pack's install order alone.
                route.TryAdd(global, (pack, key));
            }
        }
        InstallOrder = install;

        // Each marker takes its own copy of the pack's priority list through ToList.
        PackMarkers = packs
            .Select(p => new PackMarker(p.KeyId, p.Manifest.Version, p.PriorityOrder.ToList()))
            .ToList();
        // The per-pack source list stays in pack order, so the index stored in the route selects
        // the owning pack's source.
        Source = new CompositeSource(route, packs.Select(p => p.Source).ToList());
    }

    /// <summary>
    /// All packs must be built against the SAME FC26 title update: a mod bakes absolute table offsets
    /// and compiled ResourceIndex entries, so aiming one second pack at a different TU is
    /// write-the-wrong-bytes. Packs with unknown build metadata (<c>GameVersion == 0</c>) are exempt.
    /// </summary>
    public static void EnsureSameGameVersion(IReadOnlyList<PackInput> packs)
    {
        // Zero means no version seen yet. For versions 0, 7, 7, 9, the 0 is skipped, 7 is
        // recorded, the second 7 passes and 9 throws; an empty or all-zero list passes.
        uint seen = 0;
        string seenTu = "";
        foreach (PackInput p in packs)
        {
            uint v = p.Manifest.GameVersion;
            if (v == 0) continue;
            if (seen == 0) { seen = v; seenTu = p.Manifest.GameTU; }
            else if (v != seen)
                throw new InvalidOperationException(
                    $"Mod set mixes different game versions ({seenTu} vs {p.Manifest.GameTU}). " +
                    $"All mods must be built for the same FC26 Title Update.");
        }
    }

    /// <summary>
    /// Open + decrypt every pack and compose them. <paramref name="ofmPaths"/> is ordered by the CALLER;
    /// this type takes the order as given. The path's own <see cref="OfmContainer.ReadKeyId"/>
    /// selects each pack's publish key. The game versions of all packs are checked with
    /// <see cref="EnsureSameGameVersion"/>.
    /// </summary>
    public static CompositeOfmSession Open(IReadOnlyList<string> ofmPaths, IOfmKeyProvider keyProvider)
    {
        ArgumentNullException.ThrowIfNull(ofmPaths);
        ArgumentNullException.ThrowIfNull(keyProvider);
        if (ofmPaths.Count == 0) throw new ArgumentException("No .ofm paths given.", nameof(ofmPaths));

        var sessions = new List<OfmSession>(ofmPaths.Count);
        try
        {
            var inputs = new List<PackInput>(ofmPaths.Count);
            foreach (string path in ofmPaths)
            {
                // Added to the list right after opening so the catch block can dispose it if a
                // later pack fails.
                var s = OfmSession.Open(path, keyProvider);
                sessions.Add(s);
                // The key id is read from the file again by path, separately from the session that
                // was just opened.
                inputs.Add(new PackInput(OfmContainer.ReadKeyId(path),
                    s.Manifest, s.PriorityOrder, s.InstallOrder, s.Source));
            }
            EnsureSameGameVersion(inputs);
            // On success the composite takes ownership of every session and the catch block is no
            // longer involved.
            return new CompositeOfmSession(inputs, sessions);
        }
        catch
        {
            // This also covers a failed version check, which disposes every opened pack before the
            // original exception is rethrown.
            foreach (OfmSession s in sessions) s.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (OfmSession s in _sessions) s.Dispose();
    }

    // ----------------------------------------------------------------------------------------

    /// <summary>Serves global keys ("p{NN}__{modKey}") from the owning pack's session.</summary>
    private sealed class CompositeSource : ModSource
    {
        private readonly IReadOnlyDictionary<string, (int Pack, string Orig)> _route;
        private readonly IReadOnlyList<ModSource> _sources;

        public CompositeSource(IReadOnlyDictionary<string, (int, string)> route,
            IReadOnlyList<ModSource> sources)
        { _route = route; _sources = sources; }

        /// <summary>
        /// Only keys built by this composite are in the route; any other key makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public override Stream OpenContainer(string key)
        {
            (int pack, string orig) = _route[key];
            return _sources[pack].OpenContainer(orig);
        }
        /// <summary>
        /// Resolves the global key the same way and asks the owning pack's source for the index
        /// under its original key.
        /// </summary>
        public override FifaMod ReadIndex(string key)
        {
            (int pack, string orig) = _route[key];
            return _sources[pack].ReadIndex(orig);
        }
        /// <summary>
        /// Routing as above; the ResourceData is passed through unchanged to the owning pack's
        /// source.
        /// </summary>
        public override byte[]? ReadPayload(string key, ResourceData data)
        {
            (int pack, string orig) = _route[key];
            return _sources[pack].ReadPayload(orig, data);
        }
    }
}
