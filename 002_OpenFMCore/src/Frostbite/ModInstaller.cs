/*
 * Applies a list of mod packages to an installed game by writing a parallel output tree instead of
 * editing the game's own files. Install reads the game layout and refuses mods too far from the
 * game's build. It then indexes every mod's EBX, RES, chunk, legacy-file and added-bundle rows
 * into shared dictionaries, where later mods override earlier ones. PrepareLegacy regenerates
 * launch collectors and queues legacy TocChunks rows, and only then does the walk over every
 * superbundle toc rebuild touched bundles through RebuildBundle and AssembleAddedBundle onto new
 * CAS files, one CasWriter per catalog. The collector patches and toc chunk edits that
 * PrepareLegacy produces must exist before that walk consumes them; rewritten tocs, layout files
 * and mod lists are written last.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using OpenFM.Core.Format;
using OpenFM.Core.LegacyDb;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Holds only static members and constants; all working state of one install lives in locals of
/// Install and is passed down to the helpers, so nothing carries over between calls.
/// </summary>
public sealed class ModInstaller
{
    /// <summary>
    /// Thrown by CheckModVersions before any output is written. It carries the installed build and
    /// every mod outside the allowed drift, so callers can list them without parsing the message.
    /// </summary>
    public sealed class ModVersionException : Exception
    {
        public ModVersionException(uint gameVersion, IReadOnlyList<VersionMismatch> mismatches,
                                   string message) : base(message)
        {
            GameVersion = gameVersion;
            Mismatches = mismatches;
        }
        public uint GameVersion { get; }
        public IReadOnlyList<VersionMismatch> Mismatches { get; }
    }
    /// <summary>
    /// The installed build is the Head of layout.toc, taken from Patch/ when that file exists and
    /// from Data/ otherwise; Install and both version checks read the same file, so they all
    /// compare against the same build.
    /// </summary>
    public static uint GetGameVersion(string gameDir) =>
        LayoutToc.Load(FirstExisting(Path.Combine(gameDir, "Patch", "layout.toc"),
                                     Path.Combine(gameDir, "Data", "layout.toc"))).Head;

    /// Largest distance between a mod's build and the installed game's build that still counts
    /// as the same Title Update; such mods are applied with a note.
    public const uint MaxCompatibleVersionDrift = 300;

    /// <summary>
    /// Both values are written into Mods.json; Patch/mods.json carries its own fixed executor
    /// version 2 instead.
    /// </summary>
    private const int ModExecutorVersion = 5;
    private const int ModExecutorFlags = 2;

    /// <summary>
    /// Computes the absolute difference without going below zero on unsigned values by subtracting
    /// the smaller from the larger, so VersionDrift(1000, 1250) and VersionDrift(1250, 1000) are
    /// both 250.
    /// </summary>
    public static uint VersionDrift(uint a, uint b) => a <= b ? b - a : a - b;

    /// <summary>
    /// One flagged mod: the path exactly as it was passed in, its title from the mod details, and
    /// the build it was made for.
    /// </summary>
    public readonly record struct VersionMismatch(string ModPath, string ModName, uint ModVersion);

    /// Per-mod version findings without applying: the mods built further than
    /// MaxCompatibleVersionDrift from the installed game's build.
    public static IReadOnlyList<VersionMismatch> FindVersionMismatches(
        string gameDir, IReadOnlyList<string> modPaths, ModSource? source = null)
    {
        // A null source falls back to ModSource.Files, the same default Install uses, so a
        // pre-check and the install read mod indexes the same way.
        source ??= ModSource.Files;
        uint gameVersion = GetGameVersion(gameDir);
        var mismatches = new List<VersionMismatch>();
        // Applies the same drift rule as CheckModVersions but only reports: nothing is logged or
        // thrown, and mods within the drift, exact matches included, are left out of the result.
        foreach (string mod in modPaths)
        {
            FifaMod fm = source.ReadIndex(mod);
            if (VersionDrift(fm.GameVersion, gameVersion) > MaxCompatibleVersionDrift)
                mismatches.Add(new VersionMismatch(mod, fm.Details.Title, fm.GameVersion));
        }
        return mismatches;
    }

    /// Version gate: mods built for a different Title Update than the installed game are
    /// refused, unless the gate is explicitly ignored.
    private static void CheckModVersions(string gameDir, IReadOnlyList<string> modPaths, ModSource source,
        bool ignoreVersionGate)
    {
        // Each mod index is read here and read again by Install's collection pass, so the check
        // costs one extra index read per mod.
        uint gameVersion = GetGameVersion(gameDir);
        var bad = new List<VersionMismatch>();
        foreach (string mod in modPaths)
        {
            FifaMod fm = source.ReadIndex(mod);
            uint drift = VersionDrift(fm.GameVersion, gameVersion);
            // Exact matches pass silently, while a drift from 1 up to MaxCompatibleVersionDrift is
            // only logged. For example, game 5000 and mod 4800 give drift 200, which prints a note
            // and continues; mod 4600 gives drift 400 and is refused.
            if (drift == 0) continue;
            if (drift <= MaxCompatibleVersionDrift)
            {
                // a difference within the same Title Update: note it, do not refuse.
                Console.WriteLine($"note: '{fm.Details.Title}' built for {fm.GameVersion}, game is {gameVersion} " +
                    $"(update drift {drift} ≤ {MaxCompatibleVersionDrift} — same Title Update, applying).");
                continue;
            }
            bad.Add(new VersionMismatch(mod, fm.Details.Title, fm.GameVersion));
        }
        // When every mod is within the drift there is nothing to throw.
        if (bad.Count == 0) return;

        // With the gate ignored, the out-of-range mods are still listed, as warnings, and the
        // install goes on with them.
        if (ignoreVersionGate)
        {
            foreach (var m in bad)
                Console.WriteLine($"warning: '{m.ModName}' built for {m.ModVersion}, game is {gameVersion} " +
                    "— cross-TU apply forced by --ignore-version, content may misbehave.");
            return;
        }

        // The message lists one mod per line so it can be shown as it is, while the structured
        // list travels in the exception for callers that need the paths.
        string list = string.Join("\n",
            bad.Select(m => $"  • {m.ModName} — built for {m.ModVersion}, game is {gameVersion}"));
        throw new ModVersionException(gameVersion, bad,
            $"These mods were built for a different FC26 version than the installed game (build {gameVersion}) " +
            $"and cannot be applied — re-export them in FIFA Editor Tool under the current Title Update:\n{list}");
    }

    /// <summary>
    /// Returns counters only; the real result is the file tree under outDir. Mods are applied in
    /// list order, and whenever two mods ship the same key the later one wins, because every index
    /// below is filled by plain assignment.
    /// </summary>
    public static Stats Install(string gameDir, IReadOnlyList<string> modPaths, string outDir,
                                Action<string>? progress = null, ModSource? source = null,
                                bool ignoreVersionGate = false,
                                DbMergeOptions? dbMerge = null)
    {
        // A null merge option set means DbMergeOptions.Default, so the database merge follows its
        // default settings unless the caller says otherwise.
        source ??= ModSource.Files;
        dbMerge ??= DbMergeOptions.Default;
        // Prepares the compression codec from the game directory before any payload below is
        // decompressed or recompressed.
        Oodle.TryLoadFromGame(gameDir);

        // The layout is loaded once and shared by PrepareLegacy and the superbundle walk. catalogs
        // maps each install chunk's persistent index to its catalog name, which every CasPath and
        // CasWriter lookup needs; a repeated index keeps the last name.
        LayoutToc layout = LayoutToc.Load(FirstExisting(Path.Combine(gameDir, "Patch", "layout.toc"),
                                                        Path.Combine(gameDir, "Data", "layout.toc")));
        var catalogs = new Dictionary<uint, string>();
        foreach (InstallChunkInfo c in layout.InstallChunks)
            catalogs[c.PersistentIndex] = c.Name;

        // Runs before any row is collected or any file is written, so a refused mod set leaves the
        // output directory untouched.
        CheckModVersions(gameDir, modPaths, source, ignoreVersionGate);

        // ebxMods: keyed by name. resMods: keyed by ResRid (rows without one by name).
        // chunkMods: keyed by chunk Guid.
        var ebxMods   = new Dictionary<string, (string modPath, EbxEntry e)>(StringComparer.OrdinalIgnoreCase);
        var resMods   = new Dictionary<ulong, (string modPath, ResEntry r)>();
        var resModsByName = new Dictionary<string, (string modPath, ResEntry r)>(StringComparer.OrdinalIgnoreCase);
        var chunkMods = new Dictionary<Guid, (string modPath, ChunkEntry c)>();
        // Legacy VFS-path rows → chunk-collector edits at install time.
        var legacyMods = new Dictionary<ulong, (string modPath, ChunkEntry c)>();
        // Rows flagged IsLegacyAdded are new legacy files rather than replacements. PrepareLegacy
        // appends them to the launch collector only, while legacyMods entries repoint files that
        // collectors already list.
        var legacyAdds = new Dictionary<ulong, (string modPath, ChunkEntry c)>();
        // every mod shipping a given legacy file, in install order
        var legacyProviders = new Dictionary<ulong, List<(string modPath, ChunkEntry c)>>();
        // Chunks carrying a superbundle of their own: new TocChunks rows of that superbundle.
        var tocAddChunks = new Dictionary<Guid, (string modPath, ChunkEntry c)>();
        // launch-collector targets of this mod set
        var collectors = new Dictionary<string, CollectorTarget>(StringComparer.OrdinalIgnoreCase);
        // Lua script mods: merged into the legacy files they edit
        var luaModPaths = new List<(string stem, FifaMod mod)>();
        // Holds payload bytes produced during the install, keyed by chunk Id. Whenever an entry
        // exists, it is written instead of reading the mod's stored payload for that chunk.
        var generatedPayloads = new Dictionary<Guid, byte[]>();

        // Mod-added bundles per superbundle hash: bundle-name hash → bundle name.
        var addedBundlesBySb = new Dictionary<uint, Dictionary<ulong, string>>();

        // Per-bundle member additions parsed from the mods' EBX/RES/chunk rows.
        var bundleMembers = new Dictionary<ulong, BundleMembers>();
        // Mod-added BundleRefTable paths, per base BRT file.
        var brtAdds = new Dictionary<string, Dictionary<string, BrtAddition>>(StringComparer.OrdinalIgnoreCase);
        // Creates the member set for a bundle-name hash on first use. Rows from several mods that
        // name the same bundle therefore all land in one BundleMembers.
        BundleMembers MembersFor(ulong hash)
        {
            if (!bundleMembers.TryGetValue(hash, out BundleMembers? m)) bundleMembers[hash] = m = new BundleMembers();
            return m;
        }

        foreach (string mod in modPaths)
        {
            FifaMod fm = source.ReadIndex(mod);

            // Added-bundle identity under its superbundle. The bundle content is
            // synthesised at install from the EBX/RES/chunks this mod ships for it.
            foreach (AddedBundle ab in fm.AddedBundles)
            {
                // Added bundles are grouped by superbundle hash, so the toc walk can find them by
                // hashing each superbundle's normalized name.
                if (!addedBundlesBySb.TryGetValue(ab.SuperBundleHash, out Dictionary<ulong, string>? sbNames))
                    addedBundlesBySb[ab.SuperBundleHash] = sbNames = new Dictionary<ulong, string>();
                // a mod re-shipping a player's bundle replaces it — drop the members and BRT
                // adds accumulated from earlier mods
                if (ab.Name.StartsWith("content/character/player/", StringComparison.OrdinalIgnoreCase) &&
                    bundleMembers.TryGetValue(ab.NameHash, out BundleMembers? abMem) && !abMem.IsEmpty)
                {
                    // Only EBX whose single added bundle is this one lose their BRT additions; an
                    // asset also placed in other bundles keeps its BundleRefTable entry. The
                    // removal matches by asset name across every base table.
                    foreach (var (eName, eEntry) in abMem.Ebx)
                        if (eEntry.e.Data.AddedBundleHashes.Length == 1)
                            foreach (var dict in brtAdds.Values) dict.Remove(eName);
                    abMem.Clear();
                }
                // The name is stored even when the hash is already present, so the last mod's
                // spelling is the one used for the toc entry.
                sbNames[ab.NameHash] = ab.Name;
            }

            foreach (EbxEntry en in fm.Ebx)
            {
                // Bundle-assignment-only rows only place the asset into bundles;
                // they must not override name-based lookups.
                if (!en.BundleAssignmentOnly) ebxMods[en.Name] = (mod, en);
                // Bundle placement happens even for BundleAssignmentOnly rows. UpsertEbx keeps a
                // member at its first insertion position and takes the newest value.
                foreach (ulong added in en.Data.AddedBundleHashes)
                    MembersFor(added).UpsertEbx(en.Name, (mod, en));

                // Mod-added BundleRefTable location: the BRT named by BrtNameHash gets
                // this asset's bundle ref.
                if (en.BrtNameHash != 0)
                {
                    // A BRT hash that the mod's own map cannot resolve aborts collection with an
                    // error before anything is written.
                    if (!fm.BundleRefTables.TryGetValue(en.BrtNameHash, out string? brtBase))
                        throw new InvalidDataException(
                            $"EBX '{en.Name}': BRT hash 0x{en.BrtNameHash:X8} not in the mod's BundleRefTables map.");
                    if (!brtAdds.TryGetValue(brtBase, out Dictionary<string, BrtAddition>? adds))
                        brtAdds[brtBase] = adds = new Dictionary<string, BrtAddition>(StringComparer.OrdinalIgnoreCase);
                    // Additions are keyed by asset name within each base table, so a later mod
                    // adding the same asset to the same table replaces the earlier addition; a
                    // null BundleRefPath becomes an empty path.
                    adds[en.Name] = new BrtAddition(en.BundleRefPath ?? "", en.ParentBundleRefPath, en.BundleRefOnly);
                }
            }
            foreach (ResEntry r in fm.Res)
            {
                if (!r.BundleAssignmentOnly)
                {
                    // A ResRid of 0 counts as no id. Rows with an id are matched by id in
                    // RebuildBundle first, and only rows without one fall back to matching by
                    // name.
                    if (r.ResRid != 0) resMods[r.ResRid] = (mod, r);
                    else resModsByName[r.Name] = (mod, r);
                }
                foreach (ulong added in r.Data.AddedBundleHashes) MembersFor(added).UpsertRes(r.Name, (mod, r));
            }
            foreach (ChunkEntry ch in fm.Chunks)
            {
                // The continue keeps legacy rows out of chunkMods and bundle members entirely;
                // they are placed through collectors and TocChunks rows instead of the bundle
                // rebuild path.
                if (ch.LegacyFileNameHash != 0)
                {   // legacy VFS-path row → chunk-collector edit (or append)
                    if (((ChunkFlags)ch.Flags).HasFlag(ChunkFlags.IsLegacyAdded)) legacyAdds[ch.LegacyFileNameHash] = (mod, ch);
                    else legacyMods[ch.LegacyFileNameHash] = (mod, ch);
                    if (!legacyProviders.TryGetValue(ch.LegacyFileNameHash, out var prov))
                        legacyProviders[ch.LegacyFileNameHash] = prov = new List<(string, ChunkEntry)>();
                    // legacyProviders keeps every mod that ships the file, in order, while
                    // legacyMods keeps only the last one; the database merge needs the full list.
                    prov.Add((mod, ch));
                    continue;
                }
                if (!ch.BundleAssignmentOnly) chunkMods[ch.Id] = (mod, ch);
                // A nonzero SuperBundleHash also makes the chunk a new TocChunks row of that
                // superbundle, on top of any bundle placement it has.
                if (ch.SuperBundleHash != 0)
                    tocAddChunks[ch.Id] = (mod, ch);
                foreach (ulong added in ch.Data.AddedBundleHashes) MembersFor(added).UpsertChunk(ch.Id, (mod, ch));
            }
            // Collector targets from all mods are merged by key, and the last mod wins.
            foreach (var kv in fm.Collectors) collectors[kv.Key] = kv.Value;
            // Only mods with player or kit Lua content are passed to the Lua merge, each tagged
            // with its file name without extension.
            if (fm.PlayerLua.Count > 0 || fm.PlayerKitLua.Count > 0)
                luaModPaths.Add((Path.GetFileNameWithoutExtension(mod), fm));
        }

        // ---- Lua script mods ---------------------------------------------------
        if (luaModPaths.Count > 0)
        {
            progress?.Invoke("lua scripting");
            // Runs before PrepareLegacy and receives legacyMods and generatedPayloads, so whatever
            // it records there is what the legacy step then writes.
            var (scripts, calls) = LuaMerge.Apply(luaModPaths, legacyMods, generatedPayloads, source);
            if (scripts > 0)
                Console.WriteLine($"lua merged     : {scripts} file(s), {calls} call(s)");
        }

        // Member additions of existing bundles only; mod-added bundles are assembled on their own.
        var addedBundleHashes = new HashSet<ulong>(addedBundlesBySb.Values.SelectMany(d => d.Keys));
        var filteredMembers = new Dictionary<ulong, BundleMembers>();
        foreach (var (b, mem) in bundleMembers)
        {
            if (!addedBundleHashes.Contains(b) && !mem.IsEmpty) filteredMembers[b] = mem;
        }

        // Writers are keyed by catalog name and shared by the legacy step and the bundle walk. A
        // payload written twice to the same catalog is therefore stored once, through the writer's
        // SHA-1 dedup.
        var writers = new Dictionary<string, CasWriter>(StringComparer.OrdinalIgnoreCase);
        int superBundlesTouched = 0, bundlesRebuilt = 0, ebxInj = 0, resInj = 0, chunkInj = 0, grew = 0;
        int legacyMod = 0, legacyAdd = 0, collectorsDone = 0, dbProvidersMerged = 0;
        int bundlesAdded = 0, bundlesAppended = 0, tocChunkEdits = 0, chunkTails = 0;
        // tocChunkUpdates replaces existing TocChunks rows and tocChunkAdds appends new ones. Both
        // are keyed by toc side and normalized superbundle name and are drained as each toc is
        // rewritten.
        var tocChunkUpdates = new Dictionary<(string side, string sb), Dictionary<Guid, TocChunk>>();
        var tocChunkAdds = new Dictionary<(string side, string sb), List<TocChunk>>();
        // Maps a collector EBX name to its manifest chunk and to the old and new data and fixup
        // sizes; RebuildBundle patches those numbers inside the collector EBX.
        var collectorPatches = new Dictionary<string, (Guid manifest, uint dOld, uint fsOld, uint dNew, uint fsNew)>(
            StringComparer.OrdinalIgnoreCase);
        // The finally disposes every CAS writer even when a toc or bundle step throws, so open CAS
        // files are closed; files already written to the output are not removed.
        try
        {
        // The legacy work runs first because its collectorPatches change which bundles count as
        // modded below, and its toc chunk edits must be queued before each toc is rewritten.
        if (legacyMods.Count > 0 || legacyAdds.Count > 0 || tocAddChunks.Count > 0)
        {
            progress?.Invoke("legacy files");
            (legacyMod, legacyAdd, collectorsDone, dbProvidersMerged) = PrepareLegacy(
                gameDir, outDir, layout, catalogs, legacyMods, legacyAdds, tocAddChunks, collectors, writers,
                tocChunkUpdates, tocChunkAdds, collectorPatches, source, generatedPayloads,
                legacyProviders, dbMerge);
        }

        // Visits every superbundle in the layout; for each one the Patch/ toc is handled before
        // the Data/ toc, which the patchedBundleNames check depends on.
        foreach (string sbName in layout.SuperBundles)
        {
            string sbNorm = LayoutToc.NormalizeSuperBundleName(sbName);
            string sbRel = sbNorm.Replace('/', Path.DirectorySeparatorChar);
            bool wrote = false;
            // names of the bundles the Patch/ toc lists, when a Data/ toc exists too
            HashSet<string>? patchedBundleNames = null;
            foreach (string side in new[] { "Patch", "Data" })
            {
                string tocFile = Path.Combine(gameDir, side, "Win32", sbRel + ".toc");
                if (!File.Exists(tocFile)) continue;

                byte[] tocBytes;
                SuperBundleToc toc;
                // An unreadable toc is skipped without a message; any edits queued for it then
                // stay in the dictionaries and trigger the leftover error after the loop.
                try { tocBytes = File.ReadAllBytes(tocFile); toc = SuperBundleToc.Parse(tocBytes, true, true); }
                catch { continue; }

                Dictionary<ulong, string>? bundleNameByOffset = null;

                // Maps toc bundle offsets to bundle names. The map is built once per toc, and only
                // when member matching or the Patch/Data overlap check needs it.
                Dictionary<ulong, string> BundleNames()
                {
                    if (bundleNameByOffset != null) return bundleNameByOffset;
                    bundleNameByOffset = new Dictionary<ulong, string>(toc.Bundles.Count);
                    // The toc stores the offsets of its name and decode tables relative to this
                    // fixed base within the file bytes.
                    const int BundlesBase = 0x22C;
                    if (toc.StringsCompressed && toc.Bundles.Count > 0)
                    {
                        // When the toc's strings are compressed, the name words and the decode
                        // table are read as big-endian values and each bundle's name is decoded
                        // from its NameOffset; otherwise the plain names are used.
                        var names = new uint[toc.NamesLength];
                        for (int i = 0; i < names.Length; i++)
                            names[i] = BinaryPrimitives.ReadUInt32BigEndian(tocBytes.AsSpan(BundlesBase + toc.NamesOffset + 4 * i));
                        var symTab = new int[toc.DecodeTableLength];
                        for (int i = 0; i < symTab.Length; i++)
                            symTab[i] = BinaryPrimitives.ReadInt32BigEndian(tocBytes.AsSpan(BundlesBase + toc.DecodeTableOffset + 4 * i));

                        foreach (var b in toc.Bundles)
                            bundleNameByOffset[b.Offset] = HuffmanNames.Decode(names, symTab, (int)b.NameOffset);
                    }
                    else
                    {
                        foreach (var b in toc.Bundles)
                            if (b.Name != null) bundleNameByOffset[b.Offset] = b.Name;
                    }
                    return bundleNameByOffset;
                }

                // Set only on the Patch/ pass and only when a Data/ toc also exists; the Data/
                // pass then skips every bundle whose name is in this set.
                if (side == "Patch" && File.Exists(Path.Combine(gameDir, "Data", "Win32", sbRel + ".toc")))
                    patchedBundleNames = new HashSet<string>(BundleNames().Values, StringComparer.OrdinalIgnoreCase);

                // Members for THIS superbundle, keyed by toc offset.
                Dictionary<ulong, BundleMembers>? sbMembers = null;
                // Mod members are matched to this toc's bundles by hashing each decoded name,
                // which gives a map from toc offset to member set that the CAS bundle loop looks
                // up.
                if (filteredMembers.Count > 0 && toc.Bundles.Count > 0)
                {
                    foreach (var (off, name) in BundleNames())
                    {
                        if (filteredMembers.TryGetValue(Hashing.BundleNameHash(name), out BundleMembers? mem))
                            (sbMembers ??= new Dictionary<ulong, BundleMembers>())[off] = mem;
                    }
                }

                bool rewrote = false;
                for (int bi = 0; bi < toc.CasBundles.Count; bi++)
                {
                    CasBundleInfo cb = toc.CasBundles[bi];
                    // Bundles whose catalog is unknown or whose CAS file is missing are passed
                    // over unchanged, as are bundles whose region is too small to hold the 4-byte
                    // length prefix.
                    if (!catalogs.TryGetValue(cb.Self.CasCatalog, out string? catalog)) continue;
                    string casPath = CasPath(gameDir, catalog, cb.Self.CasIndex, cb.Self.InPatch);
                    if (!File.Exists(casPath)) continue;
                    if (cb.Self.Size < 8) continue;

                    BundleMeta meta;
                    // The first 4 bytes of the region are a length prefix, so the meta is parsed
                    // from offset+4 with size-4; if parsing fails, the bundle is left as it is.
                    try { meta = BundleMeta.Parse(ReadAt(casPath, (long)(cb.Self.Offset + 4), (int)cb.Self.Size - 4)); }
                    catch { continue; }

                    BundleMembers? mem = null;
                    sbMembers?.TryGetValue(cb.TocOffset, out mem);
                    // A bundle without appended members is rebuilt only if it holds a replaced
                    // EBX, a regenerated collector EBX, a RES matched by id or name, a BRT that
                    // has additions, or a replaced chunk.
                    if (mem is null)
                    {
                        var ebxNames = meta.Ebx.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        bool containsMod = ebxNames.Any(n => ebxMods.ContainsKey(n) || collectorPatches.ContainsKey(n))
                                        || meta.Res.Any(r => resMods.ContainsKey(r.ResRid)
                                                          || resModsByName.ContainsKey(r.Name)
                                                          || brtAdds.ContainsKey(r.Name))
                                        || meta.Chunks.Any(c => chunkMods.ContainsKey(c.Id));
                        if (!containsMod) continue;
                    }

                    // A bundle the Patch/ toc also lists is left as it is in Data/.
                    if (side == "Data" && patchedBundleNames is not null
                        && BundleNames().TryGetValue(cb.TocOffset, out string? sbn)
                        && patchedBundleNames.Contains(sbn))
                    {
                        continue;
                    }

                    // The rebuilt bundle is written through the writer of its own catalog, so
                    // replaced payloads stay on the catalog that the toc row already names.
                    CasWriter target = GetCasTarget(writers, gameDir, outDir, catalog, cb.Self.CasCatalog);
                    var (newBundle, eI, rI, cI, tl) = RebuildBundle(gameDir, catalogs, cb, meta, target,
                        ebxMods, resMods, resModsByName, chunkMods, collectorPatches, brtAdds, mem, source);
                    if (mem != null) bundlesAppended++;
                    ebxInj += eI; resInj += rI; chunkInj += cI; chunkTails += tl;
                    // The toc row is replaced in memory only; the toc is written out below, once
                    // all of its bundles are done.
                    toc.CasBundles[bi] = newBundle;
                    bundlesRebuilt++;
                    rewrote = true;
                }

                // Added-bundle regions for this mod set, written on the superbundle's own toc
                // side (Patch/ when it exists) and on its dominant catalog.
                var addedBundles = new List<FullTocWriter.NewBundle>();
                // Added bundles are written only on the side that owns the superbundle, so they
                // never appear in both the Patch/ and Data/ copies.
                string ownerSide = File.Exists(Path.Combine(gameDir, "Patch", "Win32", sbRel + ".toc")) ? "Patch" : "Data";
                if (side == ownerSide && addedBundlesBySb.TryGetValue(
                        Hashing.SuperBundleHash(sbNorm), out var addedUnderSb) && addedUnderSb.Count > 0)
                {
                    // The catalog for added bundles is chosen by majority. For example, 40 bundles
                    // on catalog A and 3 on catalog B put every added bundle on A; a toc with no
                    // bundles uses its chunk rows instead.
                    uint appendCat = toc.CasBundles.Count > 0
                        ? toc.CasBundles.GroupBy(b => b.Self.CasCatalog)
                                        .OrderByDescending(g => g.Count()).First().Key
                        : toc.Chunks.GroupBy(tc => tc.CatalogId)
                                    .OrderByDescending(g => g.Count()).First().Key;
                    if (!catalogs.TryGetValue(appendCat, out string? appendCatalog))
                        throw new InvalidDataException(
                            $"Superbundle {sbNorm}: cannot resolve catalog 0x{appendCat:X8} for added bundles.");
                    CasWriter appendWriter = GetCasTarget(writers, gameDir, outDir, appendCatalog, appendCat);
                    foreach (var (hash, name) in addedUnderSb)
                    {
                        // An added bundle for which no members were collected is left out of the
                        // toc entirely.
                        if (!bundleMembers.TryGetValue(hash, out BundleMembers? mm) || mm.IsEmpty) continue;
                        var (newBundle, tl) = AssembleAddedBundle(appendCat, appendWriter, mm, source);
                        addedBundles.Add(new FullTocWriter.NewBundle(
                            "win32/" + name.ToLowerInvariant(), newBundle));
                        bundlesAdded++; chunkTails += tl;
                    }
                }

                // TocChunks rows whose payloads this mod set replaces → new CAS locations.
                Dictionary<Guid, TocChunk>? addedTocChunks = null;
                // Existing TocChunks rows whose id a mod replaces get a new location on their own
                // catalog, and Decode and DetailIndex are carried over from the original row.
                foreach (TocChunk ch in toc.Chunks)
                {
                    if (chunkMods.TryGetValue(ch.Id, out var m)
                        && catalogs.TryGetValue(ch.CatalogId, out string? cat))
                    {
                        // The payload is read through a factory, so a chunk already written with
                        // the same SHA-1 is neither read again nor written again.
                        var (casIdx, off, sz) = GetCasTarget(writers, gameDir, outDir, cat, ch.CatalogId)
                            .Write(() => source.ReadPayload(m.modPath, m.c.Data), m.c.Data.Sha1);
                        (addedTocChunks ??= new Dictionary<Guid, TocChunk>())[ch.Id] = new TocChunk
                        {
                            Id = ch.Id, CatalogId = ch.CatalogId, CatalogIndex = (byte)ch.CatalogId,
                            CasIndex = casIdx, Patch = true, DataOffset = off, Size = sz, Decode = ch.Decode, DetailIndex = ch.DetailIndex,
                        };
                        tocChunkEdits++;
                    }
                }

                var key = (side, sbNorm);
                // Edits queued by the legacy step for this side and superbundle are merged with
                // the replacements found here. TryAdd keeps the legacy step's row when both name
                // the same chunk id.
                var manifestUpdates = tocChunkUpdates.TryGetValue(key, out var manifestChunkUpdates);
                var manifestAdds = tocChunkAdds.TryGetValue(key, out var manifestChunkAdds);
                if (addedTocChunks != null)
                {
                    // With no queued updates, the replacements found here are used as the update
                    // set directly.
                    if (!manifestUpdates)
                    {
                        manifestChunkUpdates = addedTocChunks;
                    }
                    else
                    {
                        foreach (var kv in addedTocChunks) manifestChunkUpdates!.TryAdd(kv.Key, kv.Value);
                    }
                    manifestUpdates = true;
                }
                // A toc is written only if something changed: a rebuilt bundle, chunk row edits or
                // added bundles. Untouched tocs are not copied to the output.
                if (rewrote || manifestUpdates || manifestAdds || addedBundles.Count > 0)
                {
                    if (manifestUpdates || manifestAdds)
                    {
                        // ApplyChunkEdits runs before the rewrite. The queued entries are removed
                        // afterwards, so the leftover check below sees only edits that never
                        // reached their toc.
                        ApplyChunkEdits(toc, manifestUpdates ? manifestChunkUpdates : null, manifestAdds ? manifestChunkAdds : null);
                        tocChunkUpdates.Remove(key);
                        tocChunkAdds.Remove(key);
                    }
                    wrote = true;
                    // The rewrite starts from the original bytes and the edited toc model, and
                    // added bundles are passed only when there are any.
                    byte[] newToc = FullTocWriter.Rewrite(tocBytes, toc, true,
                        addedBundles.Count > 0 ? addedBundles : null);
                    string outFile = Path.Combine(outDir, side, "Win32", sbRel + ".toc");
                    Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
                    // SafeReplace removes an existing output file first, so running the install
                    // again over the same outDir overwrites the earlier results.
                    SafeReplace(outFile, newToc);
                }
            }
            // A superbundle counts once even when both of its sides were written.
            if (wrote)
            {
                superBundlesTouched++;
                progress?.Invoke(sbNorm);
            }
        }
        }
        finally { foreach (var w in writers.Values) w.Dispose(); }

        // Any per-superbundle toc edit that didn't land on a SuperBundles entry leaks here.
        if (tocChunkUpdates.Count > 0 || tocChunkAdds.Count > 0)
        {
            // Example: a legacy file whose superbundle has no Patch/ toc queues an add under
            // (Patch, name) that no pass ever consumes, so the install fails here after its CAS
            // files have already been written.
            var leftover = tocChunkUpdates.Keys.Concat(tocChunkAdds.Keys).Distinct()
                .Select(k => $"{k.Item1}/{k.Item2}");
            throw new InvalidOperationException("Legacy toc edits were not applied: " + string.Join(", ", leftover));
        }

        // Counters are read after the writers are disposed; BytesWritten and Indexes are plain
        // properties and stay readable.
        long casTotal = writers.Values.Sum(w => w.BytesWritten);
        // Every CAS file that any writer opened, as a (persistent index, file index) pair, goes
        // into the layered install-chunk list of the Patch/ layout.
        var newCas = writers.Values.SelectMany(w => w.Indexes.Select(i => (w.Pid, i))).ToList();
        WriteLayout(gameDir, outDir, newCas);
        // layout.Head is the same build the mods were checked against, and it is recorded as
        // FsHead.
        WriteModsJson(outDir, layout.Head, modPaths, source);
        return new Stats(superBundlesTouched, bundlesRebuilt, ebxInj, resInj, chunkInj, grew, casTotal,
            legacyMod, legacyAdd, collectorsDone, bundlesAdded, bundlesAppended, tocChunkEdits, chunkTails,
            dbProvidersMerged);
    }


    /// Synthesises one complete CAS region for a mod-added bundle:
    /// members in bundle-meta section order (EBX, RES, CHUNK), each with its
    /// payload written deduped on the target CAS. Returns the bundle and the
    /// number of chunk entries pointing at a streaming tail.
    private static (CasBundleInfo bundle, int tails) AssembleAddedBundle(
        uint catalogId, CasWriter target, BundleMembers mem, ModSource source)
    {
        var meta = new BundleMeta();
        // Meta rows and CAS entries are appended together, so entry n always belongs to the nth
        // member in EBX, RES, chunk order.
        var entries = new List<CasEntry>(mem.Ebx.Count + mem.Res.Count + mem.Chunks.Count);
        int tails = 0;

        // Writes one member payload, reading it only on a dedup miss; the entry carries the
        // catalog id passed in and the file index the writer returned.
        CasEntry Put(string modPath, ResourceData d)
        {
            var (catalog, offset, length) = target.Write(() => source.ReadPayload(modPath, d), d.Sha1);
            return new CasEntry(catalogId, catalog, true, offset, length);
        }

        foreach (var (eName, (modPath, e)) in mem.Ebx)
        {
            meta.Ebx.Add(new BundleEbxEntry
            {
                Name = eName, Sha1 = e.Data.Sha1, OriginalSize = e.Data.OriginalSize,
            });
            entries.Add(Put(modPath, e.Data));
        }
        foreach (var (rName, (modPath, r)) in mem.Res)
        {
            // A RES meta of any length other than 16 bytes is replaced by 16 zero bytes.
            meta.Res.Add(new BundleResEntry
            {
                Name = rName, Sha1 = r.Data.Sha1, OriginalSize = r.Data.OriginalSize,
                ResType = r.ResType,
                ResMeta = r.ResMeta.Length == 16 ? r.ResMeta : new byte[16],
                ResRid = r.ResRid,
            });
            entries.Add(Put(modPath, r.Data));
        }

        // chunks in ascending Guid-byte order
        foreach (var (cId, (modPath, c)) in mem.Chunks
                                               .OrderBy(kv => kv.Key.ToByteArray(), BundleMetaWriter.ByteArrayComparer.Instance).ToList())
        {
            // Chunks are sorted by their Guid byte arrays using BundleMetaWriter's byte-array
            // comparer, not by Guid comparison, and the list is materialised before any payload is
            // written.
            meta.Chunks.Add(new BundleChunkEntry
            {
                Id = cId, Sha1 = c.Data.Sha1,
                LogicalOffset = c.LogicalOffset, LogicalSize = c.LogicalSize,
                H32 = c.H32,
            });
            // A chunk entry may point past a streaming prefix of its payload; WriteChunkEntry
            // counts those cases in tails.
            entries.Add(WriteChunkEntry(catalogId, target, source, modPath, c, ref tails));
        }

        // The region is a 4-byte big-endian meta length followed by the meta, the same form the
        // toc walk parses from offset+4.
        byte[] meta0 = BundleMetaWriter.Write(meta);
        byte[] region = new byte[meta0.Length + 4];
        BinaryPrimitives.WriteUInt32BigEndian(region, (uint)meta0.Length);
        meta0.CopyTo(region.AsSpan(4));
        // The meta is written raw, without dedup, after all of its member payloads.
        var (metaCatalog, metaOff) = target.WriteRaw(region);
        // TocOffset and TocLength are zero because the bundle has no row in the original toc; it
        // reaches the toc through the NewBundle list.
        var bundle = new CasBundleInfo
        {
            Name = null,
            Self = new CasEntry(catalogId, metaCatalog, true, metaOff, (uint)region.Length),
            TocOffset = 0, TocLength = 0,
        };
        bundle.Entries.AddRange(entries);
        return (bundle, tails);
    }

    /// <summary>
    /// Writes one chunk payload. When the chunk starts at a nonzero logical offset, the entry is
    /// pointed at the compressed block that covers that offset instead of at the start of the
    /// payload.
    /// </summary>
    private static CasEntry WriteChunkEntry(uint catalogId, CasWriter target, ModSource source,
        string modPath, ChunkEntry c, ref int tails)
    {
        int tailStart = 0;
        (byte catalog, uint offset, uint length) w;
        if (c.LogicalOffset != 0)
        {
            // Tail starts are cached in the writer per SHA-1, logical offset and size, so a
            // payload shared by several bundles is scanned once; on a miss the payload is read
            // once and reused for the write.
            if (!target.TryGetTailStart(c.Data.Sha1, c.LogicalOffset, c.LogicalSize, out tailStart))
            {
                byte[] payload = source.ReadPayload(modPath, c.Data);
                tailStart = ComputeStreamingTailStart(payload, c.LogicalOffset, c.LogicalSize);
                target.RememberTailStart(c.Data.Sha1, c.LogicalOffset, c.LogicalSize, tailStart);
                w = target.Write(payload, c.Data.Sha1);
            }
            else w = target.Write(() => source.ReadPayload(modPath, c.Data), c.Data.Sha1);
        }
        else w = target.Write(() => source.ReadPayload(modPath, c.Data), c.Data.Sha1);

        // A tail start of 0, or one at or past the written length, keeps the full entry. Example:
        // a payload written at 4096 with length 236 and tail start 108 gives an entry at 4204 with
        // length 128.
        if (tailStart <= 0 || (uint)tailStart >= w.length)
            return new CasEntry(catalogId, w.catalog, true, w.offset, w.length);
        tails++;
        return new CasEntry(catalogId, w.catalog, true, w.offset + (uint)tailStart, w.length - (uint)tailStart);
    }

    /// <summary>
    /// Example: two blocks of 100 and 120 compressed bytes, each 65536 bytes decompressed, with
    /// logicalOffset 65536 and logicalSize 65536. The second block starts at byte 108 and covers
    /// 65536 to 131072, which holds the offset; the total of 131072 reaches the logical end, so 108
    /// is returned.
    /// </summary>
    public static int ComputeStreamingTailStart(ReadOnlySpan<byte> payload, uint logicalOffset, uint logicalSize)
    {
        // Byte offset of the compressed block covering logicalOffset, when the payload's blocks
        // cover the whole logical range and that block is not the first; 0 otherwise.
        if (logicalOffset == 0) return 0;
        try
        {
            long sum = 0;
            long blockCov = -1;
            long blockCov2 = 0;
            int pos = 0;
            while (pos < payload.Length)
            {
                // Each block is an 8-byte header followed by CompressedSize bytes; a truncated
                // header or a block running past the payload makes the whole result 0.
                if (pos + 8 > payload.Length) return 0;
                Decompression.BlockHeader bh = Decompression.ReadBlockHeader(payload[pos..]);
                if (bh.CompressedSize < 0 || pos + 8 + bh.CompressedSize > payload.Length) return 0;
                // Only the first block whose decompressed range contains logicalOffset is
                // recorded, with its byte position and the logical position where it starts.
                if (blockCov < 0 && sum <= logicalOffset &&
                    logicalOffset < sum + bh.DecompressedSize)
                {
                    blockCov = pos;
                    blockCov2 = sum;
                }
                sum += bh.DecompressedSize;
                pos += 8 + bh.CompressedSize;
            }
            long logEnd = (long)logicalOffset + logicalSize;
            // Returns 0 when the blocks end before the logical range, when the covering block is
            // the first one at byte 0, or when the data from that block onwards is shorter than
            // logicalSize.
            if (((long)sum) < logEnd) return 0;
            if (blockCov <= 0) return 0;
            if (sum - blockCov2 < (long)logicalSize) return 0;
            return (int)blockCov;
        }
        catch (Exception)
        {
            // Any failure while reading headers means no tail; no exception reaches the caller.
            return 0;
        }
    }

    /// <summary>
    /// One BundleRefTable addition per asset: the bundle ref path, the parent ref path (null when
    /// none is given, empty for the root), and whether only the bundle ref is added, without an
    /// asset lookup.
    /// </summary>
    private sealed record BrtAddition(string BundleRefPath, string? ParentBundleRefPath, bool BundleRefOnly);

    // Applies a mod set's additions to a BundleRefTable: each path gets a bundle ref under its
    // parent (the explicit parent path, the root ref for an empty one, otherwise the table's
    // highest parent index; wardrobe tables require a parent path), plus an asset lookup
    // unless the row is BundleRefOnly.
    private static void ApplyBrtAdditions(BundleRefTable brt,
        Dictionary<string, BrtAddition> adds)
    {
        // Wardrobe tables are recognised by the _wardrobe_brt name suffix, and they refuse rows
        // without a parent path.
        bool isWardrobe = brt.BrtName.EndsWith("_wardrobe_brt",
            StringComparison.OrdinalIgnoreCase);
        // root ref: the "" path when the table has one
        int rootIdx = brt.TryGetBundleRef("", out var rootRef) ? rootRef.Index : 0;
        foreach (var (path, add) in adds)
        {
            int parentIdx;
            if (add.ParentBundleRefPath == null)
            {
                if (isWardrobe)
                    throw new InvalidDataException(
                        $"BRT '{brt.BrtName}': wardrobe additions need a parent path ('{path}').");
                // With no parent path, the ref is placed under the table's highest existing parent
                // index.
                parentIdx = brt.MaxParentBundleIndex;
            }
            else
                parentIdx = add.ParentBundleRefPath.Length == 0 ? rootIdx
                    : brt.GetOrAddBundleRef(add.ParentBundleRefPath, rootIdx);

            // GetOrAddBundleRef reuses an existing ref for a repeated path, so several assets in
            // the same bundle share one bundle index.
            int bundleIdx = brt.GetOrAddBundleRef(add.BundleRefPath, parentIdx);
            if (add.BundleRefOnly) continue;
            // asset lookup by the bare name, and by the full path where the table keys on both
            int lastSep = path.LastIndexOf('/');
            if (lastSep < 0) lastSep = path.LastIndexOf('\\');
            string name = lastSep >= 0 ? path[(lastSep + 1)..] : path;
            brt.TryAddAssetLookup(Hashing.Fnv1_64(name), bundleIdx, path);
            // Tables keyed on both forms also get the full path's hash pointing at the same bundle
            // index.
            if (brt.AssetLookupUsesPathAndName)
                brt.TryAddAssetLookup(Hashing.Fnv1_64(path), bundleIdx, path);
        }
    }

    // ---- launch-collector regeneration and legacy file placement ----------------
    // Re-assemble each collector's chunk with the modded legacy file(s) repointed to
    // the mods' chunks, append new launch entries, recompress on the game's CAS and
    // retarget the manifest TocChunks row. Every legacy payload is then written as a
    // new TocChunks row of its superbundle.

    private static (int modified, int added, int regenerated, int dbProvidersMerged) PrepareLegacy(
        string gameDir, string outDir, LayoutToc layout, Dictionary<uint, string> catalogs,
        Dictionary<ulong, (string modPath, ChunkEntry c)> legacyMods,
        Dictionary<ulong, (string modPath, ChunkEntry c)> legacyAdds,
        Dictionary<Guid, (string modPath, ChunkEntry c)> tocAddChunks,
        Dictionary<string, CollectorTarget> collectors,
        Dictionary<string, CasWriter> casWriters,
        Dictionary<(string side, string sb), Dictionary<Guid, TocChunk>> tocChunkUpdates,
        Dictionary<(string side, string sb), List<TocChunk>> tocChunkAdds,
        Dictionary<string, (Guid manifest, uint dOld, uint fsOld, uint dNew, uint fsNew)> collectorPatches,
        ModSource source,
        Dictionary<Guid, byte[]> generatedPayloads,
        Dictionary<ulong, List<(string modPath, ChunkEntry c)>>? legacyProviders = null,
        DbMergeOptions? dbMerge = null)
    {
        // ---- db-merge: merge all providers of the game database ----------------
        int dbProvidersMerged = 0;
        // dbMerged makes the database merge run at most once, on the first collector that lists
        // the database file.
        bool dbMerged = false;
        ulong dbHash = Hashing.Fnv1_64(LegacyDbMergeStep.DbPath);
        // The merge needs all of these: merging enabled, at least two mods shipping the database,
        // and a replacement row for it in legacyMods. With a single provider there is nothing to
        // merge.
        bool dbMergeActive = (dbMerge ?? DbMergeOptions.Default).Enabled
            && legacyProviders is not null
            && legacyProviders.TryGetValue(dbHash, out var db)
            && db.Count > 1
            && legacyMods.ContainsKey(dbHash);
        // When merging is disabled and several mods ship the database, the last mod's database is
        // used, and this message names it.
        if (legacyProviders is not null
            && legacyProviders.TryGetValue(dbHash, out var dbp) && dbp.Count > 1)
        {
            if (!(dbMerge ?? DbMergeOptions.Default).Enabled)
                Console.WriteLine($"db-merge: {dbp.Count} mods ship {LegacyDbMergeStep.DbPath}; " +
                    $"merge DISABLED — '{Path.GetFileName(dbp[^1].modPath)}' (last installed) replaces the others.");
        }

        // Maps each superbundle hash to its normalized name, so hashes stored in collector targets
        // and chunk rows can be resolved.
        var sbByHash = new Dictionary<uint, string>();
        foreach (string sb in layout.SuperBundles)
        {
            string norm = LayoutToc.NormalizeSuperBundleName(sb);
            sbByHash[Hashing.SuperBundleHash(norm)] = norm;
        }

        // Cache of parsed TOCs per (side, name).
        var tocCache = new Dictionary<(string side, string name), SuperBundleToc?>();
        // Only tocs that were found are cached; a missing file is checked again on every call.
        SuperBundleToc? LoadToc(string side, string sb)
        {
            if (tocCache.TryGetValue((side, sb), out SuperBundleToc? cached)) return cached;
            string p = Path.Combine(gameDir, side, "Win32", sb.Replace('/', Path.DirectorySeparatorChar) + ".toc");
            if (!File.Exists(p)) return null;
            SuperBundleToc t = SuperBundleToc.Load(p, true, true);
            tocCache[(side, sb)] = t;
            return t;
        }

        // Catalog for new payloads of a superbundle: its install chunk, else the catalog its
        // Patch/ toc uses most.
        uint CatalogForSb(string sbNorm)
        {
            // An install chunk listing the superbundle wins if its catalog is known. Otherwise the
            // majority catalog of the Patch/ toc's chunk rows is used, then that of its bundles,
            // and when neither exists the install fails.
            InstallChunkInfo? ic = layout.InstallChunks.FirstOrDefault(ici =>
                ici.SuperBundles.Any(s => LayoutToc.NormalizeSuperBundleName(s) == sbNorm)
                && catalogs.ContainsKey(ici.PersistentIndex));
            if (ic != null) return ic.PersistentIndex;
            SuperBundleToc patchToc = LoadToc("Patch", sbNorm)
                ?? throw new InvalidDataException("Patch/" + sbNorm + ".toc not found.");
            if (patchToc.Chunks.Count > 0)
                return patchToc.Chunks.GroupBy(tc => tc.CatalogId).OrderByDescending(g => g.Count()).First().Key;
            if (patchToc.CasBundles.Count > 0)
                return patchToc.CasBundles.GroupBy(b => b.Self.CasCatalog).OrderByDescending(g => g.Count()).First().Key;
            throw new InvalidDataException("Superbundle " + sbNorm + ": cannot determine a catalog for new payloads.");
        }

        // Writers come from Install's shared dictionary, so CAS files opened here are also used by
        // the bundle walk and are disposed by Install's finally.
        CasWriter WriterFor(uint catalogId) =>
            GetCasTarget(casWriters, gameDir, outDir, catalogs[catalogId], catalogId);

        // Catalog per superbundle for new payloads: seeded from the manifest chunks of regenerated
        // collectors and otherwise filled by CatalogForSb.
        var catalogBySb = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        int modified = 0, added = 0, regenerated = 0;

        foreach ((string key, CollectorTarget target) in collectors)
        {
            // Collectors whose superbundle is not in this game's layout are ignored.
            if (!sbByHash.TryGetValue(target.SuperBundleHash, out string? sbNorm)) continue;

            string side = target.InPatch ? "Patch" : "Data";
            SuperBundleToc? baseToc = LoadToc(side, sbNorm);
            if (baseToc == null)
                throw new InvalidDataException($"Collector '{key}': {side}/{sbNorm}.toc not found.");
            // The manifest chunk id from the mod is tried first; if this build's toc lacks it, the
            // id is looked up from the game's own collector EBX.
            TocChunk? mc = baseToc.Chunks.FirstOrDefault(tc => tc.Id == target.ManifestChunkId);
            if (mc == null)
            {
                mc = ResolveManifestChunkFromGame(gameDir, layout, catalogs, baseToc, key, LoadToc);
                if (mc != null)
                    Console.WriteLine($"note: collector '{key}': baked manifest chunk {target.ManifestChunkId} " +
                        $"is stale for this game build — re-resolved to {mc.Id} from the game's collector EBX.");
            }
            // A collector that cannot be resolved is skipped with a warning instead of failing the
            // install; its legacy payloads are still written as TocChunks rows below.
            if (mc == null || !catalogs.TryGetValue(mc.CatalogId, out string? cat))
            {
                Console.WriteLine($"warning: collector '{key}': manifest chunk {target.ManifestChunkId} not found " +
                    $"in {side}/{sbNorm}.toc and could not be re-resolved from the game — skipping this " +
                    "collector (its legacy file edits will not apply this run).");
                continue;
            }
            catalogBySb.TryAdd(sbNorm, mc.CatalogId);

            var d = Decompression.DecompressResource(ReadAt(CasPath(gameDir, cat, mc.CasIndex, mc.Patch), mc.DataOffset, (int)mc.Size));
            ChunkCollector col = ChunkCollector.Parse(d);
            // These are the sizes of the unmodified collector: the fixup part is six words plus
            // one per root and per cache index, and the rest is data. Example: 3 roots and 5 cache
            // indices give (6+3+5)*4 = 56 fixup bytes, so a 1000-byte collector has 944 data
            // bytes.
            uint fixupOld = (uint)((6 + col.Roots.Length + col.CacheIndices.Length) * 4);
            uint dataOld = (uint)d.Length - fixupOld;

            // The merge runs before the entries are updated, so the update loop below already sees
            // the merged database's size in legacyMods.
            if (dbMergeActive && !dbMerged && col.TryGetEntry(dbHash, out var dbBaseEntry))
            {
                dbMerged = true;
                dbProvidersMerged = LegacyDbMergeStep.Run(gameDir, catalogs, col, dbBaseEntry, dbHash,
                    baseToc, () => LoadToc("Data", sbNorm), legacyProviders![dbHash], legacyMods, generatedPayloads, source,
                    dbMerge ?? DbMergeOptions.Default);
            }

            int mods = 0;
            foreach ((ulong nh, (string modPath, ChunkEntry c)) in legacyMods)
                if (col.TryGetEntry(nh, out _))
                {
                    // Each listed legacy file is repointed to the mod's chunk from offset 0 with
                    // the mod's logical size; files this collector does not list are left to other
                    // collectors.
                    col.UpdateEntry(nh, c.Id, 0, c.LogicalSize, 0, 0);
                    mods++;
                }
            // New legacy files are appended to this one collector only; no other collector
            // receives additions.
            if (key.Equals("CORE/ChunkFiles/launch/CFC_GM_Launch", StringComparison.OrdinalIgnoreCase))
                foreach (var (id, (modPath, e)) in legacyAdds)
                {
                    col.AddEntry(new ChunkCollector.Entry
                    {
                        NameHash = id, ChunkId = e.Id, Offset = 0, Size = e.LogicalSize,
                        CompressedStartOffset = 0, CompressedEndOffset = 0,
                    });
                    mods++;
                }
            // A collector with nothing to change is not rewritten and stays out of
            // collectorPatches.
            if (mods == 0) continue;

            (byte[] newD, uint newData, uint newFixup) = col.Write();
            // The new collector is recompressed and written on the manifest chunk's catalog, and
            // the SHA-1 of the compressed bytes drives dedup.
            byte[] newCt = Compression.CompressLeviathanFastest(newD);
            var (catIdx, newDataOff, newSize) = WriterFor(mc.CatalogId).Write(newCt, SHA1.HashData(newCt));
            var updKey = (side, sbNorm);
            if (!tocChunkUpdates.TryGetValue(updKey, out var dict))
                tocChunkUpdates[updKey] = dict = new Dictionary<Guid, TocChunk>();
            // The replacement row keeps the manifest chunk's id, Decode and DetailIndex and points
            // at the new CAS location.
            dict[mc.Id] = new TocChunk
            {
                Id = mc.Id, CatalogId = mc.CatalogId, CatalogIndex = (byte)mc.CatalogId, CasIndex = catIdx,
                Patch = true, DataOffset = newDataOff, Size = newSize,
                Decode = mc.Decode, DetailIndex = mc.DetailIndex,
            };
            // The old and new sizes let RebuildBundle find and update the manifest struct inside
            // this collector's EBX.
            collectorPatches[key] = (mc.Id, dataOld, fixupOld, newData, newFixup);
            regenerated++;
        }

        // Legacy payloads (modified, added) and superbundle-owned chunk additions → new
        // TocChunks rows of their superbundle (globals by default).
        uint globalsHash = Hashing.SuperBundleHash("globals");
        // kind tags where a row came from: 0 is a replaced legacy file, 1 an added legacy file, 2
        // a superbundle-owned chunk; only kinds 0 and 1 are counted.
        foreach (var (kind, modPath, c) in legacyMods.Values.Select(v => (0, v.modPath, v.c))
                     .Concat(legacyAdds.Values.Select(v => (1, v.modPath, v.c)))
                     .Concat(tocAddChunks.Values.Select(v => (2, v.modPath, v.c))))
        {
            // Rows without a superbundle hash go to globals, and an unknown hash stops the
            // install.
            uint sbHash = c.SuperBundleHash != 0 ? c.SuperBundleHash : globalsHash;
            if (!sbByHash.TryGetValue(sbHash, out string? sbNorm))
                throw new InvalidDataException($"Legacy file '{c.LegacyFileName}': unknown superbundle hash 0x{sbHash:X8}.");
            if (!catalogBySb.TryGetValue(sbNorm, out uint catalogId))
                catalogBySb[sbNorm] = catalogId = CatalogForSb(sbNorm);

            // Generated bytes, such as the merged database or Lua output, take precedence over the
            // mod's stored payload for the same chunk id.
            var (casIdx, off, size) = generatedPayloads.TryGetValue(c.Id, out byte[]? generated)
                ? WriterFor(catalogId).Write(generated, c.Data.Sha1)
                : WriterFor(catalogId).Write(() => source.ReadPayload(modPath, c.Data), c.Data.Sha1);
            // All new rows are queued for the Patch/ toc of their superbundle with Decode 128 and
            // DetailIndex 0; ApplyChunkEdits assigns the DetailIndex actually written when it
            // inserts them.
            var addKey = ("Patch", sbNorm);
            if (!tocChunkAdds.TryGetValue(addKey, out var list))
                tocChunkAdds[addKey] = list = new List<TocChunk>();
            list.Add(new TocChunk
            {
                Id = c.Id, CatalogId = catalogId, CatalogIndex = (byte)catalogId, CasIndex = casIdx,
                Patch = true, DataOffset = off, Size = size, Decode = 128, DetailIndex = 0,
            });
            if (kind == 1) added++;
            else if (kind == 0) modified++;
        }

        // A merge was wanted, but no regenerated collector listed the database, so no merge took
        // place.
        if (dbMergeActive && !dbMerged)
            Console.WriteLine("warning: db-merge: no regenerated collector manifest indexes data/db/fifa_ng_db.db — " +
                "databases were NOT merged; the last installed mod's DB is used as before.");
        return (modified, added, regenerated, dbProvidersMerged);
    }

    private static TocChunk? ResolveManifestChunkFromGame(string gameDir, LayoutToc layout,
        Dictionary<uint, string> catalogs, SuperBundleToc manifestToc, string ebxName,
        Func<string, string, SuperBundleToc?> loadToc)
    {
        // Only Patch/ tocs are searched, globals first and the rest in layout order.
        var gameSbs = layout.SuperBundles.Select(LayoutToc.NormalizeSuperBundleName)
            .OrderBy(n => n.Equals("globals", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
        foreach (string sb in gameSbs)
        {
            const string side = "Patch";
            SuperBundleToc? toc = loadToc(side, sb);
            if (toc == null) continue;
            foreach (CasBundleInfo b in toc.CasBundles)
            {
                if (!catalogs.TryGetValue(b.Self.CasCatalog, out string? cat)) continue;
                BundleMeta meta;
                try
                {
                    meta = BundleMeta.Parse(ReadAt(CasPath(gameDir, cat, b.Self.CasIndex, b.Self.InPatch),
                        (long)(b.Self.Offset + 4), (int)b.Self.Size - 4));
                }
                catch { continue; }
                // Only the first bundle whose meta lists the collector EBX is examined; any
                // failure from there on returns null instead of trying other bundles.
                int idx = meta.Ebx.FindIndex(e => e.Name.Equals(ebxName, StringComparison.OrdinalIgnoreCase));
                if (idx < 0) continue;

                byte[] ebx;
                try
                {
                    // The EBX's CAS entry has the same index as its meta row, because a bundle's
                    // entries start with the EBX section.
                    CasEntry e = b.Entries[idx];
                    if (!catalogs.TryGetValue(e.CasCatalog, out string? ec)) return null;
                    ebx = Decompression.DecompressResource(ReadAt(CasPath(gameDir, ec, e.CasIndex, e.InPatch), e.Offset, (int)e.Size));
                }
                catch { return null; }

                foreach (TocChunk candidate in manifestToc.Chunks)
                {
                    // A candidate matches when its Guid bytes appear in the EBX followed by two
                    // plausible size words at +16 and +20, the layout PatchCollectorEbx edits; the
                    // first toc chunk that matches is returned.
                    int p = ebx.AsSpan().IndexOf(candidate.Id.ToByteArray());
                    if (p >= 0 && p + 24 <= ebx.Length)
                    {
                        uint f = BinaryPrimitives.ReadUInt32LittleEndian(ebx.AsSpan(p + 16));
                        uint dsz = BinaryPrimitives.ReadUInt32LittleEndian(ebx.AsSpan(p + 20));
                        if (f is >= 8 and <= 8192 && f % 4 == 0 && dsz > 0) return candidate;
                    }
                }
                return null;
            }
        }
        return null;
    }

    private static void ApplyChunkEdits(SuperBundleToc toc,
        Dictionary<Guid, TocChunk>? updates, List<TocChunk>? adds)
    {
        // Updated rows take the new location but keep the toc's own Decode and DetailIndex. Added
        // rows are skipped when their id is already present, and new ones get DetailIndex values
        // after the current maximum.
        if (updates != null)
            for (int i = 0; i < toc.Chunks.Count; i++)
                if (updates.TryGetValue(toc.Chunks[i].Id, out TocChunk? u))
                    toc.Chunks[i] = new TocChunk
                    {
                        Id = u.Id, CatalogId = u.CatalogId, CatalogIndex = u.CatalogIndex,
                        CasIndex = u.CasIndex, Patch = u.Patch, DataOffset = u.DataOffset,
                        Size = u.Size, Decode = toc.Chunks[i].Decode, DetailIndex = toc.Chunks[i].DetailIndex,
                    };
        if (adds != null)
        {
            var have = new HashSet<Guid>(toc.Chunks.Select(ch => ch.Id));
            // Example: existing DetailIndex values up to 41 give the new rows 42, 43 and so on; an
            // empty toc starts at 0.
            int idx = toc.Chunks.Count == 0 ? 0 : toc.Chunks.Max(ch => ch.DetailIndex) + 1;
            foreach (var a in adds)
                if (have.Add(a.Id))
                    toc.Chunks.Add(new TocChunk
                    {
                        Id = a.Id, CatalogId = a.CatalogId, CatalogIndex = a.CatalogIndex,
                        CasIndex = a.CasIndex, Patch = a.Patch, DataOffset = a.DataOffset,
                        Size = a.Size, Decode = a.Decode, DetailIndex = idx++,
                    });
        }
    }

    /// In-place rewrite of a collector EBX's manifest struct: the manifest chunk GUID
    /// (in either byte order) followed by fixupSize at +16 and dataSize at +20.
    static byte[] PatchCollectorEbx(byte[] ebx, Guid manifestId,
        uint oldData, uint oldFixup, uint newData, uint newFixup, string name)
    {
        // Searches for the Guid in both its .NET byte layout and its fully reversed bytes,
        // checking each hit for the old sizes. The first matching hit is patched in a copy that is
        // returned, and the input array is left untouched.
        foreach (byte[] g in new[] { manifestId.ToByteArray(), manifestId.ToByteArray().Reverse().ToArray() })
        {
            for (int from = 0; ; )
            {
                int p = ebx.AsSpan(from).IndexOf(g);
                if (p < 0) break;
                p += from;
                if (p + 24 <= ebx.Length
                    && BinaryPrimitives.ReadUInt32LittleEndian(ebx.AsSpan(p + 16)) == oldFixup
                    && BinaryPrimitives.ReadUInt32LittleEndian(ebx.AsSpan(p + 20)) == oldData)
                {
                    var outBuf = (byte[])ebx.Clone();
                    BinaryPrimitives.WriteUInt32LittleEndian(outBuf.AsSpan(p + 16), newFixup);
                    BinaryPrimitives.WriteUInt32LittleEndian(outBuf.AsSpan(p + 20), newData);
                    return outBuf;
                }
                // A Guid hit without matching sizes moves the search on by one byte.
                from = p + 1;
            }
        }
        // Throws when no occurrence in either byte order carries the old sizes.
        throw new InvalidDataException($"Collector EBX '{name}': Manifest struct (chunk {manifestId}, fixupSize={oldFixup}, dataSize={oldData}) not found.");
    }

    /// <summary>
    /// Builds a new meta region and entry list for an existing bundle. Replaced members get new
    /// payloads written through writer, untouched members keep their original CasEntry, and
    /// appended members follow each section's original members.
    /// </summary>
    private static (CasBundleInfo bundle, int ebxInj, int resInj, int chunkInj, int tails) RebuildBundle(
        string gameDir, Dictionary<uint, string> catalogs, CasBundleInfo cb,
        BundleMeta meta, CasWriter writer,
        Dictionary<string, (string modPath, EbxEntry e)> ebxMods,
        Dictionary<ulong, (string modPath, ResEntry r)> resMods,
        Dictionary<string, (string modPath, ResEntry r)> resModsByName,
        Dictionary<Guid, (string modPath, ChunkEntry c)> chunkMods,
        Dictionary<string, (Guid manifest, uint dOld, uint fsOld, uint dNew, uint fsNew)>? collectorPatches = null,
        Dictionary<string, Dictionary<string, BrtAddition>>? brtPatches = null,
        BundleMembers? append = null,
        ModSource? source = null)
    {
        source ??= ModSource.Files;
        // Entries written here carry the bundle's own catalog id; unchanged entries keep whatever
        // their source entry named.
        uint newCatalog = cb.Self.CasCatalog;
        var entries = new List<CasEntry>();

        int ebxInj = 0, resInj = 0, chunkInj = 0, tails = 0;

        // Unchanged members keep their original CAS location; replaced ones are written to the target CAS.
        void AppendEntry(CasEntry src, byte[]? modNewPayload, byte[]? newSha1)
        {
            // A null payload means the source entry is kept as it is.
            if (modNewPayload is null) { entries.Add(src); return; }
            var (catalog, offset, length) = writer.Write(modNewPayload, newSha1!);
            entries.Add(new CasEntry(newCatalog, catalog, true, offset, length));
        }

        // Entries are consumed in meta order: EBX, RES, then chunks.
        int ei = 0;

        // EBX
        for (int i = 0; i < meta.Ebx.Count; i++)
        {
            byte[]? override_ = null;
            byte[]? newSha = null;
            // EBX are matched by name, and a mod replacement takes precedence over a collector
            // patch for the same name.
            if (ebxMods.TryGetValue(meta.Ebx[i].Name, out var patch))
            {
                override_ = source.ReadPayload(patch.modPath, patch.e.Data);
                newSha = patch.e.Data.Sha1;
                meta.Ebx[i] = new BundleEbxEntry { Name = meta.Ebx[i].Name,
                    Sha1 = patch.e.Data.Sha1, OriginalSize = patch.e.Data.OriginalSize };
                ebxInj++;
            }
            else if (collectorPatches != null && collectorPatches.TryGetValue(meta.Ebx[i].Name, out var cp))
            {
                // regenerated launch collector — same cid, new manifest sizes
                byte[] dUp = Decompression.DecompressResource(ReadEntry(gameDir, catalogs, cb.Entries[ei]));
                // The collector EBX is read from the game's own entry, patched with the new
                // manifest sizes, then recompressed and rehashed, so its SHA-1 and OriginalSize
                // are recomputed here.
                var pe = PatchCollectorEbx(dUp, cp.manifest, cp.dOld, cp.fsOld, cp.dNew, cp.fsNew, meta.Ebx[i].Name);
                override_ = Compression.CompressLeviathanFastest(pe);
                newSha = SHA1.HashData(override_);
                meta.Ebx[i] = new BundleEbxEntry { Name = meta.Ebx[i].Name,
                    Sha1 = newSha, OriginalSize = (uint)pe.Length };
                ebxInj++;
            }
            // ei advances once per original EBX, which keeps cb.Entries aligned with the meta
            // rows.
            AppendEntry(cb.Entries[ei], override_, newSha);
            ei++;
        }
        // Mod-added members of an already-existing bundle: new CAS payloads on the
        // bundle's own catalog + meta rows, appended after the existing members.
        if (append is not null)
        {
            // Appended EBX that the bundle already has are skipped, not replaced; an existing
            // member changes only through ebxMods.
            var have = meta.Ebx.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in append.Ebx)
            {
                var (eName, (modPath, e)) = kv;
                if (!have.Add(eName)) continue;
                meta.Ebx.Add(new BundleEbxEntry
                {
                    Name = eName, Sha1 = e.Data.Sha1, OriginalSize = e.Data.OriginalSize,
                });
                // The default CasEntry is never stored, because the payload is non-null. Appended
                // entries follow the original EBX entries, matching their meta rows at the end of
                // the EBX section.
                AppendEntry(default, source.ReadPayload(modPath, e.Data), e.Data.Sha1);
                ebxInj++;
            }
        }

        // RES
        for (int i = 0; i < meta.Res.Count; i++)
        {
            byte[]? override_ = null;
            byte[]? newSha = null;
            // RES are matched by ResRid first, then by name. The replacement keeps the bundle's
            // ResType and ResRid and takes the mod's ResMeta only when it is 16 bytes long.
            if (resMods.TryGetValue(meta.Res[i].ResRid, out var patch)
                || resModsByName.TryGetValue(meta.Res[i].Name, out patch))
            {
                override_ = source.ReadPayload(patch.modPath, patch.r.Data);
                newSha = patch.r.Data.Sha1;
                var r = patch.r;
                meta.Res[i] = new BundleResEntry { Name = meta.Res[i].Name,
                    Sha1 = r.Data.Sha1, OriginalSize = r.Data.OriginalSize,
                    ResType = meta.Res[i].ResType,
                    ResMeta = r.ResMeta.Length == 16 ? r.ResMeta : meta.Res[i].ResMeta,
                    ResRid = meta.Res[i].ResRid };
                resInj++;
            }
            else if (brtPatches != null && brtPatches.TryGetValue(meta.Res[i].Name, out var adds))
            {
                // a BundleRefTable with mod additions: rewritten from the base table
                var brt = BundleRefTable.Parse(Decompression.DecompressResource(
                    ReadEntry(gameDir, catalogs, cb.Entries[ei])));
                // The base table is read from the bundle's current entry in the game files. A RES
                // replaced through resMods never gets BRT additions, because that branch is
                // checked first.
                ApplyBrtAdditions(brt, adds);
                var (nd, nmf, ndf) = brt.Write();
                override_ = Compression.CompressLeviathanFastest(nd);
                newSha = SHA1.HashData(override_);
                // The new ResMeta holds the two sizes returned by Write as little-endian words at
                // bytes 0 and 4, with the other 8 bytes zero.
                var meta1 = new byte[16];
                BinaryPrimitives.WriteUInt32LittleEndian(meta1, nmf);
                BinaryPrimitives.WriteUInt32LittleEndian(meta1.AsSpan(4), ndf);
                meta.Res[i] = new BundleResEntry { Name = meta.Res[i].Name,
                    Sha1 = newSha, OriginalSize = (uint)nd.Length,
                    ResType = meta.Res[i].ResType, ResMeta = meta1,
                    ResRid = meta.Res[i].ResRid };
                resInj++;
            }
            AppendEntry(cb.Entries[ei], override_, newSha);
            ei++;
        }
        if (append is not null)
        {
            // Same rule as for EBX: an appended RES whose name the bundle already has is ignored.
            var have = meta.Res.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in append.Res)
            {
                var (rName, (modPath, r)) = kv;
                if (!have.Add(rName)) continue;
                meta.Res.Add(new BundleResEntry
                {
                    Name = rName, Sha1 = r.Data.Sha1, OriginalSize = r.Data.OriginalSize,
                    ResType = r.ResType,
                    ResMeta = r.ResMeta.Length == 16 ? r.ResMeta : new byte[16],
                    ResRid = r.ResRid,
                });
                AppendEntry(default, source.ReadPayload(modPath, r.Data), r.Data.Sha1);
                resInj++;
            }
        }

        // CHUNK
        for (int i = 0; i < meta.Chunks.Count; i++)
        {
            byte[]? override_ = null;
            byte[]? newSha = null;
            // Replaced chunks keep their id and take the mod's Sha1 and logical range.
            if (chunkMods.TryGetValue(meta.Chunks[i].Id, out var patch))
            {
                override_ = source.ReadPayload(patch.modPath, patch.c.Data);
                newSha = patch.c.Data.Sha1;
                var c = patch.c;
                meta.Chunks[i] = new BundleChunkEntry { Id = meta.Chunks[i].Id,
                    Sha1 = c.Data.Sha1,
                    LogicalOffset = c.LogicalOffset, LogicalSize = c.LogicalSize };
                chunkInj++;
            }
            AppendEntry(cb.Entries[ei], override_, newSha);
            ei++;
        }
        // New chunks are those whose id the bundle lacks; each one goes through WriteChunkEntry,
        // so streaming tails apply just as they do in added bundles.
        if (append is not null && append.Chunks.Count > 0)
        {
            // chunk rows + entries of mod-added payloads
            var haveChunks = meta.Chunks.Select(c => c.Id).ToHashSet();
            var newOnes = append.Chunks.Where(kv => !haveChunks.Contains(kv.Key)).ToList();
            // When the bundle carries chunk meta, rows for the new chunks are built and appended
            // after the existing rows; without chunk meta, none is added.
            if (newOnes.Count > 0 && meta.ChunkMetaRaw is { Length: > 0 })
            {
                // the bundle's own chunkmeta rows are kept, the new ones appended
                var merged = DbObjectReader.ReadHeaderless(meta.ChunkMetaRaw);
                foreach (var r in DbObjectReader.ReadHeaderless(
                    BundleMetaWriter.BuildChunkMeta(
                        newOnes.Select(kv => (kv.Key, kv.Value.c.H32)).ToList(), false)).Items)
                    merged.Items.Add(r);
                meta.ChunkMetaRaw = DbObjectWriter.WriteNamed(merged, "chunkMeta");
            }
            foreach (var (cId, (modPath, c)) in newOnes)
            {
                meta.Chunks.Add(new BundleChunkEntry
                {
                    Id = cId, Sha1 = c.Data.Sha1,
                    LogicalOffset = c.LogicalOffset, LogicalSize = c.LogicalSize,
                    H32 = c.H32,
                });
                // Unlike the EBX and RES appends, chunk entries go straight into entries, because
                // the chunk section comes last.
                entries.Add(WriteChunkEntry(newCatalog, writer, source, modPath, c, ref tails));
                chunkInj++;
            }
        }

        // Uses the same 4-byte big-endian length prefix as AssembleAddedBundle, written raw after
        // the payloads.
        byte[] newMetaOnDisk = BundleMetaWriter.Write(meta);
        byte[] newMetaContainer = new byte[newMetaOnDisk.Length + 4];
        BinaryPrimitives.WriteUInt32BigEndian(newMetaContainer, (uint)newMetaOnDisk.Length);
        Array.Copy(newMetaOnDisk, 0, newMetaContainer, 4, newMetaOnDisk.Length);
        var (metaCatalog, metaOff) = writer.WriteRaw(newMetaContainer);
        // The name and toc position are copied so the toc row keeps its place; only the meta
        // location and the entries change.
        var newBundle = new CasBundleInfo
        {
            Name = cb.Name,
            Self = new CasEntry(newCatalog, metaCatalog, true, metaOff, (uint)newMetaContainer.Length),
            TocOffset = cb.TocOffset,
            TocLength = cb.TocLength,
        };
        newBundle.Entries.AddRange(entries);
        return (newBundle, ebxInj, resInj, chunkInj, tails);
    }

    // One CAS writer per catalog, created on first use.
    private static CasWriter GetCasTarget(Dictionary<string, CasWriter> writers,
        string gameDir, string outDir, string catalog, uint pid)
    {
        if (writers.TryGetValue(catalog, out var w)) return w;
        // The pid is stored only when the writer is created; later calls for the same catalog name
        // return that writer whatever pid they pass.
        return writers[catalog] = new CasWriter(gameDir, outDir, catalog, pid);
    }

    // First cas_NN.cas index (from 01) not present in the game's Patch/ catalog.
    private static byte NextFreeCasIndex(string gameDir, string catalog)
    {
        // Example: with cas_01 to cas_03 present the result is 4. Only the game's Patch/ folder is
        // checked, not outDir.
        string dir = Path.Combine(gameDir, "Patch", "Win32", catalog.Replace('/', Path.DirectorySeparatorChar));
        byte index = 1;
        while (File.Exists(Path.Combine(dir, $"cas_{index:D2}.cas")))
            index++;
        return index;
    }

    /// <summary>
    /// Appends payloads to new numbered CAS files in the output's Patch/ catalog folder. It opens a
    /// file on the first write and moves to a further free index when a write would pass
    /// MaxCasSize; the 1 GiB cap keeps the uint offsets and lengths it returns in range.
    /// </summary>
    private sealed class CasWriter : IDisposable
    {
        public const long MaxCasSize = 0x40000000; // 1 GiB

        /// <summary>
        /// Persistent index of the catalog, paired with each entry in Indexes for the layout.
        /// </summary>
        public uint Pid { get; }
        /// <summary>
        /// Every file index this writer opened, in opening order.
        /// </summary>
        public List<byte> Indexes { get; } = new();

        public CasWriter(string gameDir, string outDir, string catalog, uint pid)
        {
            _gameDir = gameDir;
            _outDir = outDir;
            _catalog = catalog;
            Pid = pid;
        }

        /// <summary>
        /// Stays null until the first write, so a writer that never writes creates no file.
        /// </summary>
        private FileStream? _fs;
        private byte _index;
        // Dedup: same content → same location.
        private readonly Dictionary<string, (byte catalog, uint offset, uint length)> _dedup = new();
        /// <summary>
        /// Tail starts cached per hex SHA-1 and logical range; WriteChunkEntry fills and reads this
        /// cache.
        /// </summary>
        private readonly Dictionary<(string sha1, uint lo, uint ls), int> _tailStart = new();

        public bool TryGetTailStart(byte[] sha1, uint lo, uint ls, out int tailStart) => _tailStart.TryGetValue((Convert.ToHexString(sha1), lo, ls), out tailStart);
        public void RememberTailStart(byte[] sha1, uint lo, uint ls, int tailStart) => _tailStart[(Convert.ToHexString(sha1), lo, ls)] = tailStart;

        private readonly string _gameDir;
        private readonly string _outDir;
        private readonly string _catalog;

        private FileStream Stream()
        {
            if (_fs is null)
            {
                // The first write picks the lowest index not taken in the game's Patch/ catalog.
                _index = NextFreeCasIndex(_gameDir, _catalog);
                Open();
            }
            return _fs!;
        }

        private void Open()
        {
            string dir = Path.Combine(_outDir, "Patch", "Win32", _catalog.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(dir);
            string outPath = Path.Combine(dir, $"cas_{_index:D2}.cas");
            // A leftover output file with the same index from an earlier run is deleted, after
            // clearing its read-only attribute, so that CreateNew does not fail.
            if (File.Exists(outPath))
            {
                try { File.SetAttributes(outPath, FileAttributes.Normal); } catch { /* ignore */ }
                File.Delete(outPath);
            }
            _fs = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write);
            Indexes.Add(_index);
        }

        public long BytesWritten { get; private set; }

        private void EnsureRoom(long needed)
        {
            FileStream fs = Stream();
            // A payload that ends exactly at MaxCasSize still goes into the current file.
            if (fs.Position + needed <= MaxCasSize)
                return;
            // The full file is closed and the index moves on to the next number not taken in the
            // game's Patch/ catalog; Open then records that index in Indexes.
            fs.Dispose();
            // next free cas_NN.cas in the game's Patch/ catalog
            do { _index++; }
            while (File.Exists(Path.Combine(_gameDir, "Patch", "Win32", _catalog.Replace('/', Path.DirectorySeparatorChar), $"cas_{_index:D2}.cas")));
            Open();
        }

        /// <returns>(casIndex within catalog, absolute offset, length)</returns>
        public (byte catalog, uint offset, uint length) Write(byte[] payload, byte[] sha1)
        {
            string key = Convert.ToHexString(sha1);
            // Dedup is per writer and keyed by hex SHA-1: a second payload with the same hash gets
            // the first location back without being written.
            if (_dedup.TryGetValue(key, out var existing)) return existing;
            EnsureRoom(payload.Length);
            FileStream fs = Stream();
            // The location is taken before writing and after EnsureRoom, which may have switched
            // to a new file.
            var result = (_index, (uint)fs.Position, (uint)payload.Length);
            fs.Write(payload);
            BytesWritten += payload.Length;
            _dedup[key] = result;
            return result;
        }

        public (byte catalog, uint offset, uint length) Write(Func<byte[]> payloadFactory, byte[] sha1)
        {
            string key = Convert.ToHexString(sha1);
            // Checks dedup before calling the factory, so duplicate payloads are never read from
            // the mod.
            return _dedup.TryGetValue(key, out var existing) ? existing : Write(payloadFactory(), sha1);
        }

        /// Raw bytes at the current write position (bundle meta region).
        public (byte catalog, uint offset) WriteRaw(ReadOnlySpan<byte> data)
        {
            // Raw writes are never deduplicated, so each meta region gets its own location.
            EnsureRoom(data.Length);
            FileStream fs = Stream();
            var result = (_index, (uint)fs.Position);
            fs.Write(data);
            BytesWritten += data.Length;
            return result;
        }

        public void Dispose() => _fs?.Dispose();
    }

    // ---- game database merge ------------------------------------------------
    internal static class LegacyDbMergeStep
    {
        /// <summary>
        /// These legacy paths are hashed with Hashing.Fnv1_64 to find the database and its meta
        /// among collector entries.
        /// </summary>
        public const string DbPath = "data/db/fifa_ng_db.db";
        public const string MetaPath = "data/db/fifa_ng_db-meta.xml";

        /// Merges every provider's database onto the vanilla one and replaces the last
        /// installed mod's DB payload with the result. Returns the number of providers merged.
        public static int Run(string gameDir, Dictionary<uint, string> catalogs, ChunkCollector col,
            ChunkCollector.Entry dbBaseEntry, ulong dbNameHash, SuperBundleToc manifestToc,
            Func<SuperBundleToc?> loadDataToc, List<(string modPath, ChunkEntry c)> providers,
            Dictionary<ulong, (string modPath, ChunkEntry c)> legacyMods,
            Dictionary<Guid, byte[]> generatedPayloads, ModSource source, DbMergeOptions options)
        {
            // Every failure inside is caught and reported and 0 is returned; legacyMods and
            // generatedPayloads change only after the merge has succeeded.
            try
            {
                string order = string.Join(" → ", providers.Select(p => Path.GetFileName(p.modPath)));
                Console.WriteLine($"db-merge: {providers.Count} mods ship {DbPath}: {order}");
                // The base is the chunk the collector entry names before any update, read from the
                // manifest toc or else the Data/ toc.
                byte[]? vanilla = ReadLegacyFile(gameDir, catalogs, dbBaseEntry, manifestToc, loadDataToc);
                if (vanilla == null)
                {
                    Console.WriteLine($"warning: db-merge: vanilla chunk {dbBaseEntry.ChunkId} for {DbPath} not found in the game's " +
                        "toc records — databases NOT merged; last installed mod's DB is used.");
                    return 0;
                }

                // The built-in key map is the fallback when the collector has no meta file or the
                // meta cannot be read or parsed.
                DbKeyMap keys = DbKeyMap.BuiltIn;
                if (col.TryGetEntry(Hashing.Fnv1_64(MetaPath), out ChunkCollector.Entry metaEntry))
                {
                    try
                    {
                        byte[]? metaBytes = ReadLegacyFile(gameDir, catalogs, metaEntry, manifestToc, loadDataToc);
                        if (metaBytes != null)
                            keys = DbKeyMap.FromMeta(DbMeta.Parse(XDocument.Parse(Encoding.UTF8.GetString(metaBytes))), "game meta");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("note: db-merge: game meta unreadable (" + ex.Message + ") — using the built-in key map.");
                    }
                }
                Console.WriteLine($"db-merge: primary keys from {keys.Source} ({keys.Count} keyed tables); vanilla DB {vanilla.Length:N0} B.");

                var dbs = new List<(string name, byte[] db)>(providers.Count);
                foreach (var (modPath, c) in providers)
                {
                    // Generated payloads are preferred, so a database that was already rewritten
                    // earlier in the install is merged in its rewritten form.
                    byte[] dbBytes = generatedPayloads.TryGetValue(c.Id, out byte[]? generated)
                        ? Decompression.DecompressResource(generated)
                        : Decompression.DecompressResource(source.ReadPayload(modPath, c.Data));
                    dbs.Add((Path.GetFileName(modPath), dbBytes));
                }

                DbMergeResult result = DbMerge.Merge(vanilla, dbs, keys, options, Console.WriteLine);
                // When nothing changed and the chosen base is the last mod's database, the shipped
                // payload is left as it is.
                if (!result.Changed && result.BaseIndex == dbs.Count - 1)
                {
                    Console.WriteLine("db-merge: nothing to add to the last installed mod's DB — payload left as shipped.");
                    return 0;
                }

                var (lastPath, last) = legacyMods[dbNameHash];
                byte[] packed = Compression.CompressLeviathanFastest(result.Bytes);
                byte[] sha1 = SHA1.HashData(packed);
                // The last mod's row is replaced but keeps its chunk id and flags. The new logical
                // size lets the collector update use the merged length, and the packed bytes go
                // into generatedPayloads under the same id, which PrepareLegacy writes instead of
                // reading the mod.
                legacyMods[dbNameHash] = (lastPath, new ChunkEntry
                {
                    Id = last.Id, Flags = last.Flags, LogicalOffset = last.LogicalOffset,
                    LogicalSize = (uint)result.Bytes.Length, H32 = last.H32,
                    LegacyFileName = last.LegacyFileName, LegacyFileNameHash = last.LegacyFileNameHash,
                    SuperBundleHash = last.SuperBundleHash, BundleAssignmentOnly = last.BundleAssignmentOnly,
                    Data = new ResourceData
                    {
                        Sha1 = sha1, FileOffset = -1, Length = packed.Length,
                        OriginalSize = (uint)result.Bytes.Length, AddedBundleHashes = last.Data.AddedBundleHashes,
                    },
                });
                generatedPayloads[last.Id] = packed;
                Console.WriteLine($"db-merge: merged DB {result.Bytes.Length:N0} B → {packed.Length:N0} B packed, sha1 {Convert.ToHexString(sha1)}, " +
                    $"chunk {last.Id} (base '{result.BaseName}', +{result.RowsAdded} rows, ~{result.RowsUpdated} updated, {result.RowsReplaced} replaced).");
                return result.ProvidersMerged;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"warning: db-merge failed ({ex.GetType().Name}: {ex.Message}) — databases NOT merged; " +
                    "the last installed mod's DB is used as before.");
                return 0;
            }
        }

        /// A legacy file's bytes: its collector entry's chunk (manifest toc first, then the
        /// Data/ toc), decompressed and cut to the entry's range.
        internal static byte[]? ReadLegacyFile(string gameDir, Dictionary<uint, string> catalogs,
            ChunkCollector.Entry entry, SuperBundleToc patchToc, Func<SuperBundleToc?> loadDataToc)
        {
            // The manifest toc is searched first; the Data/ toc is loaded only when the chunk is
            // not found there.
            TocChunk? chunk = patchToc.Chunks.FirstOrDefault(c => c.Id == entry.ChunkId)
                ?? loadDataToc()?.Chunks.FirstOrDefault(c => c.Id == entry.ChunkId);
            if (chunk == null || !catalogs.TryGetValue(chunk.CatalogId, out string? catalog)) return null;
            byte[] d = Decompression.DecompressResource(
                ReadAt(CasPath(gameDir, catalog, chunk.CasIndex, chunk.Patch), chunk.DataOffset, (int)chunk.Size));
            // Cuts only when the entry has a size and covers less than the whole chunk. Example:
            // offset 0, size 100 of a 500-byte chunk returns 100 bytes; offset 0, size 500 returns
            // the whole chunk; offset 450, size 100 returns null.
            if (entry.Size != 0 && (entry.Offset != 0 || entry.Size < d.Length))
            {
                if ((long)entry.Offset + entry.Size > d.Length) return null;
                d = d.AsSpan((int)entry.Offset, (int)entry.Size).ToArray();
            }
            return d;
        }
    }

    // ---- helpers ----------------------------------------------------------

    private sealed class BundleMembers
    {
        /// <summary>
        /// Ordered member lists with a side index for each kind. An upsert replaces in place, so a
        /// member keeps the position of its first insertion; for example, upserting a, b, then a
        /// again gives [a(new), b].
        /// </summary>
        public List<KeyValuePair<string, (string modPath, EbxEntry e)>> Ebx { get; } = new();
        public List<KeyValuePair<string, (string modPath, ResEntry r)>> Res { get; } = new();
        public List<KeyValuePair<Guid, (string modPath, ChunkEntry c)>> Chunks { get; } = new();
        public bool IsEmpty => Ebx.Count == 0 && Res.Count == 0 && Chunks.Count == 0;

        // Additions: keyed upsert, last added wins.
        public void UpsertEbx(string name, (string, EbxEntry) v)
        { if (_ebxIdx.TryGetValue(name, out int i)) Ebx[i] = new(name, v); else { _ebxIdx[name] = Ebx.Count; Ebx.Add(new(name, v)); } }
        public void UpsertRes(string name, (string, ResEntry) v)
        { if (_resIdx.TryGetValue(name, out int i)) Res[i] = new(name, v); else { _resIdx[name] = Res.Count; Res.Add(new(name, v)); } }
        public void UpsertChunk(Guid id, (string, ChunkEntry) v)
        { if (_chunkIdx.TryGetValue(id, out int i)) Chunks[i] = new(id, v); else { _chunkIdx[id] = Chunks.Count; Chunks.Add(new(id, v)); } }
        /// <summary>
        /// Also resets the side indexes, so later upserts start from fresh positions.
        /// </summary>
        public void Clear()
        { Ebx.Clear(); Res.Clear(); Chunks.Clear(); _ebxIdx.Clear(); _resIdx.Clear(); _chunkIdx.Clear(); }
        private readonly Dictionary<string, int> _ebxIdx = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _resIdx = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, int> _chunkIdx = new();
    }

    /// <summary>
    /// Copies both layout files to the output with execution set to true, and only the Patch/ one
    /// gains the new CAS file entries; a side without layout.toc is skipped.
    /// </summary>
    private static void WriteLayout(string gameDir, string outDir, IReadOnlyCollection<(uint PersistentIndex, byte CasIndex)> newCas)
    {
        foreach (string side in new[] { "Patch", "Data" })
        {
            string src = Path.Combine(gameDir, side, "layout.toc");
            if (!File.Exists(src)) continue;
            var root = DbObjectReader.ReadFile(File.ReadAllBytes(src));
            root.Set("execution", new DbObject { Type = DbObjectType.Bool, Value = true });
            if (side == "Patch" && newCas.Count > 0)
                AddLayeredInstallChunkEntries(root, newCas);
            string path = Path.Combine(outDir, side, "layout.toc");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            SafeReplace(path, TocFileWriter.Write(root));
        }
    }

    /// <summary>
    /// Clears a read-only attribute before deleting, so an earlier output can be overwritten. A
    /// failure to change the attribute is ignored, and the delete then reports any real problem.
    /// </summary>
    private static void SafeReplace(string path, byte[] bytes)
    {
        if (File.Exists(path))
        {
            try { File.SetAttributes(path, FileAttributes.Normal); } catch { /* ignore */ }
            File.Delete(path);
        }
        File.WriteAllBytes(path, bytes);
    }

    private const string LayeredInstallChunkField = "layeredInstallChunkFiles";

    /// Adds a (pid, cas index, file 1) entry for every new CAS file to the layout's
    /// layered install-chunk blob (8 bytes each: ushort catalog, uint pid, ushort file),
    /// skipping existing ones, and keeps the entries sorted by file, pid, catalog.
    private static void AddLayeredInstallChunkEntries(
        DbObject root,
        IReadOnlyCollection<(uint pid, byte casIndex)> newCas)
    {
        // A missing field counts as an empty list, and trailing bytes shorter than a full 8-byte
        // record are dropped.
        byte[] blob = root.Get(LayeredInstallChunkField)?.AsBlob ?? Array.Empty<byte>();
        var items = new List<(uint pid, ushort cat, ushort file)>(blob.Length / 8 + newCas.Count);
        for (int i = 0; i + 8 <= blob.Length; i += 8)
        {
            ushort cat = BinaryPrimitives.ReadUInt16LittleEndian(blob.AsSpan(i));
            uint pid = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(i + 2));
            ushort file = BinaryPrimitives.ReadUInt16LittleEndian(blob.AsSpan(i + 6));
            items.Add((pid, cat, file));
        }
        foreach (var (pid, casIndex) in newCas)
        {
            // Each new CAS file is stored with file 1 and its CAS index in the catalog field, and
            // an identical triple is not added twice.
            bool dup = items.Any(e => e.pid == pid && e.cat == casIndex && e.file == 1);
            if (!dup) items.Add((pid, casIndex, 1));
        }
        // Example: (file 1, pid 7, cat 3) sorts before (file 1, pid 7, cat 4) and after (file 1,
        // pid 2, cat 9).
        items.Sort((a, b) =>
        {
            int r = a.file.CompareTo(b.file);
            if (r != 0) return r;
            r = a.pid.CompareTo(b.pid);
            return r == 0 ? a.cat.CompareTo(b.cat) : r;
        });
        byte[] outBlob = new byte[items.Count * 8];
        for (int i = 0; i < items.Count; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(outBlob.AsSpan(i * 8), items[i].cat);
            BinaryPrimitives.WriteUInt32LittleEndian(outBlob.AsSpan(i * 8 + 2), items[i].pid);
            BinaryPrimitives.WriteUInt16LittleEndian(outBlob.AsSpan(i * 8 + 6), items[i].file);
        }
        root.Set(LayeredInstallChunkField, new DbObject { Type = DbObjectType.Blob, Value = outBlob });
    }

    private static void WriteModsJson(string outDir, uint head, IReadOnlyList<string> modPaths,
                                      ModSource source)
    {
        // ExeChangelist is taken from the first mod with a nonzero HeaderExtraV2 and left out when
        // no mod has one.
        uint changelist = 0;
        var entries = new List<string>(modPaths.Count);
        foreach (string mod in modPaths)
        {
            FifaMod fm = source.ReadIndex(mod);
            if (changelist == 0) changelist = fm.HeaderExtraV2;
            // Names and versions are encoded with JsonSerializer, so quotes and backslashes in
            // them are escaped; the rest of the object is built by hand.
            entries.Add(
                $"{{\"Name\":{JsonSerializer.Serialize(fm.Filename)}," +
                $"\"Version\":{JsonSerializer.Serialize(fm.Details.Version)}}}");
        }
        string list = string.Join(",", entries);
        string changelistField = changelist != 0 ? $"\"ExeChangelist\":{changelist}," : "";
        string json =
            $"{{\"FsHead\":{head},{changelistField}\"ModExecutorVersion\":{ModExecutorVersion}," +
            $"\"Flags\":{ModExecutorFlags},\"Mods\":[{list}]}}";
        SafeReplace(Path.Combine(outDir, "Mods.json"), Encoding.UTF8.GetBytes(json));
        // Patch/mods.json: the reduced form — FsHead, ModExecutorVersion 2 and the mod list.
        string patchJson =
            $"{{\"FsHead\":{head},\"ModExecutorVersion\":2,\"Mods\":[{list}]}}";
        Directory.CreateDirectory(Path.Combine(outDir, "Patch"));
        SafeReplace(Path.Combine(outDir, "Patch", "mods.json"), Encoding.UTF8.GetBytes(patchJson));
    }

    /// <summary>
    /// Returns the entry's stored bytes, still compressed, from the game tree; a catalog id missing
    /// from catalogs throws KeyNotFoundException.
    /// </summary>
    private static byte[] ReadEntry(string gameDir, Dictionary<uint, string> catalogs, CasEntry e)
    {
        string catalog = catalogs[e.CasCatalog];
        return ReadAt(CasPath(gameDir, catalog, e.CasIndex, e.InPatch), e.Offset, (int)e.Size);
    }

    /// <summary>
    /// Example: catalog 'a/b', index 3 and patch true give gameDir/Patch/Win32/a/b/cas_03.cas,
    /// using the platform's separator.
    /// </summary>
    private static string CasPath(string gameDir, string catalog, byte casIndex, bool patch) =>
        Path.Combine(gameDir, patch ? "Patch" : "Data", "Win32",
            catalog.Replace('/', Path.DirectorySeparatorChar), $"cas_{casIndex:D2}.cas");

    /// <summary>
    /// Reads exactly count bytes; ReadExactly throws EndOfStreamException when the file is shorter.
    /// </summary>
    private static byte[] ReadAt(string path, long offset, int count)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Position = offset;
        var buf = new byte[count];
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>
    /// Returns the first path that exists, or null when none does.
    /// </summary>
    private static string FirstExisting(params string[] paths)
        => paths.FirstOrDefault(File.Exists)!;

    /// <summary>
    /// Counters reported by Install. NewCasBytes covers both payloads and meta regions written by
    /// all writers.
    /// </summary>
    public sealed record Stats(int SuperBundlesTouched, int BundlesRebuilt, int EbxInjected,
        int ResInjected, int ChunkInjected, int SkippedGrewBundles, long NewCasBytes,
        int LegacyModified = 0, int LegacyAdded = 0, int CollectorsRegenerated = 0,
        int BundlesAdded = 0, int BundlesAppended = 0, int TocChunksRepointed = 0, int ChunkTails = 0,
        int DbProvidersMerged = 0);
}
