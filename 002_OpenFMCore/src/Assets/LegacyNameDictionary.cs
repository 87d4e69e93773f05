/*
 * Builds a map from 64-bit Fnv1_64 hashes of lowercased asset paths back to readable paths, so
 * hashed keys can be shown as names. Paths come from explicit Add calls, wordlist files, a curated
 * list of fixed game files, and brute-force generation of numbered image-asset paths over the
 * ranges in ImageAssetBounds. Every entry is inserted with TryAdd, so the first path stored for a
 * hash wins and later duplicates are dropped. Lookups either report a miss or fall back to
 * printing the hash in hex.
 */
namespace OpenFM.Core.Assets;

public sealed class LegacyNameDictionary
{
    /// <summary>
    /// Keyed by the hash of the lowercased, normalized path. The value keeps whatever casing the
    /// first caller supplied.
    /// </summary>
    private readonly Dictionary<ulong, string> _map;

    public LegacyNameDictionary(int capacity = 0)
    {
        // A capacity of zero or less falls back to a default-sized dictionary. Large builds
        // presize it so that millions of inserts do not trigger repeated rehashing.
        _map = capacity > 0 ? new Dictionary<ulong, string>(capacity) : new Dictionary<ulong, string>();
    }

    public int Count => _map.Count;

    /// <summary>
    /// Exposes the live dictionary, so enumerating it while paths are still being added throws.
    /// </summary>
    public IEnumerable<KeyValuePair<ulong, string>> Entries => _map;

    public void Add(string path)
    {
        // Null, empty and whitespace-only paths are ignored rather than hashed.
        if (string.IsNullOrWhiteSpace(path))
            return;
        string normal = Normalize(path);
        // Only the hash input is lowercased. So Data/Loc/X.db and data/loc/x.db share one key, and
        // the stored spelling is whichever arrived first.
        ulong h = Frostbite.Hashing.Fnv1_64(normal.ToLowerInvariant());
        _map.TryAdd(h, normal);
    }

    public void AddRange(IEnumerable<string> paths)
    {
        foreach (string p in paths)
            Add(p);
    }

    /// <summary>
    /// Skips normalization and hashing. Callers must pass an already lowercased path together with
    /// its Fnv1_64 hash, as GenerateImageAssets does.
    /// </summary>
    private void AddLowered(string loweredPath, ulong hash)
    {
        _map.TryAdd(hash, loweredPath);
    }

    /// <summary>
    /// Returns the number of new hashes added, not the number of lines read. Duplicates and paths
    /// whose hash is already present add zero, and a missing file returns 0.
    /// </summary>
    public int AddFromFile(string wordlistPath)
    {
        if (!File.Exists(wordlistPath))
            return 0;
        int before = _map.Count;
        foreach (string raw in File.ReadLines(wordlistPath))
        {
            string line = raw.Trim();
            // Lines are trimmed first, so an indented '#' still marks a comment.
            if (line.Length == 0 || line[0] == '#')
                continue;
            Add(line);
        }
        return _map.Count - before;
    }

    public bool TryResolve(ulong hash, out string? path) => _map.TryGetValue(hash, out path);

    /// <summary>
    /// A miss renders the hash as 16 lowercase hex digits, so 255 becomes 00000000000000ff and the
    /// output stays printable.
    /// </summary>
    public string Resolve(ulong hash) =>
        _map.TryGetValue(hash, out string? p) ? p : hash.ToString("x16");

    public void AddPlayerHead(int playerId) =>
        Add($"data/ui/imgAssets/heads/p{playerId}.dds");

    public void AddYouthHead(int playerId) =>
        Add($"data/ui/imgAssets/youthheads/p{playerId}.dds");

    public void AddStaffHead(int staffId) =>
        Add($"data/ui/imgAssets/heads_staff/heads_staff_{staffId}.dds");

    /// <summary>
    /// Null or empty tones default to dark and light. That gives 4 sizes times 2 tones, so 8 paths
    /// per team.
    /// </summary>
    public void AddTeamCrest(int teamId, params string[] tones)
    {
        if (tones == null || tones.Length == 0)
            tones = ["dark", "light"];
        foreach (string size in CrestSizes)
            foreach (string tone in tones)
                Add($"data/ui/imgAssets/{size}/{tone}/l{teamId}.dds");
    }

    public void AddKit(int kitType, int teamId, int variant = 0) =>
        Add($"data/ui/imgAssets/kits/j{kitType}_{teamId}_{variant}.dds");

    /// <summary>
    /// With knownHashes, a generated path is stored only when its hash is in the set; without it,
    /// every generated path is stored. The paths are lowercase literals already, so they go
    /// straight to AddLowered without Normalize.
    /// </summary>
    public void GenerateImageAssets(ISet<ulong>? knownHashes = null, ImageAssetBounds? bounds = null)
    {
        ImageAssetBounds b = bounds ?? ImageAssetBounds.Default;
        bool filtered = knownHashes != null;

        void Emit(string loweredPath)
        {
            ulong h = Frostbite.Hashing.Fnv1_64(loweredPath);
            if (filtered && !knownHashes!.Contains(h))
                return;
            AddLowered(loweredPath, h);
        }

        // Per-entity head seeds.
        for (int pid = 0; pid <= b.MaxPlayerId; pid++)
            Emit($"data/ui/imgassets/heads/p{pid}.dds");
        for (int pid = 0; pid <= b.MaxYouthId; pid++)
            Emit($"data/ui/imgassets/youthheads/p{pid}.dds");

        // Custom crests in every crest size folder.
        for (long cid = b.CustomCrestMin; cid <= b.CustomCrestMax; cid++)
            foreach (string size in CrestSizes)
                Emit($"data/ui/imgassets/{size}/custom/l{cid}.dds");

        // The remaining asset families are only probed in known-hash mode
        // or when the bounds force them.
        if (!filtered && !b.ForceLowDensity)
            return;

        // Reached only in known-hash mode or when ForceLowDensity is set. These ranges multiply
        // quickly: 10 kit types times 200,001 teams times 4 variants is 8,000,040 hashes for kits
        // alone.
        for (int sid = 0; sid <= b.MaxStaffId; sid++)
            Emit($"data/ui/imgassets/heads_staff/heads_staff_{sid}.dds");

        foreach (string size in CrestSizes)
            foreach (string tone in new[] { "dark", "light" })
                for (int tid = 0; tid <= b.MaxTeamId; tid++)
                    Emit($"data/ui/imgassets/{size}/{tone}/l{tid}.dds");

        foreach (int kt in b.KitTypes)
            for (int tid = 0; tid <= b.MaxKitTeamId; tid++)
                for (int v = 0; v <= b.MaxKitVariant; v++)
                    Emit($"data/ui/imgassets/kits/j{kt}_{tid}_{v}.dds");

        foreach (string catName in new[] { "clothing", "boots", "tattoo", "hairstyle", "accessories", "gloves" })
            for (int id = 0; id <= b.MaxItemId; id++)
                for (int v = 0; v <= b.MaxItemVariant; v++)
                    Emit($"data/ui/imgassets/{catName}/item_{id}_{v}.dds");

        for (int id = 0; id <= b.MaxMiscId; id++)
        {
            Emit($"data/ui/imgassets/shoe/shoe_{id}_0.dds");
            Emit($"data/ui/imgassets/balls/ball_{id}.dds");
            Emit($"data/ui/imgassets/trophy/t{id}.dds");
            Emit($"data/ui/imgassets/trophy/t{id}s.dds");
            Emit($"data/ui/imgassets/trophy256x256/t{id}.dds");
        }

        // Hair variants always run from 0 to 3, whatever the bounds say.
        for (int id = 0; id <= b.MaxHairId; id++)
            for (int variant = 0; variant <= 3; variant++)
                Emit($"data/ui/imgassets/craniumhair/hair_{id}_{variant}.dds");
    }

    /// <summary>Curated wordlist plus dense ImageAssets coverage.</summary>
    public static LegacyNameDictionary BuildDefault()
    {
        // Sized for the unfiltered default run, which generates 285,001 player heads, 475,001
        // youth heads and 644,448 custom crests (161,112 ids times 4 folders). That is 1,404,450
        // generated paths plus the curated list.
        var dict = new LegacyNameDictionary(1_600_000);
        dict.AddCuratedWordlist();
        dict.GenerateImageAssets();
        return dict;
    }

    /// <summary>
    /// Curated wordlist plus known-hash mode: keep only generated paths
    /// whose lowered hash is contained in <paramref name="knownHashes"/>,
    /// using ImageAssetBounds.Full.
    /// </summary>
    public static LegacyNameDictionary BuildDefault(ISet<ulong> knownHashes)
    {
        // Only hashes already in knownHashes can be generated. So their count plus a margin for
        // the curated list bounds the final size.
        var dict = new LegacyNameDictionary(knownHashes.Count + 4096);
        dict.AddCuratedWordlist();
        // Full sets ForceLowDensity, though passing knownHashes already makes generation probe
        // every asset family.
        dict.GenerateImageAssets(knownHashes, ImageAssetBounds.Full);
        return dict;
    }

    /// <summary>
    /// Folder names shared by AddTeamCrest and GenerateImageAssets. Each extra entry multiplies
    /// every crest loop.
    /// </summary>
    private static readonly string[] CrestSizes = ["crest", "crest16x16", "crest32x32", "crest50x50"];
    private static readonly string[] LocLangs =
    {
        "ara_sa", "chi_hk", "chs_cn", "cze_cz", "dan_dk", "dut_nl", "eng_us", "fre_fr", "ger_de", "ita_it",
        "jpn_jp", "kor_kr", "nor_no", "pol_pl", "por_br", "por_pt", "rus_ru", "spa_es", "spa_mx", "swe_se", "tur_tr",
    };
    private static readonly string[] GrammarTypes = ["BeAPro", "Camera", "Overlay", "Referee", "Substitution"];
    private static readonly string[] GrammarLangs =
        ["de-de", "en-co", "en-gb", "en-ir", "en-ma", "en-sc", "en-us", "es-es", "es-mx", "fr-fr", "it-it", "pt-br"];
    private static readonly string[] DbStems =
    {
        "fifa_ng_db", "cards_ng_db", "cards_beta_db", "cards_uxr_db",
        "fifa_beta_db", "fifa_press_db", "fifa_si_db",
    };
    private static readonly string[] MuseSets = ["default", "match", "penta", "skillgame", "smallsided"];

    /// <summary>
    /// Adds fixed game files through Add, so they are normalized and keep their mixed case. Each
    /// loop is a cross product: 7 database stems times 3 suffixes gives 21 paths.
    /// </summary>
    private void AddCuratedWordlist()
    {
        AddRange([
            "buttonData.ini", "buttonDataKeyBoardMouse.ini", "buttonDataPS.ini", "buttonDataXenon.ini",
            "cfgrouting.xml", "ctlconfig.xml", "data/voicecommand.ini",
        ]);

        // data/db/{stem}{.db,-meta.xml,-allow.xml} and data/loc/{lang}{.db,-meta.xml,-DatabaseHashedAttributes.h}.
        foreach (string db in DbStems)
        {
            Add($"data/db/{db}.db");
            Add($"data/db/{db}-meta.xml");
            Add($"data/db/{db}-allow.xml");
        }
        foreach (string loc in LocLangs)
        {
            Add($"data/loc/{loc}.db");
            Add($"data/loc/{loc}-meta.xml");
            Add($"data/loc/{loc}-DatabaseHashedAttributes.h");
        }

        // Voice-recognition grammars: each grammar type for each language.
        foreach (string g in GrammarTypes)
            foreach (string l in GrammarLangs)
                Add($"data/Grammars/{g}_{l}.cfg");
        // Player-name lists exist per language only, not per grammar type.
        foreach (string l in GrammarLangs)
            Add($"data/Grammars/playernames_{l}.pls");
        Add("data/Grammars/CharAccentStripping.xml");

        // Music keyed by set name: fifamuse/musedata-{set}.big (+ _fe frontend variant).
        foreach (string set in MuseSets)
        {
            Add($"fifamuse/musedata-{set}.big");
            Add($"fifamuse/musedata-{set}_fe.big");
        }

        AddRange(["data/setplay/setplaytactics.big", "data/fifarna/rna.bin"]);
    }

    /// <summary>
    /// Turns backslashes into slashes, trims, drops one leading ./ and then every leading slash,
    /// and leaves case untouched. For example, " .\data\x.db" becomes "./data/x.db" and then
    /// "data/x.db".
    /// </summary>
    private static string Normalize(string path)
    {
        string s = path.Replace('\\', '/').Trim();
        if (s.StartsWith("./", StringComparison.Ordinal))
            s = s[2..];
        if (s.StartsWith('/'))
            s = s.TrimStart('/');
        return s;
    }

    /// <summary>Bounds for generated ImageAssets paths.</summary>
    public sealed record ImageAssetBounds
    {
        /// <summary>
        /// Upper bounds are inclusive and counted from 0, so MaxPlayerId 285,000 yields 285,001
        /// paths.
        /// </summary>
        public int MaxPlayerId { get; init; } = 285_000;
        public int MaxYouthId { get; init; } = 475_000;
        public int MaxStaffId { get; init; } = 300_000;
        public int MaxTeamId { get; init; } = 800_000;
        /// <summary>
        /// Inclusive on both ends. At these defaults that is 161,112 ids, each emitted in 4 crest
        /// folders.
        /// </summary>
        public long CustomCrestMin { get; init; } = 99_010_101L;
        public long CustomCrestMax { get; init; } = 99_171_212L;
        public int[] KitTypes { get; init; } = { 0, 1, 2, 3, 4, 40, 41, 42, 43, 44 };
        public int MaxKitTeamId { get; init; } = 200_000;
        public int MaxKitVariant { get; init; } = 3;
        public int MaxItemId { get; init; } = 200_000;
        public int MaxItemVariant { get; init; } = 4;
        public int MaxMiscId { get; init; } = 20_000;
        public int MaxHairId { get; init; } = 5_000;
        /// <summary>
        /// When true, unfiltered generation also covers staff heads, team crests, kits, items, misc
        /// assets and hair, which are otherwise skipped.
        /// </summary>
        public bool ForceLowDensity { get; init; }

        public static ImageAssetBounds Default { get; } = new();
        public static ImageAssetBounds Full { get; } = new() { ForceLowDensity = true };
    }
}
