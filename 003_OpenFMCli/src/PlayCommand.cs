/*
 * Runs the play and playset commands. Each one parses its arguments, checks the parent process,
 * gets pack keys and launch tokens from stdin or from an engine grant, opens the encrypted pack or
 * packs, installs them into a data folder under the game directory, and starts the game. Keys
 * collect in one dictionary that becomes the key provider, and that dictionary is wiped once the
 * sessions are open. A finished install is stamped first with an integrity manifest and then with
 * a JSON marker. The marker holds the schema, key id, pack version, pack fingerprint, game head
 * and exe changelist. A later launch skips the install only when every stamp still matches and the
 * sampled files are unchanged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OpenFM.Core;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Core.LegacyDb;

namespace OpenFM.Cli;

/// <summary>`openfm play` — the mod launcher's backend. Pack keys travel over STDIN (one `id=hex` per
/// line), never argv. Resumable, integrity-checked install, then launch.</summary>
public static class PlayCommand
{
    /// <summary>
    /// Stored in every marker. Raising this value makes every existing marker mismatch, so every
    /// install rebuilds on its next launch.
    /// </summary>
    const int InstallSchemaVersion = 29;

    /// <summary>
    /// Single-pack install stamp, saved as JSON and compared field by field by IsUpToDate. Mods
    /// holds install-order file names and is compared in order. ExeChangelist defaults to 0, so a
    /// stored marker without it reads back as 0 and cannot match a known exe.
    /// </summary>
    sealed record Marker(
        int InstallSchema, string KeyId, string PackVersion, uint FsHead, List<string> Mods,
        string PackFingerprint, uint ExeChangelist = 0);
    /// <summary>
    /// One output file as WriteIntegrity records it: the path relative to the data folder with
    /// forward slashes, the size, the UTC write time in ticks, and the sampled hash from
    /// SampleSha256.
    /// </summary>
    sealed record IntegrityEntry(string Path, long Length, long LastWriteUtcTicks, string SampleSha256);

    /// <summary>
    /// Version is written as 2, and ValidateIntegrity rejects any other value or an empty file
    /// list.
    /// </summary>
    sealed record IntegrityManifest(int Version, List<IntegrityEntry> Files);

    /// <summary>
    /// Set install stamp. Packs holds one Marker per pack in load order, and each carries the same
    /// head and changelist as the set itself.
    /// </summary>
    sealed record SetMarker(int InstallSchema, uint FsHead, List<Marker> Packs, uint ExeChangelist = 0);

    /// <summary>
    /// Thrown when a key has no token that verifies. Run and RunSet both map it to exit code 8.
    /// </summary>
    private sealed class LaunchTokenException(string message) : Exception(message);

    /// <summary>
    /// Lives inside the data folder, but IntegrityFiles leaves it out of the file list it
    /// describes.
    /// </summary>
    const string IntegrityFileName = "openfm_integrity.json";

    /// <summary>
    /// Single-pack flow. Exit codes: 1 for usage or a missing file, 7 for an untrusted parent or a
    /// mod version mismatch, 8 for a rejected token, 9 for a refused grant, 10 for failed pack
    /// preparation, 3 for a pack that cannot be read or opened, 4 for a build that cannot be
    /// verified. Otherwise the result of Launch is returned.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: openfm play <FC26 dir> <pack.ofm> [--data <folder>] [--exe <name>] [--no-db-merge]");
            return 1;
        }
        // args[0] is the command word, so the game directory and pack sit at indices 1 and 2.
        // Options are read from index 3 on, and unrecognised ones are ignored.
        var gameDir = args[1]; var ofmPath = args[2];
        var data = "OpenFM27ModData"; var exe = "FC27.exe"; var noLaunch = false; var ignoreVersion = false; bool noDbMerge = false;
        for (var i = 3; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else if (args[i] == "--exe" && i + 1 < args.Length) exe = args[++i];
            else if (args[i] == "--no-launch") noLaunch = true;
            else if (args[i] == "--ignore-version") ignoreVersion = true;
            else if (args[i] == "--no-db-merge") noDbMerge = true;
        }
        if (!File.Exists(ofmPath)) { Console.Error.WriteLine($"✗ .ofm not found: {ofmPath}"); return 1; }

        // The parent check runs before stdin is read, so an untrusted caller returns 7 before any
        // key line is parsed.
        if (!ParentGate.Trusted(out var gateReason))
        {
            Console.Error.WriteLine($"✗ parent process not trusted: {gateReason}");
            return 7;
        }

        // ── 1. authorise, then OPEN — fail closed on a wrong/altered key.
        IOfmKeyProvider keys;
        // ReadKeys reads stdin and, in grant mode, contacts the engine. Its specific exceptions
        // are caught first; anything else falls to the generic handler and exit code 3.
        try { keys = ReadKeys(ofmPath); }
        catch (LaunchTokenException ex)
        {
            Console.Error.WriteLine($"x launch token rejected: {ex.Message} - this launch was not authorised by the CYRAVAN server.");
            return 8;
        }
        catch (EngineClient.GrantException ex)
        {
            Console.Error.WriteLine($"x engine authorisation refused: {ex.Message} - the CYRAVAN server did not authorise this launch.");
            return 9;
        }
        catch (PackChunk0.PrepException ex)
        {
            Console.Error.WriteLine($"x pack preparation failed: {ex.Message} - this account's copy of the mod data could not be placed.");
            return 10;
        }
        catch (Exception ex) { Console.Error.WriteLine($"✗ OFM: {ex.Message}"); return 3; }
        return RunWithKeys(gameDir, ofmPath, keys, data, exe, noLaunch, ignoreVersion, noDbMerge);
    }

    /// <summary>Run from the session open to the launch, with the keys already read and authorised.</summary>
    internal static int RunWithKeys(string gameDir, string ofmPath, IOfmKeyProvider keys, string data, string exe, bool noLaunch, bool ignoreVersion, bool noDbMerge)
    {
        var outDir = Path.Combine(gameDir, data);
        OfmSession session;
        try { session = OfmSession.Open(ofmPath, keys); }
        catch (Exception ex) { Console.Error.WriteLine($"✗ OFM: {ex.Message}"); return 3; }
        (keys as DictionaryKeyProvider)?.Wipe();
        using (session)
        {
            // ValidatePack runs before any file is written. After it, only the default data folder
            // and exe names pass, so a --data or --exe override ends in InvalidDataException.
            Fc27Backend.ValidatePack(session.Manifest, session.Source, session.InstallOrder);
            if (data != "OpenFM27ModData" || exe != "FC27.exe")
                throw new InvalidDataException("Invalid FC27 launch target.");

            var fsHead = ReadGameHead(gameDir);                            // generation stamp (0 = unknown)
            var exeCl = ReadGameExeChangelist(gameDir);                    // exe-version stamp
            var keyId = OfmContainer.ReadKeyId(ofmPath);                   // the keypack id, human-visible in the marker
            // The fingerprint is SampleSha256 of the .ofm itself. A replaced pack with the same
            // key id and version still forces a reinstall when its length or sampled bytes differ.
            var marker = new Marker(InstallSchemaVersion, keyId, session.Manifest.Version, fsHead,
                session.InstallOrder.Select(Path.GetFileName).ToList(),
                PackageFingerprint(ofmPath), exeCl);

            // ── 2. resumable install
            if (IsUpToDate(outDir, marker))
                Console.WriteLine($"✓ '{session.Manifest.Name}' v{session.Manifest.Version} already installed — launching.");
            else
            {
                Console.WriteLine($"Installing '{session.Manifest.Name}' v{session.Manifest.Version} — {session.PriorityOrder.Count} mod(s)");
                Console.WriteLine($"  priority (first wins): {string.Join(" > ", session.PriorityOrder.Select(Path.GetFileName))}");
                int n = 0;
                try
                {
                    // The progress callback counts superbundles and redraws one line on every
                    // tenth, starting with a carriage return so the count overwrites itself.
                    // --no-db-merge swaps in DbMergeOptions.Disabled.
                    Fc27Backend.Install(gameDir, session.InstallOrder, outDir, _ => { if (++n % 10 == 0) Console.Write($"\r  {n} superbundles…   "); }, session.Source, ignoreVersion, noDbMerge ? DbMergeOptions.Disabled : DbMergeOptions.Default);
                }
                catch (ModInstaller.ModVersionException vex)
                {
                    // One tab-separated VERSION_MISMATCH line per mismatching mod goes to stdout
                    // for the launcher to parse. The message then goes to stderr and the run exits
                    // with 7.
                    foreach (var m in vex.Mismatches) Console.WriteLine($"VERSION_MISMATCH\t{m.ModName}\t{m.ModVersion}\t{vex.GameVersion}");
                    Console.Error.WriteLine($"\n✗ {vex.Message}"); return 7;
                }

                Console.Write("\r  linking base game data…                         ");
                var (linked, already, missing) = (0, 0, 0);
                if (missing > 0) { Console.Error.WriteLine($"\n✗ could not link {missing} base game file(s) — the game folder needs write access (run the launcher as administrator)."); return 4; }
                // The integrity manifest is written before the marker, and the marker comes last.
                // A crash anywhere earlier leaves no marker, so the next launch reinstalls.
                if (!WriteIntegrity(outDir, out var integrityError))
                { Console.Error.WriteLine($"\n✗ could not verify the completed {data} build ({integrityError})."); return 4; }
                // WriteMarker swallows IO errors. A marker that could not be written only costs a
                // reinstall on the next launch.
                WriteMarker(outDir, marker);
                Console.WriteLine($"\r✓ installed ({linked:N0} base files linked, {already:N0} already present).   ");
            }
        }

        // --no-launch stops with 0 after either a completed install or a skipped one.
        if (noLaunch) { Console.WriteLine("✓ ready (--no-launch)."); return 0; }
        return Fc27Backend.Launch(gameDir, data, exe);
    }

    /// <summary>`openfm playset` — several packs through ONE host, in load order. Everything a
    /// single-pack launch does, generalised to N packs.</summary>
    public static int RunSet(string[] args)
    {
        // Set flow, with the same checks and exit codes as Run. Options start at index 2, and
        // every argument that is not a recognised option is taken as a pack path, kept in the
        // given order.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: openfm playset <FC26 dir> <base.ofm> [addon.ofm …] [--data <folder>] [--exe <name>] [--base-index <n>] [--autorun-out <dir>] [--no-db-merge]");
            return 1;
        }

        var gameDir = args[1];
        var data = "OpenFM27ModData"; var exe = "FC27.exe";
        var noLaunch = false; var ignoreVersion = false; bool noDbMerge = false;
        string? autorunOut = null;
        var ofmPaths = new List<string>();
        var tuFree = new List<int>();              // per-pack title-update independence
        // -1 means no base pack. An unparsable --base-index value also resets to -1.
        int baseIndex = -1;
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else if (args[i] == "--exe" && i + 1 < args.Length) exe = args[++i];
            else if (args[i] == "--no-launch") noLaunch = true;
            else if (args[i] == "--ignore-version") ignoreVersion = true;
            else if (args[i] == "--no-db-merge") noDbMerge = true;
            else if (args[i] == "--autorun-out" && i + 1 < args.Length) autorunOut = args[++i];
            else if (args[i] == "--base-index" && i + 1 < args.Length)
            { if (!int.TryParse(args[++i], out baseIndex)) baseIndex = -1; }
            else if (args[i] == "--tu-free" && i + 1 < args.Length)
            { if (int.TryParse(args[++i], out var f)) tuFree.Add(f); }
            else ofmPaths.Add(args[i]);
        }

        // An out-of-range base index means "no base": every .ofm loads as an equal pack.
        if (baseIndex < 0 || baseIndex >= ofmPaths.Count) baseIndex = -1;
        // tu-free indices become paths here, before authorisation can drop packs, so they still
        // name the right files once ofmPaths is replaced by the usable list. The base pack is
        // never tu-free. Example: packs [a, b, c], --base-index 0, --tu-free 0 --tu-free 2 gives
        // {c}.
        var tuFreePaths = new HashSet<string>(
            tuFree.Where(i => i >= 0 && i < ofmPaths.Count && i != baseIndex).Select(i => ofmPaths[i]),
            StringComparer.OrdinalIgnoreCase);
        if (tuFreePaths.Count >= ofmPaths.Count) tuFreePaths.Clear();   // an all-free set IS the default path

        // Checked after parsing, so a command line with only options reaches here with no packs
        // and exits 1.
        if (ofmPaths.Count == 0) { Console.Error.WriteLine("✗ no .ofm packs given"); return 1; }
        foreach (var p in ofmPaths) if (!File.Exists(p)) { Console.Error.WriteLine($"✗ .ofm not found: {p}"); return 1; }

        if (!ParentGate.Trusted(out var gateReason))
        {
            Console.Error.WriteLine($"✗ parent process not trusted: {gateReason}");
            return 7;
        }

        IOfmKeyProvider keys;
        // Refused overlays are removed here. From this point ofmPaths holds only the usable packs,
        // and every later index, for install keys and fingerprints, refers to that filtered list.
        try { keys = ReadKeysForSet(ofmPaths, baseIndex, out var usable); if (usable.Count != ofmPaths.Count) Console.WriteLine($"continuing with {usable.Count} of {ofmPaths.Count} pack(s)."); ofmPaths = usable; }
        catch (LaunchTokenException ex)
        {
            Console.Error.WriteLine($"x launch token rejected: {ex.Message} - this launch was not authorised by the CYRAVAN server.");
            return 8;
        }
        catch (EngineClient.GrantException ex)
        {
            Console.Error.WriteLine($"x engine authorisation refused: {ex.Message} - the CYRAVAN server did not authorise this launch.");
            return 9;
        }
        catch (PackChunk0.PrepException ex)
        {
            Console.Error.WriteLine($"x pack preparation failed: {ex.Message} - this account's copy of the mod data could not be placed.");
            return 10;
        }
        catch (Exception ex) { Console.Error.WriteLine($"✗ OFM set: {ex.Message}"); return 3; }
        return RunSetWithKeys(gameDir, ofmPaths, tuFreePaths, keys, data, exe, noLaunch, ignoreVersion, noDbMerge, autorunOut);
    }

    /// <summary>RunSet from the sessions open to the launch, with the usable packs' keys already read and authorised.</summary>
    internal static int RunSetWithKeys(string gameDir, IReadOnlyList<string> ofmPaths, IReadOnlySet<string> tuFreePaths, IOfmKeyProvider keys,
        string data, string exe, bool noLaunch, bool ignoreVersion, bool noDbMerge, string? autorunOut)
    {
        var outDir = Path.Combine(gameDir, data);
        CompositeOfmSession session;
        // OpenSet leaves tu-free packs out of the game-version check. With none of them, it is
        // plain CompositeOfmSession.Open.
        try { session = OpenSet(ofmPaths, keys, tuFreePaths); }
        catch (Exception ex) { Console.Error.WriteLine($"✗ OFM set: {ex.Message}"); return 3; }
        // The install keys that belong to the title-update-independent packs.
        var replaceKeys = new HashSet<string>(StringComparer.Ordinal);
        // The filter takes install keys of pack i by the prefix p, then i in two digits, then a
        // double underscore; the third pack uses p02__. The keys of tu-free packs are collected
        // and passed to Install.
        for (int i = 0; i < ofmPaths.Count; i++)
            if (tuFreePaths.Contains(ofmPaths[i]))
                foreach (var k in session.InstallOrder.Where(k => k.StartsWith($"p{i:D2}__", StringComparison.Ordinal)))
                    replaceKeys.Add(k);
        if (tuFreePaths.Count > 0)
            Console.WriteLine($"  title-update-independent pack(s): {tuFreePaths.Count} — their game version is not checked");

        (keys as DictionaryKeyProvider)?.Wipe();   // keys out of the process once the containers are cut
        using (session)
        {
            // Every manifest is validated against the shared source and the combined install order
            // before the target-name check runs.
            foreach (var m in session.Manifests) Fc27Backend.ValidatePack(m, session.Source, session.InstallOrder);
            if (data != "OpenFM27ModData" || exe != "FC27.exe")
                throw new InvalidDataException("Invalid FC27 launch target.");
            // Any --autorun-out value ends the run with NotSupportedException.
            if (autorunOut is not null) throw new NotSupportedException("FC27 does not support the FC26 Live Editor autorun host.");

            var fsHead = ReadGameHead(gameDir);
            var exeCl = ReadGameExeChangelist(gameDir);
            // PackMarkers is paired with ofmPaths by position, so the composite must list packs in
            // the order of ofmPaths for each fingerprint to land on its own pack. Every pack
            // marker gets the set's head and changelist.
            var set = new SetMarker(InstallSchemaVersion, fsHead,
                session.PackMarkers.Select((m, i) =>
                    new Marker(InstallSchemaVersion, m.KeyId, m.PackVersion, fsHead, m.Mods.ToList(),
                        PackageFingerprint(ofmPaths[i]), exeCl)).ToList(), exeCl);

            // Pack markers are compared position by position, so changing the load order of the
            // same packs forces a reinstall.
            if (IsSetUpToDate(outDir, set)) Console.WriteLine($"✓ mod set ({ofmPaths.Count} pack(s)) already installed — launching.");
            else
            {
                var names = string.Join(" + ", session.Manifests.Select(m => $"{m.Name} v{m.Version}"));
                Console.WriteLine($"Installing mod set: {names}");
                Console.WriteLine($"  priority (first wins): {string.Join(" > ", session.PriorityOrder)}");
                int n = 0;
                try
                {
                    // Same call as in Run, plus replaceKeys, the install keys of the tu-free
                    // packs.
                    Fc27Backend.Install(gameDir, session.InstallOrder, outDir,
                        _ => { if (++n % 10 == 0) Console.Write($"\r  {n} superbundles…   "); },
                        session.Source, ignoreVersion, noDbMerge ? DbMergeOptions.Disabled : DbMergeOptions.Default, replaceKeys);
                }
                catch (ModInstaller.ModVersionException vex)
                {
                    foreach (var m in vex.Mismatches) Console.WriteLine($"VERSION_MISMATCH\t{m.ModName}\t{m.ModVersion}\t{vex.GameVersion}");
                    Console.Error.WriteLine($"\n✗ {vex.Message}"); return 7;
                }

                Console.Write("\r  linking base game data…                         ");
                var (linked, already, missing) = (0, 0, 0);
                if (missing > 0) { Console.Error.WriteLine($"\n✗ could not link {missing} base game file(s) — run the launcher as administrator."); return 4; }
                if (!WriteIntegrity(outDir, out var integrityError))
                { Console.Error.WriteLine($"\n✗ could not verify the completed {data} build ({integrityError})."); return 4; }
                // WriteSetMarker also deletes any single-pack marker in the folder. Like
                // WriteMarker, it swallows errors.
                WriteSetMarker(outDir, set);
                Console.WriteLine($"\r✓ mod set installed ({linked:N0} base files linked, {already:N0} already present).   ");
            }
        }

        if (noLaunch) { Console.WriteLine("✓ ready (--no-launch)."); return 0; }
        return Fc27Backend.Launch(gameDir, data, exe);
    }

    /// <summary>Parse the key lines the launcher pipes on stdin.</summary>
    /// <param name="map">`id=hex` lines — the decryption keys.</param>
    /// <param name="tokens">`t <keyId> <b64>` lines — the server-signed launch tokens.</param>
    static void ReadStdinKeys(Dictionary<string, byte[]> map, Dictionary<string, string> tokens)
        => ReadStdinKeys(map, tokens, out _);

    /// <param name="grant">The engine's single-use grant, if the launcher sent one — `g <b64>`.</param>
    static void ReadStdinKeys(Dictionary<string, byte[]> map, Dictionary<string, string> tokens, out string? grant)
    {
        grant = null;
        // When stdin is not redirected nothing is read: the maps stay as they were and grant stays
        // null.
        if (!Console.IsInputRedirected) return;
        ReadKeyLines(Console.In, map, tokens, out grant);
    }

    /// <summary>Parses the launcher's stdin protocol: one `id=hex` per line (the keys), one
    /// `t <keyId> <signedToken>` per line (the server's authorisations), and `g <grant>`. Read one
    /// character at a time; a line longer than 1024 characters is cut at the cap.</summary>
    internal static void ReadKeyLines(
        TextReader reader, Dictionary<string, byte[]> map, Dictionary<string, string> tokens,
        out string? grant)
    {
        // A line ends at \n, at \r or at end of input. CRLF therefore yields an empty line between
        // that is skipped, and a final line with no newline is still parsed. Lines starting with
        // "g " or "t " are a grant or a token; any other line with "=" after at least one
        // character is a key line. A later line for the same id or pack replaces the earlier one.
        grant = null;
        // A fixed buffer is reused for every line. It is cleared after each parsed line so the
        // previous key's text does not stay in it.
        var cur = new char[1024];
        int curLen = 0;
        while (true)
        {
            int c = reader.Read();
            bool end = c < 0;
            if (!end && c != '\n' && c != '\r')
            {
                // Characters past the cap are dropped, not carried into a new line. A
                // 1500-character line is parsed as its first 1024 characters.
                if (curLen < cur.Length) cur[curLen++] = (char)c;
                continue;
            }
            if (curLen > 0)
            {
                var span = cur.AsSpan(0, curLen).Trim();
                // Length > 2 needs at least one character after the prefix. A grant that trims to
                // empty leaves any earlier grant in place.
                if (span.Length > 2 && span[0] == 'g' && span[1] == ' ')
                {
                    var g = span[2..].Trim().ToString();
                    if (g.Length > 0) grant = g;
                }
                else if (span.Length > 2 && span[0] == 't' && span[1] == ' ')
                {
                    // `t <pack> <signedToken>` — the pack name cannot contain a space, the token is base64
                    var rest = span[2..].Trim();
                    // The split is at the first space: "t abc TOKEN" gives pack abc and token
                    // TOKEN. A line with no space after the prefix is dropped.
                    int sp = rest.IndexOf(' ');
                    if (sp > 0)
                    {
                        var pack = rest[..sp].ToString();
                        var tok = rest[(sp + 1)..].Trim().ToString();
                        if (tok.Length > 0) tokens[pack] = tok;
                    }
                }
                else
                {
                    int eq = span.IndexOf('=');
                    // eq > 0 rejects lines that start with "=". The id is the trimmed text before
                    // the first "=", so "k1 = <64 hex>" stores the key under k1.
                    if (eq > 0)
                    {
                        var hex = span[(eq + 1)..].Trim();
                        // 64 hex characters decode to exactly the 32 bytes the pinned array holds.
                        // Any other length is ignored, and bad hex is dropped silently by the
                        // empty catch.
                        if (hex.Length == 64)
                        {
                            try
                            {
                                var raw = Convert.FromHexString(hex);
                                // The key lives in a pinned array so the GC never leaves a moved copy
                                // behind; the parsed buffer is zeroed straight away.
                                var key = GC.AllocateArray<byte>(32, pinned: true);
                                raw.CopyTo(key, 0);
                                System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
                                map[span[..eq].Trim().ToString()] = key;
                            }
                            catch { }
                        }
                    }
                }
                Array.Clear(cur);
                curLen = 0;
            }
            if (end) break;
        }
    }

    /// <summary>Refuses any pack whose token is absent or fails to verify against the baked key. Skips
    /// when no launch-token key is available.</summary>
    static void RequireLaunchTokens(Dictionary<string, byte[]> keys, Dictionary<string, string> tokens)
    {
        // Nothing is checked when no launch-token key is available. Otherwise every key id in the
        // map needs a token that verifies against one of the accepted public keys for that id. A
        // key with no token line passes null to VerifyAny. Tokens for ids without a key are not
        // looked at. The first failure throws with its reason and a shortened id.
        if (!LaunchTokenKey.Available) return;
        var keysAccepted = LaunchTokenKey.PublicKeys;
        foreach (var keyId in keys.Keys)
        {
            tokens.TryGetValue(keyId, out var token);
            if (!LaunchToken.VerifyAny(token, keysAccepted, keyId, out var why))
                throw new LaunchTokenException($"{why} (key {Short(keyId)})");
        }
    }

    /// <summary>Hex is 64 chars — never show all of it.</summary>
    static string Short(string keyId) => keyId.Length > 12 ? keyId[..12] + "..." : keyId;

    /// <summary>Engine grant mode: returns a key per pack plus its signed launch token.</summary>
    static List<string> FetchKeysByGrant(string grant, IReadOnlyList<string> ofmPaths, int baseIndex, Dictionary<string, byte[]> map, Dictionary<string, string> tokens)
    {
        // Wires ResolvePacks to the real key-id reader, to the engine open call and to
        // PreparePack, all sharing one grant string. Returns the paths that stay in the launch.
        return ResolvePacks(ofmPaths, baseIndex, map, tokens,
            OfmContainer.ReadKeyId,
            (keyId) => EngineClient.Open(grant, keyId, 32),
            (keyId, path, key, mark, personalised) => PreparePack(grant, keyId, path, key, mark, personalised));
    }

    /// <summary>The authorisation, separated from the I/O it drives. A refused REQUIRED pack is fatal;
    /// a refused overlay is dropped and said out loud. Once the server fails to answer for an overlay,
    /// later overlays that still need a key are dropped without asking again.</summary>
    internal static List<string> ResolvePacks(
        IReadOnlyList<string> ofmPaths, int baseIndex, Dictionary<string, byte[]> map,
        Dictionary<string, string> tokens, Func<string, string> readKeyId,
        Func<string, EngineClient.OpenResult> open,
        Action<string, string, byte[], string, bool> prepare)
    {
        // Held keys are wiped and cleared: a second launch inside one process must not reuse the
        // previous round's keys.
        foreach (var k in map.Values) System.Security.Cryptography.CryptographicOperations.ZeroMemory(k);
        map.Clear();
        Console.WriteLine($"Authorising {ofmPaths.Count} pack(s) with the CYRAVAN server...");
        var marksById = new Dictionary<string, string>(StringComparer.Ordinal);
        var personal = new Dictionary<string, bool>(StringComparer.Ordinal);
        var usable = new List<string>(ofmPaths.Count);
        bool serverDenied = false;
        // Packs are visited in the given order. A key id already in the map is not opened again.
        // ResolvePacks throws when no pack gave a key, which includes a set made only of
        // unencrypted packs.
        for (int i = 0; i < ofmPaths.Count; i++)
        {
            var path = ofmPaths[i];
            // With baseIndex -1 every pack is required. Example: baseIndex 1 with three packs
            // makes packs 0 and 2 optional overlays. A single-pack launch passes 0, so its one
            // pack is required.
            bool optional = baseIndex >= 0 && i != baseIndex;
            string keyId;
            try { keyId = readKeyId(path); }
            catch (Exception readEx)
            {
                var why = $"cannot read the key id of {Path.GetFileName(path)} ({readEx.GetType().Name})";
                if (!optional) throw new EngineClient.GrantException(why, false);
                Dropped(path, why); continue;
            }
            if (string.IsNullOrEmpty(keyId)) { usable.Add(path); continue; }   // unencrypted pack, no grant needed

            if (!map.TryGetValue(keyId, out var key))
            {
                // serverDenied is set only when an overlay's open fails without ServerRefused. A
                // plain refusal drops just that pack, and later overlays are still asked. A
                // required pack is always asked.
                if (optional && serverDenied) { Dropped(path, "the server did not answer for an earlier pack in this launch"); continue; }
                EngineClient.OpenResult granted;
                try { granted = open(keyId); }
                catch (EngineClient.GrantException gex)
                {
                    if (!optional) throw;
                    if (!gex.ServerRefused) serverDenied = true;
                    Dropped(path, gex.Message); continue;
                }
                // The key, mark, personalised flag and any launch token are stored by key id, so
                // later packs sharing that id reuse them without asking again.
                key = granted.Key;
                map[keyId] = key;
                marksById[keyId] = granted.Mark ?? "";
                personal[keyId] = granted.Chunk0;
                if (!string.IsNullOrWhiteSpace(granted.LaunchToken)) tokens[keyId] = granted.LaunchToken!;
            }
            // prepare runs for every encrypted path, including a second path whose id was already
            // opened. Mark and personalised fall back to empty and false when nothing was stored
            // for the id.
            try { prepare(keyId, path, key, marksById.GetValueOrDefault(keyId, ""), personal.GetValueOrDefault(keyId, false)); }
            catch (PackChunk0.PrepException ex)
            {
                if (!optional) throw;                     // the pack we cannot work without has no fallback
                Dropped(path, ex.Message); continue;     // an overlay degrades the launch, it does not end it
            }
            usable.Add(path);
        }

        if (map.Count == 0) throw new EngineClient.GrantException("no key id in any pack", false);
        return usable;
    }

    /// <summary>One sentence the user (and the launcher's log) can read: which file, and why it did not count.</summary>
    static void Dropped(string path, string why)
    {
        // Writes a tab-separated ADDON_DROPPED line for the launcher and a readable line, both on
        // stdout. The reason is passed through PackChunk0.Ascii with a limit of 120.
        var name = Path.GetFileName(path);
        Console.WriteLine($"ADDON_DROPPED\t{name}\t{PackChunk0.Ascii(why, 120)}");
        Console.WriteLine($"  addon left out of this launch: {name} - {PackChunk0.Ascii(why, 120)}");
    }

    /// <summary>Places the pack's personal chunk 0, fetching it from the engine when it is needed.
    /// A dead verdict refuses the pack.</summary>
    static void PreparePack(string grant, string keyId, string path, byte[] key, string mark, bool personalised)
    {
        // PackChunk0.Ensure gets a callback that fetches chunk 0 from the engine for the expected
        // value. The callback prints the engine's reason and turns an empty reply into null.
        // Written and Skipped only log. Dead throws PrepException, which ResolvePacks makes fatal
        // for a required pack and a drop for an overlay.
        var verdict = PackChunk0.Ensure(path, key, mark, personalised, expected =>
        {
            // Every failure says WHAT failed, so the operator is not left guessing.
            var chunk = EngineClient.Chunk0(grant, keyId, expected, out var why);
            if (chunk.Length == 0 && why.Length > 0)
                Console.WriteLine($"  personal pack data for {Path.GetFileName(path)}: {why}");
            return chunk.Length == 0 ? null : chunk;
        }, out var detail);
        switch (verdict)
        {
            case PackChunk0.Verdict.Written:
                Console.WriteLine($"  personal pack data written for {Path.GetFileName(path)} ({detail}).");
                break;
            case PackChunk0.Verdict.Skipped:
                Console.WriteLine($"  personal pack data not refreshed for {Path.GetFileName(path)} ({detail}) - continuing with what is already there.");
                break;
            case PackChunk0.Verdict.Dead:
                throw new PackChunk0.PrepException($"{Path.GetFileName(path)}: {detail}");
        }
    }

    // Keys arrive over stdin per launch, so there is nothing to save — the key lives exactly as long
    // as this process and never touches disk.
    static IOfmKeyProvider ReadKeysForSet(IReadOnlyList<string> ofmPaths, int baseIndex, out List<string> usable)
    {
        // Grant mode runs only when the engine endpoint is available and stdin carried a g line.
        // ResolvePacks then clears the map, so stdin keys are not kept. Otherwise keys come
        // straight from stdin and every path stays usable. In both branches tokens are checked
        // after the keys are known.
        usable = [.. ofmPaths];
        Dictionary<string, byte[]> map = new(StringComparer.Ordinal);
        Dictionary<string, string> tokens = new(StringComparer.Ordinal);
        ReadStdinKeys(map, tokens, out var grant);
        if (EngineEndpoint.Available && grant is not null)
        {
            usable = FetchKeysByGrant(grant, ofmPaths, baseIndex, map, tokens);
            RequireLaunchTokens(map, tokens);
            return new DictionaryKeyProvider(map);
        }
        RequireLaunchTokens(map, tokens);
        // Only the stdin branch can reach here with an empty map. In grant mode an empty result
        // throws GrantException instead.
        if (map.Count == 0) throw new InvalidOperationException("No keys on stdin — cannot open the .ofm set.");
        return new DictionaryKeyProvider(map);
    }

    /// <summary>
    /// Single-pack form of ReadKeysForSet. In grant mode the one pack goes in as base index 0, so
    /// any refusal is fatal and the returned usable list can be ignored.
    /// </summary>
    static IOfmKeyProvider ReadKeys(string ofmPath)
    {
        Dictionary<string, byte[]> map = new(StringComparer.Ordinal);
        Dictionary<string, string> tokens = new(StringComparer.Ordinal);
        ReadStdinKeys(map, tokens, out var grant);
        if (EngineEndpoint.Available && grant is not null)
        {
            FetchKeysByGrant(grant, [ofmPath], baseIndex: 0, map, tokens);
            RequireLaunchTokens(map, tokens);
            return new DictionaryKeyProvider(map);
        }
        if (map.Count > 0)
        {
            RequireLaunchTokens(map, tokens);
            return new DictionaryKeyProvider(map);
        }
        throw new InvalidOperationException("No key on stdin — cannot open .ofm.");
    }

    static string SetMarkerPath(string outDir) => Path.Combine(outDir, "openfm_set.json");

    /// <summary>
    /// A set counts as current only when mods.json exists, schema, head and changelist match, pack
    /// count and each pack's marker match position by position, and the integrity check passes. An
    /// unknown exe changelist of 0 always forces a rebuild, and any read or parse error returns
    /// false.
    /// </summary>
    static bool IsSetUpToDate(string outDir, SetMarker desired)
    {
        try
        {
            var path = SetMarkerPath(outDir);
            if (!File.Exists(path)) return false;
            // Checked before parsing, so a marker left next to a missing mods.json reads as not
            // current.
            if (!File.Exists(Path.Combine(outDir, "Patch", "mods.json"))) return false;   // marker without output = torn; reinstall
            var got = JsonSerializer.Deserialize<SetMarker>(File.ReadAllText(path));
            if (got is null || got.InstallSchema != desired.InstallSchema ||
                desired.ExeChangelist == 0 || got.ExeChangelist != desired.ExeChangelist ||
                got.FsHead != desired.FsHead || got.Packs.Count != desired.Packs.Count) return false;
            for (int i = 0; i < got.Packs.Count; i++)
            {
                var a = got.Packs[i]; var b = desired.Packs[i];
                if (a.InstallSchema != b.InstallSchema || a.ExeChangelist != b.ExeChangelist ||
                    a.ExeChangelist != desired.ExeChangelist ||   // game EXE moved → rebuild
                    a.FsHead != b.FsHead || a.FsHead != desired.FsHead ||  // game generation moved → rebuild
                    a.KeyId != b.KeyId || a.PackVersion != b.PackVersion ||
                    a.PackFingerprint != b.PackFingerprint || !a.Mods.SequenceEqual(b.Mods)) return false;
            }
            return ValidateIntegrity(outDir);
        }
        catch { return false; }
    }

    static void WriteSetMarker(string outDir, SetMarker m)
    {
        try
        {
            File.WriteAllText(SetMarkerPath(outDir), JsonSerializer.Serialize(m));
            var legacy = MarkerPath(outDir);          // don't leave a stale single-pack marker behind
            if (File.Exists(legacy)) File.Delete(legacy);
        }
        catch { }
    }

    static string MarkerPath(string outDir) => Path.Combine(outDir, "openfm_pack.json");

    /// <summary>One per-install marker proves the build output matches THIS .ofm; otherwise the caller
    /// re-extracts to the same directory. Any parse/IO error is treated as "not up to date" (reinstall)
    /// — never as a false launch.</summary>
    static bool IsUpToDate(string outDir, Marker desired)
    {
        try
        {
            var path = MarkerPath(outDir);
            if (!File.Exists(path)) return false;
            if (!File.Exists(Path.Combine(outDir, "Patch", "mods.json"))) return false; // no mods.json ⇒ torn build; reinstall
            var got = JsonSerializer.Deserialize<Marker>(File.ReadAllText(path));
            // desired.ExeChangelist != 0 means an unreadable exe version rebuilds on every launch.
            // FsHead 0 is compared like any other value. ValidateIntegrity runs last, only when
            // all the cheap field checks pass.
            return got is not null && got.InstallSchema == desired.InstallSchema &&
                   got.KeyId == desired.KeyId && got.PackVersion == desired.PackVersion &&
                   got.FsHead == desired.FsHead && desired.ExeChangelist != 0 && got.ExeChangelist == desired.ExeChangelist &&
                   got.PackFingerprint == desired.PackFingerprint && got.Mods.SequenceEqual(desired.Mods) &&
                   ValidateIntegrity(outDir);
        }
        catch { return false; }
    }

    /// <summary>
    /// Records every file under the data folder except the manifest and marker files, sorted by
    /// path ignoring case. The JSON goes to a .tmp file first and is then moved over the real name,
    /// so an interrupted write does not leave a partial manifest under that name. An empty build or
    /// any exception returns false with the message.
    /// </summary>
    static bool WriteIntegrity(string outDir, out string error)
    {
        error = "";
        try
        {
            var entries = IntegrityFiles(outDir).Select(p => new IntegrityEntry(
                Path.GetRelativePath(outDir, p).Replace('\\', '/'), new FileInfo(p).Length,
                new FileInfo(p).LastWriteTimeUtc.Ticks, SampleSha256(p))).OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
            if (entries.Count == 0) throw new InvalidDataException("no game-data files were produced");
            var final = Path.Combine(outDir, IntegrityFileName);
            var temp = final + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new IntegrityManifest(2, entries)));
            File.Move(temp, final, overwrite: true);
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// The file set must match the manifest exactly, with paths compared ignoring case, so an added
    /// or removed file fails. Each file must then match its length, its exact UTC write ticks and
    /// its sampled hash. A file rewritten with identical bytes fails on the ticks alone. Any
    /// exception returns false.
    /// </summary>
    static bool ValidateIntegrity(string outDir)
    {
        try
        {
            var path = Path.Combine(outDir, IntegrityFileName);
            if (!File.Exists(path)) return false;
            var manifest = JsonSerializer.Deserialize<IntegrityManifest>(File.ReadAllText(path));
            if (manifest is null || manifest.Version != 2 || manifest.Files.Count == 0) return false;
            var expected = manifest.Files.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
            var actual = IntegrityFiles(outDir)
                .ToDictionary(p => Path.GetRelativePath(outDir, p).Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
            if (actual.Count != expected.Count || expected.Keys.Any(k => !actual.ContainsKey(k))) return false;
            foreach (var (rel, e) in expected)
            {
                var p = actual[rel];
                var info = new FileInfo(p);
                if (info.Length != e.Length) return false;
                if (info.LastWriteTimeUtc.Ticks != e.LastWriteUtcTicks) return false;
                if (!StringComparer.Ordinal.Equals(SampleSha256(p), e.SampleSha256)) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The manifest and both marker files are left out. The manifest is written after the scan and
    /// the marker after the manifest, so counting them would make the file set differ between
    /// writing and checking.
    /// </summary>
    static IEnumerable<string> IntegrityFiles(string outDir)
    {
        if (!Directory.Exists(outDir)) return [];
        return Directory.EnumerateFiles(outDir, "*", SearchOption.AllDirectories)
            .Where(p => {
                var rel = Path.GetRelativePath(outDir, p).Replace('\\', '/');
                return !rel.Equals(IntegrityFileName, StringComparison.OrdinalIgnoreCase) &&
                    !rel.Equals("openfm_pack.json", StringComparison.OrdinalIgnoreCase) && !rel.Equals("openfm_set.json", StringComparison.OrdinalIgnoreCase);
            }).ToArray();
    }

    /// <summary>
    /// Hashes the file length as 8 little-endian bytes, then up to three 64 KiB windows at the
    /// start, middle and end. A 1,000,000-byte file is read at 0, 467,232 (500,000 − 32,768) and
    /// 934,464. For a 50,000-byte file all three clamp to 0, Distinct leaves one, and the whole
    /// file is hashed once. Bytes outside the windows do not change the result.
    /// </summary>
    static string SampleSha256(string path)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.RandomAccess);
        Span<byte> length = stackalloc byte[sizeof(long)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(length, input.Length);
        hash.AppendData(length);
        long[] offsets = [0, Math.Max(0, input.Length / 2 - 32768), Math.Max(0, input.Length - 65536)];
        byte[] buffer = new byte[65536];
        foreach (var offset in offsets.Distinct())
        {
            input.Position = offset;
            int total = 0;
            // A single Read may return fewer bytes than asked, so the loop fills the window until
            // it is full or the file ends.
            while (total < buffer.Length)
            {
                int read = input.Read(buffer, total, buffer.Length - total);
                if (read == 0) break;
                total += read;
            }
            hash.AppendData(buffer.AsSpan(0, total));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// The same sampled hash, applied to the .ofm, serves as the pack fingerprint in markers.
    /// </summary>
    static string PackageFingerprint(string ofmPath)
        => SampleSha256(ofmPath);

    static void WriteMarker(string outDir, Marker m) { try { File.WriteAllText(MarkerPath(outDir), JsonSerializer.Serialize(m)); } catch { } }


    static bool TryClearDir(string dir, string exeName, out string error)
    {
        error = "";
        if (!Directory.Exists(dir)) return true;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            foreach (var f in SafeFiles(dir))
            {
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                try { File.Delete(f); } catch (Exception ex) { error = Path.GetFileName(f) + ": " + ex.Message; }
            }
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
            catch (Exception ex) { error = ex.Message; }
            if (!SafeFiles(dir).Any()) return true;
            KillLingeringGame(exeName);            // something holds the files — stop it and retry
            Thread.Sleep(400);
        }
        return !SafeFiles(dir).Any();
    }

    static IEnumerable<string> SafeFiles(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : []; }
        catch { return []; }
    }

    static void KillLingeringGame(string exeName)
    {
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FC26", "FC26_Showcase", "FC26_Trial", "EASFC26", "FIFAFootballApp",
            Path.GetFileNameWithoutExtension(exeName)
        };
        foreach (var stem in stems)
            foreach (var p in Process.GetProcessesByName(stem))
            {
                try { p.Kill(entireProcessTree: true); p.WaitForExit(4000); } catch { }
            }
    }

    /// <summary>Current game generation (layout.toc Head) — keys an install marker; 0 = unknown/fail-open.</summary>
    static uint ReadGameHead(string gameDir)
    {
        try
        {
            // Patch/layout.toc wins over Data/layout.toc when both exist.
            var patch = Path.Combine(gameDir, "Patch", "layout.toc");
            var data = Path.Combine(gameDir, "Data", "layout.toc");
            // Returns 0 when neither layout.toc exists or loading throws. Markers then store and
            // compare 0 like any other head.
            var toc = File.Exists(patch) ? patch : File.Exists(data) ? data : null;
            return toc is null ? 0 : LayoutToc.Load(toc).Head;
        }
        catch { return 0; }
    }

    /// <summary>Game-exe changelist (FC27.exe ProductVersion part 3) — the marker's exe-version stamp; 0 = unknown.</summary>
    static uint ReadGameExeChangelist(string gameDir)
    {
        try
        {
            var p = FileVersionInfo.GetVersionInfo(Path.Combine(gameDir, "FC27.exe")).ProductVersion?.Split('.');
            // Reads the exe's ProductVersion and takes the third dotted part when the first part
            // is "27". Example: "27.1.123456.0" gives 123456. A different first part, fewer than
            // three parts, a non-numeric part or a missing exe gives 0.
            return p is { Length: >= 3 } && p[0] == "27" && uint.TryParse(p[2], out var cl) ? cl : 0u;
        }
        catch { return 0; }
    }

    /// <summary>Opens the set. With title-update-independent packs, those packs are left out of the
    /// same-game-version check.</summary>
    internal static CompositeOfmSession OpenSet(
        IReadOnlyList<string> ofmPaths, IOfmKeyProvider keys, IReadOnlySet<string> tuFree)
    {
        // With no tu-free packs, the composite's own Open does everything. Otherwise each pack is
        // opened in order, the version check runs on the other packs only, and the sessions go to
        // the composite. If an open or the check throws, every session opened so far is disposed
        // before the exception is rethrown.
        if (tuFree.Count == 0) return CompositeOfmSession.Open(ofmPaths, keys);
        var opened = new List<OfmSession>(ofmPaths.Count);
        try
        {
            var inputs = new List<CompositeOfmSession.PackInput>(ofmPaths.Count);
            foreach (var path in ofmPaths)
            {
                var s = OfmSession.Open(path, keys);
                opened.Add(s);
                inputs.Add(new CompositeOfmSession.PackInput(
                    OfmContainer.ReadKeyId(path), s.Manifest, s.PriorityOrder, s.InstallOrder, s.Source));
            }
            CompositeOfmSession.EnsureSameGameVersion(
                inputs.Where((_, i) => !tuFree.Contains(ofmPaths[i])).ToList());
            return new CompositeOfmSession(inputs, opened);
        }
        catch
        {
            foreach (var s in opened) s.Dispose();
            throw;
        }
    }
}
