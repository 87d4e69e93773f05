/*
 * Decodes a FETM/FMAN mod container from a stream into an editable in-memory document, and lets
 * new EBX entries be appended afterwards. CaptureFrom reads the header and manifest, then media,
 * locale, init and autorun files and Lua blocks, then the entry tables in fixed order: added
 * bundles, EBX, RES, chunks, collectors and bundle-ref tables. Many fields are read only when
 * ModVersion is at least 2 or when a flag bit is set, so moving or dropping one read shifts every
 * later field. After the tables, DataBase is checked against the table end, any gap bytes are
 * kept, and the raw data section is optionally copied. The game name selects a data version, and
 * that version decides how wide each chunk's H32 value is.
 */
using OpenFM.Core.IO;

namespace OpenFM.Core.Format;

/// <summary>
/// A decoded, editable FETM/FMAN container — the mod manifest plus every entry's metadata and the raw data section
/// that holds the <b>compressed</b> payloads.
/// </summary>
public sealed class FifaModDocument
{
    #region cursor attributes
    /// <remarks>Header game version (u24).</remarks>
    public uint GameVersion { get; set; }

    /// <summary>u32 read immediately after GameVersion, v2 only — no role decoded yet.</summary>
    public uint HeaderExtraV2 { get; set; }

    /// <summary>Optional opaque raw bytes after the icon, v2 only and only present when the icon is non-empty.</summary>
    public byte[] IconExtraV2 { get; set; } = [];

    /// <summary>u64 read right after <see cref="DataBase"/>, v2 only.</summary>
    public ulong DataEndV2 { get; set; }

    public byte SubCategoryId { get; set; }

    /// <summary>The declared data-section start, relative to the container start; bytes between the end of the tables
    /// and this offset are kept in <see cref="PreDataGap"/>.</summary>
    public uint DataBase { get; set; }
    #endregion

    #region manifest
    /// <summary>
    /// Defaults to 1, so a document built by NewMod has the v1 layout; during capture this byte
    /// gates every v2-only field.
    /// </summary>
    public byte ModVersion { get; set; } = 1;
    /// <summary>
    /// Also feeds ResolvedDataVersion, and any name that InferDataVersion does not recognize
    /// resolves to Fc26.
    /// </summary>
    public string GameName { get; set; } = "FC26";
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public ModMainCategory MainCategory { get; set; } = ModMainCategory.Other;
    public string CustomCategory { get; set; } = "";
    public string SecondCustomCategory { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public string Description { get; set; } = "";
    public string WebsiteLink { get; set; } = "";
    public string DiscordLink { get; set; } = "";
    public string PatreonLink { get; set; } = "";
    public string TwitterLink { get; set; } = "";
    public string YouTubeLink { get; set; } = "";
    public string InstagramLink { get; set; } = "";
    public string FacebookLink { get; set; } = "";
    public string CustomLink { get; set; } = "";
    public byte[] Icon { get; set; } = [];
    /// <summary>
    /// These collections are get-only: capture fills them in place, and callers edit them rather
    /// than replace them.
    /// </summary>
    public List<byte[]> Screenshots { get; } = new();
    public List<LocaleIniFile> LocaleIni { get; } = new();
    public List<InitFsFile> InitFs { get; } = new();
    public List<AutorunScriptFile> AutorunScripts { get; } = new();
    public List<LuaTarget> PlayerLua { get; } = new();
    public List<LuaTarget> PlayerKitLua { get; } = new();
    public List<DocAddedBundle> AddedBundles { get; } = new();
    public List<DocEbx> Ebx { get; } = new();
    public List<DocRes> Res { get; } = new();
    public List<DocChunk> Chunks { get; } = new();
    public List<DocCollector> Collectors { get; } = new();
    public List<DocBrt> BundleRefTables { get; } = new();

    /// <summary>Raw bytes from <see cref="DataBase"/> to the container end.</summary>
    public byte[] DataSection { get; set; } = [];

    /// <summary>Bytes between the end of the tables and <see cref="DataBase"/>.</summary>
    public byte[] PreDataGap { get; set; } = [];
    #endregion

    #region factory methods
    /// <summary>
    /// Leaves every other member at its default: ModVersion 1, DataBase 0, and empty tables,
    /// DataSection and PreDataGap.
    /// </summary>
    public static FifaModDocument NewMod(string gameName, uint gameVersion, string title, string author, string version = "1.0")
        => new() { GameName = gameName, GameVersion = gameVersion, Title = title, Author = author, Version = version };

    /// <summary>
    /// Captures a decoded <see cref="FifaModDocument"/> from a container file (the container starts at offset 0).
    /// </summary>
    public static FifaModDocument CaptureFrom(string filePath)
    {
        // The stream is disposed on return, which is fine here because this path reads the data
        // section fully into DataSection first.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return CaptureFrom(stream, 0);
    }
    #endregion

    /// <summary>
    /// Reads to the end of the stream and captures the data section.
    /// </summary>
    public static FifaModDocument CaptureFrom(Stream stream, long baseOffset)
        => CaptureFrom(stream, baseOffset, null, true);

    /// <remarks><paramref name="modEnd"/> = offset one past the container's last byte; <c>stream.Length</c> when null.
    /// With <paramref name="captureDataSection"/>=<see langword="false"/> the data-section bytes are not read and the
    /// captured document's <c>DataSection</c> stays EMPTY.</remarks>
    public static FifaModDocument CaptureFrom(Stream stream, long baseOffset, long? modEnd, bool captureDataSection)
    {
        // All stored offsets, DataBase included, are relative to baseOffset, so a container
        // embedded inside a larger stream reads the same as a standalone file.
        stream.Position = baseOffset;
        var r = new FifaBinaryReader(stream); // FIFA-native little-endian + 7-bit strings
        var magic = r.ReadUInt32LittleEndian();
        // A stream with this magic is handed whole to FifaModRecontainer with the same arguments,
        // and nothing more is read here.
        if (magic == 0x494D464Fu)
            return FifaModRecontainer.Capture(stream, baseOffset, modEnd, captureDataSection);

        // Any other magic must pass IsModContainerMagic; otherwise capture stops with
        // InvalidDataException before any field is read.
        if (!FifaModReader.IsModContainerMagic(magic))
            throw new InvalidDataException($"Not a FETM/FMAN container (magic 0x{magic:X8}).");

        var doc = new FifaModDocument { ModVersion = r.ReadByte() };
        doc.GameName = r.ReadLengthPrefixedString();
        // The data version is worked out up front because the chunk table needs it to size H32
        // values.
        var dataVersion = InferDataVersion(doc.GameName);
        doc.GameVersion = r.ReadUInt24LittleEndian();
        if (doc.ModVersion >= 2) doc.HeaderExtraV2 = r.ReadUInt32LittleEndian();              // v2-only (not present in v1)
        doc.Title = r.ReadLengthPrefixedString();
        doc.Author = r.ReadLengthPrefixedString();
        doc.MainCategory = (ModMainCategory)r.ReadByte();
        doc.SubCategoryId = r.ReadByte();
        doc.CustomCategory = r.ReadLengthPrefixedString();
        doc.SecondCustomCategory = r.ReadLengthPrefixedString();
        doc.Version = r.ReadLengthPrefixedString();
        doc.Description = r.ReadLengthPrefixedString();
        doc.WebsiteLink = r.ReadLengthPrefixedString();
        doc.DiscordLink = r.ReadLengthPrefixedString();
        doc.PatreonLink = r.ReadLengthPrefixedString();
        doc.TwitterLink = r.ReadLengthPrefixedString();
        doc.YouTubeLink = r.ReadLengthPrefixedString();
        doc.InstagramLink = r.ReadLengthPrefixedString();
        doc.FacebookLink = r.ReadLengthPrefixedString();
        doc.CustomLink = r.ReadLengthPrefixedString();
        // The icon is a 7-bit length followed by that many bytes; a length of 0 gives an empty
        // icon, and then the v2 trailer is not read.
        doc.Icon = r.ReadBytes(r.Read7BitEncodedInt());
        // For example, a v2 icon of 1200 bytes is followed by exactly 8 trailer bytes, which are
        // kept opaque in IconExtraV2.
        if (doc.ModVersion >= 2 && doc.Icon.Length > 0) doc.IconExtraV2 = r.ReadBytes(8);      // v2-only: optional trailer, only when icon non-empty

        var screenshotList = r.Read7BitEncodedInt();
        for (var i = 0; i < screenshotList; i++)
            doc.Screenshots.Add(r.ReadBytes(r.Read7BitEncodedInt()));
        var localeLen = r.Read7BitEncodedInt();
        for (var i = 0; i < localeLen; i++)
            doc.LocaleIni.Add(new LocaleIniFile(r.ReadLengthPrefixedString(), r.ReadLengthPrefixedString()));
        var initLen = r.Read7BitEncodedInt();
        for (var i = 0; i < initLen; i++)
        {
            var name = r.ReadLengthPrefixedString();
            var bytes = r.ReadBytes(r.Read7BitEncodedInt());
            doc.InitFs.Add(new InitFsFile(name, bytes));
        }
        // In v2 only one Lua block follows the autorun files, so PlayerKitLua stays empty. In v1
        // there are no autorun files and two Lua blocks are read.
        if (doc.ModVersion >= 2)                                                              // v2: AutorunScriptFiles (filename+bytes) precede the lua block
        {
            var autorunCount = r.Read7BitEncodedInt();
            for (var i = 0; i < autorunCount; i++)
            {
                var fileName = r.ReadLengthPrefixedString();
                var bytes = r.ReadBytes(r.Read7BitEncodedInt());
                doc.AutorunScripts.Add(new AutorunScriptFile(fileName, bytes));
            }
            CaptureLuaBlock(r, doc.PlayerLua, doc.ModVersion);
        }
        else
        {
            CaptureLuaBlock(r, doc.PlayerLua, doc.ModVersion);
            CaptureLuaBlock(r, doc.PlayerKitLua, doc.ModVersion);
        }
        // This u32 is the declared start of the data section, relative to the container; it is
        // checked against the table end only after all tables are read.
        doc.DataBase = r.ReadUInt32LittleEndian();
        if (doc.ModVersion >= 2) doc.DataEndV2 = r.ReadUInt64LittleEndian();               // v2-only

        // AddedBundles
        var bundleCount = (int)r.ReadUInt24LittleEndian();
        for (var i = 0; i < bundleCount; i++)
        {
            doc.AddedBundles.Add(new DocAddedBundle { Name = r.ReadLengthPrefixedString(), NameHash = r.ReadUInt64LittleEndian(), SuperBundleHash = r.ReadUInt32LittleEndian() });
        }

        // EBX
        var ebxCount = (int)r.ReadUInt24LittleEndian();
        for (var i = 0; i < ebxCount; i++)
        {
            var e = new DocEbx
            {
                Name = r.ReadLengthPrefixedString(),
                Flags = (EbxFlags)r.ReadByte(),
                Sha1 = r.ReadSha1(),
                OffsetDelta = r.Read7BitEncodedLong(),
                Length = r.Read7BitEncodedInt(),
                OriginalSize = (uint)r.Read7BitEncodedInt(),
            };
            // The bundle-ref hash and path exist only with AddToBundleRefTable. The parent path is
            // nested inside that, so HasParentBundleRef alone reads nothing.
            if (e.Flags.HasFlag(EbxFlags.AddToBundleRefTable))
            {
                e.BrtNameHash = r.ReadUInt32LittleEndian();
                e.BundleRefPath = r.ReadLengthPrefixedString();
                if (e.Flags.HasFlag(EbxFlags.HasParentBundleRef))
                    e.ParentBundleRefPath = r.ReadLengthPrefixedString();
            }
            // The added-bundle hash list comes after the bundle-ref fields, and its count is read
            // only when HasAddedBundles is set.
            e.AddedBundleHashes = CaptureAddedBundleHashes(r, e.Flags.HasFlag(EbxFlags.HasAddedBundles));
            doc.Ebx.Add(e);
        }

        // RES
        var resCount = (int)r.ReadUInt24LittleEndian();
        for (var i = 0; i < resCount; i++)
        {
            var e = new DocRes
            {
                Name = r.ReadLengthPrefixedString(),
                Flags = (ResFlags)r.ReadByte(),
                Sha1 = r.ReadSha1(),
                OffsetDelta = r.Read7BitEncodedLong(),
                Length = r.Read7BitEncodedInt(),
                OriginalSize = (uint)r.Read7BitEncodedInt(),
            };
            // RES entries always carry the hash-list count whatever their flags are, so true is
            // passed here instead of a flag test.
            e.AddedBundleHashes = CaptureAddedBundleHashes(r, hasAddedBundlesBit: true);
            // In v2, ResType+ResRid is absent when the entry has no added bundles; ResMeta is unconditional.
            if (doc.ModVersion < 2 || e.AddedBundleHashes.Length > 0)
            {
                e.ResType = r.ReadUInt32LittleEndian();
                e.ResRid = r.ReadUInt64LittleEndian();
            }
            e.ResMeta = r.ReadBytes(16);
            doc.Res.Add(e);
        }

        // Chunks
        var chunkCount = (int)r.ReadUInt24LittleEndian();
        for (var i = 0; i < chunkCount; i++)
        {
            // Unlike EBX and RES entries, a chunk stores its SHA1 before its flags, and the flags
            // are a u16 rather than a byte.
            var e = new DocChunk
            {
                Id = r.ReadGuid(),
                Sha1 = r.ReadSha1(),
                Flags = (ChunkFlags)r.ReadUInt16LittleEndian(),
                OffsetDelta = r.Read7BitEncodedLong(),
                Length = r.Read7BitEncodedInt(),
            };
            if (e.Flags.HasFlag(ChunkFlags.HasLogicalOffset)) e.LogicalOffset = (uint)r.Read7BitEncodedInt();
            if (e.Flags.HasFlag(ChunkFlags.HasLogicalSize)) e.LogicalSize = (uint)r.Read7BitEncodedInt();
            // H32 takes 8 bytes when H32Is64Bit returns true for the data version. Otherwise it
            // takes 4 signed bytes cast to uint, so a negative value such as -1 is stored as
            // 4294967295.
            if (e.Flags.HasFlag(ChunkFlags.HasH32)) e.H32 = FifaModReader.H32Is64Bit(dataVersion) ? r.ReadUInt64LittleEndian() : (uint)r.ReadInt32LittleEndian();
            if (e.Flags.HasFlag(ChunkFlags.IsLegacy))
            {
                // The legacy name hash is stored before the name string, so these two reads must
                // stay in this order.
                e.LegacyFileNameHash = r.ReadUInt64LittleEndian();
                e.LegacyFileName = r.ReadLengthPrefixedString();
            }
            e.AddedBundleHashes = CaptureAddedBundleHashes(r, e.Flags.HasFlag(ChunkFlags.HasAddedBundles));
            // The superbundle hash is the last chunk field, after the added-bundle hashes.
            if (e.Flags.HasFlag(ChunkFlags.AddToSuperBundle)) e.SuperBundleHash = r.ReadUInt32LittleEndian();
            doc.Chunks.Add(e);
        }

        // Collectors
        var collectorCount = r.Read7BitEncodedInt();
        for (var i = 0; i < collectorCount; i++)
        {
            doc.Collectors.Add(new DocCollector
            {
                Key = r.ReadLengthPrefixedString(),
                ManifestChunkId = r.ReadGuid(),
                InPatch = r.ReadByte(),
                SuperBundleHash = r.ReadUInt32LittleEndian(),
            });
        }

        // BundleRefTables
        var brtCount = r.Read7BitEncodedInt();
        for (var i = 0; i < brtCount; i++)
        {
            doc.BundleRefTables.Add(new DocBrt { Key = r.ReadUInt32LittleEndian(), Value = r.ReadLengthPrefixedString() });
        }

        // The reader now sits at the end of the tables; subtracting baseOffset makes this
        // comparable with DataBase.
        var end = r.Position - baseOffset;                                           // end of the tables, relative to the container
        var dataStart = (long)doc.DataBase;
        // For example, tables ending at 900 with DataBase 1024 leave a 124-byte gap that is kept
        // in PreDataGap. A DataBase of 800 would make capture throw here.
        if (dataStart < end) throw new InvalidDataException($"DataBase ({dataStart}) precedes end of tables ({end}); container is malformed.");
        if (baseOffset + dataStart > stream.Length) throw new InvalidDataException($"DataBase ({dataStart}) lies beyond the end of the stream; container is malformed.");
        if (dataStart > end)                                                         // keep the bytes between the table end and the declared data base
        {
            // The gap is read starting at the table end, so it holds exactly the bytes up to
            // DataBase.
            r.Position = baseOffset + end;
            doc.PreDataGap = r.ReadBytes((int)(dataStart - end));
        }

        // Data section keeps its raw bytes; with modEnd given, the section ends there, otherwise at the stream end.
        if (!captureDataSection) return doc;                                          // header-half only
        stream.Position = baseOffset + dataStart;
        // modEnd is an absolute stream position. For example, baseOffset 4096, DataBase 1024 and
        // modEnd 10000 give a readLen of 10000 − 5120 = 4880 bytes.
        var dataEnd = modEnd ?? stream.Length;
        var readLen = dataEnd - (baseOffset + dataStart);
        // The checked cast throws OverflowException rather than truncating when the section is
        // larger than int.MaxValue bytes.
        doc.DataSection = r.ReadBytes(checked((int)readLen));

        return doc;
    }
    #region composer methods

    /// <summary>
    /// Adds an EBX entry (compressed payload — e.g. FifaCodec.Compress output) and returns it; caller sets state flags via
    /// its attributes.
    /// </summary>
    public DocEbx AddEbx(string name, byte[] compressedPayload, uint originalSize, EbxFlags flags = EbxFlags.IsDirectlyModified)
    {
        // The SHA1 and Length are taken from the compressed bytes, and OffsetDelta stays 0. The
        // bytes live in Payload, unlike captured entries, whose bytes stay in DataSection.
        var entry = new DocEbx
        {
            Name = name,
            Flags = flags,
            Sha1 = System.Security.Cryptography.SHA1.HashData(compressedPayload),
            Length = compressedPayload.Length,
            OriginalSize = originalSize,
            Payload = compressedPayload,
        };
        Ebx.Add(entry);
        return entry;
    }
    #endregion

    #region original members
    /// <summary>
    /// Reads a count of targets, and for each target its key, a script count and each script
    /// string. In v2 each script is followed by its own counted argument list, so Args stays
    /// one-to-one with Scripts; in v1 Args stays empty.
    /// </summary>
    private static void CaptureLuaBlock(FifaBinaryReader r, List<LuaTarget> into, byte modVersion)
    {
        var n = r.Read7BitEncodedInt();
        for (var i = 0; i < n; i++)
        {
            var target = new LuaTarget { Key = r.ReadLengthPrefixedString() };
            var scriptCount = r.Read7BitEncodedInt();
            for (var s = 0; s < scriptCount; s++)
            {
                target.Scripts.Add(r.ReadLengthPrefixedString());
                if (modVersion >= 2)                                                   // v2 per-overload arg lists
                {
                    var argc = r.Read7BitEncodedInt();
                    var args = new List<string>();
                    for (var a = 0; a < argc; a++) args.Add(r.ReadLengthPrefixedString());
                    target.Args.Add(args);
                }
            }
            into.Add(target);
        }
    }

    /// <summary>
    /// When the bit is clear nothing is read. When the count is zero or negative only the count is
    /// consumed, and either way the result is an empty array. Otherwise each hash takes 8 bytes.
    /// </summary>
    private static ulong[] CaptureAddedBundleHashes(FifaBinaryReader r, bool hasAddedBundlesBit)
    {
        if (!hasAddedBundlesBit) return [];
        var n = r.Read7BitEncodedInt();
        if (n <= 0) return [];
        var hashes = new List<ulong>();                                               // u64 hashes, stored uncompressed
        for (var i = 0; i < n; i++) hashes.Add(r.ReadUInt64LittleEndian());
        return hashes.ToArray();
    }

    /// <summary>
    /// Maps a mod header's game-name token to its data version — matched case-insensitively, defaulting to FC26 when
    /// the name is unrecognized.
    /// </summary>
    private static DataVersion InferDataVersion(string gameName)
        => gameName.ToUpperInvariant() switch
            {
                "FC27" => DataVersion.Fc27,
                "FC26" => DataVersion.Fc26,
                "FC25" => DataVersion.Fc25,
                "FC24" => DataVersion.Fc24,
                "FIFA23" => DataVersion.Fifa23,
                "FIFA22" => DataVersion.Fifa22,
                "FIFA21" => DataVersion.Fifa21,
                _ => DataVersion.Fc26,
            };

    /// <summary>
    /// This is recomputed from GameName on every access, so renaming the game also changes the
    /// resolved version.
    /// </summary>
    internal DataVersion ResolvedDataVersion => InferDataVersion(GameName);
    #endregion
}
