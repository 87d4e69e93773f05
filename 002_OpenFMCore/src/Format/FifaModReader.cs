/*
 * Parses a mod container from a file or a seekable stream in one forward pass and builds a single
 * FifaMod. After the magic it reads the version byte and game name, then the details header, icon,
 * screenshots and the discarded locale and initfs blocks. It continues with scripts and Lua
 * targets, then the bundle, EBX, RES, chunk, collector and bundle-ref-table records. The version
 * byte decides which optional fields exist, and the game name can set the data version that sizes
 * chunk H32 values. Payload bytes are not loaded; each record keeps a ResourceData whose offset
 * and length are later passed to ReadPayload.
 */
using System;
using System.IO;
using OpenFM.Core.IO;

namespace OpenFM.Core.Format;

/// <summary>
/// Reads a binary mod container. Files leading with the <c>FETM</c> or <c>FMAN</c> magic
/// are parsed directly; files leading with the <c>OFMI</c> recontainer magic are handed
/// to <see cref="FifaModRecontainer"/>.
/// </summary>
public static class FifaModReader
{
    public const uint FetmMagic = 0x4D544546; // "FETM"
    public const uint FifamanMagic = 0x4E414D46; // "FMAN"
    public const ulong LegacyMagic = 0x4C4F4F5441464946; // "FIFATOOL" little-endian

    /// <summary>
    /// Size of the metadata block at the end of every RES record, in every version.
    /// </summary>
    private const int ResMetaLength = 16;
    /// <summary>
    /// Number of trailing bytes after a non-empty icon in version 2 and later.
    /// </summary>
    private const int IconExtraV2Length = 8;

    /// <summary>
    /// Returns true when <paramref name="magic"/> is a supported
    /// mod container magic (FETM or FMAN).
    /// </summary>
    public static bool IsModContainerMagic(uint magic) =>
        magic == FetmMagic || magic == FifamanMagic;

    /// <summary>
    /// Cheap header peek - returns the GameName field.
    /// Returns false on any read error or unsupported magic.
    /// </summary>
    public static bool TryReadGameName(string filePath, out string gameName)
    {
        gameName = null;
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var r = new FifaBinaryReader(fs);
            // Only the magic, version byte and name are read, so the peek costs a few bytes. An
            // OFMI container fails this magic test and returns false, even though Read accepts it.
            var magic = r.ReadUInt32LittleEndian();
            if (IsModContainerMagic(magic))
            {
                // The version byte is skipped because Read also reads the name right after it in
                // every version.
                _ = r.ReadByte();
                gameName = r.ReadLengthPrefixedString();
                return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>Read a payload slice from <paramref name="filePath"/> at <c>data.FileOffset</c>.</summary>
    public static byte[] ReadPayload(string filePath, ResourceData data)
    {
        // Offsets from Read(filePath) use base 0, so this overload seeks straight to FileOffset. A
        // mod parsed from inside a larger stream needs the stream overload with its base.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Position = data.FileOffset;
        // Checked after seeking, so a length past the end of the file throws EndOfStreamException
        // before any buffer is allocated.
        EnsurePayloadAvailable(fs, data.Length);
        var buf = new byte[data.Length];
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>Read a payload slice from an arbitrary seekable stream.</summary>
    public static byte[] ReadPayload(Stream stream, long baseOffset, ResourceData data)
    {
        // Example: a baseOffset of 0x1000 and a FileOffset of 0x240 seek to 0x1240 before Length
        // bytes are read.
        stream.Position = baseOffset + data.FileOffset;
        EnsurePayloadAvailable(stream, data.Length);
        var buf = new byte[data.Length];
        stream.ReadExactly(buf);
        return buf;
    }

    /// <summary>
    /// Parse a file from disk. The returned <see cref="ResourceData.FileOffset"/>s are raw body
    /// offsets, independent of the source file's base.
    /// </summary>
    /// <param name="filePath">Mod container file.</param>
    /// <param name="dataVersion">Game data-format version (e.g. <see cref="DataVersion.Fc27"/>). Drives the H32 width on chunk records. When <see cref="DataVersion.Unknown"/>, we infer the value from the GameName field.</param>
    /// <param name="includeScreenshots">When false, screenshot bytes are skipped. Defaults to false.</param>
    /// <param name="expectedGameName">When set, the reader throws if the mod's recorded GameName field does not match (case-insensitive).</param>
    public static FifaMod Read(string filePath, DataVersion dataVersion = DataVersion.Unknown, bool includeScreenshots = false, string expectedGameName = null)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        // Passing base 0 makes every FileOffset in the result relative to the start of the file.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Read(fs, 0, filePath, dataVersion, includeScreenshots, expectedGameName);
    }

    /// <summary>
    /// Parse from a seekable stream starting at <paramref name="baseOffset"/>.
    /// FileOffset on child records are RAW body offsets - independent of the enclosing container's base.
    /// </summary>
    public static FifaMod Read(Stream stream, long baseOffset, string displayPath = null, DataVersion dataVersion = DataVersion.Unknown, bool includeScreenshots = false, string expectedGameName = null)
    {
        stream.Position = baseOffset;
        var r = new FifaBinaryReader(stream);
        var magic = r.ReadUInt32LittleEndian();

        // Recontainer dispatch: an OFMI container is unwrapped by FifaModRecontainer.
        if (magic == 0x494D464F /* "OFMI" */)
        {
            // All options pass through unchanged, and the recontainer's result is returned as is.
            return FifaModRecontainer.ReadMod(stream, baseOffset, displayPath, dataVersion, includeScreenshots, expectedGameName);
        }
        if (!IsModContainerMagic(magic))
        {
            // Last-chance check for legacy FIFATOOL containers.
            // These use a different layout and we don't parse them.
            r.Position = baseOffset;
            // Rereads the first eight bytes as one 64-bit value, because the legacy magic is wider
            // than the 32-bit value just read.
            var legacyProbe = r.ReadUInt64LittleEndian();
            if (legacyProbe == LegacyMagic)
                throw new NotSupportedException("Legacy FIFATOOL mod container is not supported yet.");
            throw new InvalidDataException(
                $"Not a valid mod file. Expected FETM magic 0x{FetmMagic:X8} " +
                $"or FMAN magic 0x{FifamanMagic:X8} " +
                $"(or OFMI 0x{0x494D464Fu:X8}) but got 0x{magic:X8}.");
        }
        // This byte gates every v2-only field below: header extra, icon extra, autorun scripts,
        // Lua arguments, data end, and the RES type/RID rule.
        var version = r.ReadByte();
        var gameName = r.ReadLengthPrefixedString();

        // The check runs right after the name, so a mod for another game is rejected before the
        // rest of the header is parsed. A null expectation disables it.
        if (expectedGameName != null && !gameName.Equals(expectedGameName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Mod game mismatch: expected {expectedGameName}, got {gameName}.");

        // Example: a stored name of fc26 is uppercased to FC26 and gives DataVersion.Fc26; a name
        // not in the list leaves the value Unknown.
        if (dataVersion == DataVersion.Unknown) dataVersion = InferDataVersion(gameName);

        var gameVersion = r.ReadUInt24LittleEndian();
        // Version 1 files have no such field, so it is 0 there.
        var headerExtraV2 = version >= 2 ? r.ReadUInt32LittleEndian() : 0;

        var title = r.ReadLengthPrefixedString();
        var author = r.ReadLengthPrefixedString();
        var mainCategory = (ModMainCategory)r.ReadByte();
        var subCategoryId = r.ReadByte();
        var customCategory = r.ReadLengthPrefixedString();
        var secondCustomCategory = r.ReadLengthPrefixedString();
        var detailsVersion = r.ReadLengthPrefixedString();
        var description = r.ReadLengthPrefixedString();
        var websiteLink = r.ReadLengthPrefixedString();
        var discordLink = r.ReadLengthPrefixedString();
        var patreonLink = r.ReadLengthPrefixedString();
        var twitterLink = r.ReadLengthPrefixedString();
        var youTubeLink = r.ReadLengthPrefixedString();
        var instagramLink = r.ReadLengthPrefixedString();
        var facebookLink = r.ReadLengthPrefixedString();
        var customLink = r.ReadLengthPrefixedString();
        var iconLength = r.Read7BitEncodedInt();
        // A declared icon size larger than the rest of the stream fails with InvalidDataException
        // before any bytes are read.
        EnsureAvailable(stream, iconLength);
        var icon = r.ReadBytes(iconLength);
        // The eight extra bytes exist only in version 2 and only after a non-empty icon; a
        // zero-length icon is followed directly by the screenshot count.
        var iconExtraV2 = (version >= 2 && icon.Length != 0)
            ? r.ReadBytes(IconExtraV2Length)
            : Array.Empty<byte>();

        var screenshotCount = r.Read7BitEncodedInt();
        var screenshots = new System.Collections.Generic.List<byte[]>();
        for (var i = 0; i < screenshotCount; i++)
        {
            var sLen = r.Read7BitEncodedInt();
            // Validated even when skipping, so a bad length throws whatever includeScreenshots is.
            // The count is kept in ScreenshotsCount either way.
            EnsureAvailable(stream, sLen);
            if (includeScreenshots) screenshots.Add(r.ReadBytes(sLen));
            else r.Skip(sLen);
        }

        // Each locale entry is two strings, read only to advance the position; only the count
        // reaches ModDetails.
        var localeIniFileCount = r.Read7BitEncodedInt();
        for (var i = 0; i < localeIniFileCount; i++)
        {
            _ = r.ReadLengthPrefixedString();
            _ = r.ReadLengthPrefixedString();
        }

        // Each initfs entry is a name plus a length-prefixed blob. Both are skipped, and only the
        // count is kept.
        var initFsFileCount = r.Read7BitEncodedInt();
        for (var i = 0; i < initFsFileCount; i++)
        {
            _ = r.ReadLengthPrefixedString();
            var sLen = r.Read7BitEncodedInt();
            r.Skip(sLen);
        }

        // Stays 0 for version 1, which has no autorun block.
        var autorunScriptFileCount = 0;
        var autorunScripts = new System.Collections.Generic.List<AutorunScriptFile>();
        if (version >= 2)
        {
            autorunScriptFileCount = r.Read7BitEncodedInt();
            for (var i = 0; i < autorunScriptFileCount; i++)
            {
                var name = r.ReadLengthPrefixedString();
                var len = r.Read7BitEncodedInt();
                EnsureAvailable(stream, len);
                autorunScripts.Add(new AutorunScriptFile(name, r.ReadBytes(len)));
            }
        }

        // v2 stores only the PlayerLua block; v1 stores PlayerLua and PlayerKitLua blocks.
        var (playerLua, playerKitLua) = version >= 2
            ? (ReadLuaBlock(r, version), new System.Collections.Generic.List<LuaTarget>())
            : (ReadLuaBlock(r, version), ReadLuaBlock(r, version));

        // Counts come from the parsed lists, so PlayerKitLuaTargetCount is always 0 for version 2.
        var playerLuaTargetCount = playerLua.Count;
        var playerKitLuaTargetCount = playerKitLua.Count;

        // This is the base for every EBX, RES and chunk record offset below. The sum is a body
        // offset and does not yet include the container's baseOffset.
        var chunksOffset = r.ReadUInt32LittleEndian();
        var dataEnd = version >= 2 ? r.ReadUInt64LittleEndian() : 0UL;

        // Section counts are 24-bit, so each is at most 16,777,215. The count is checked against
        // the remaining bytes because every record takes at least one byte.
        var splitBundlesCount = (uint)r.ReadUInt24LittleEndian();
        EnsureAvailable(stream, splitBundlesCount);
        var splitBundles = new AddedBundle[splitBundlesCount];
        for (var i = 0; i < splitBundlesCount; i++)
        {
            // Object initializers run in textual order, which matches the order on disk: name,
            // 64-bit hash, then 32-bit superbundle hash.
            splitBundles[i] = new AddedBundle
            {
                Name = r.ReadLengthPrefixedString(),
                NameHash = r.ReadUInt64LittleEndian(),
                SuperBundleHash = r.ReadUInt32LittleEndian(),
            };
        }

        var ebxCount = (uint)r.ReadUInt24LittleEndian();
        EnsureAvailable(stream, ebxCount);
        var ebx = new EbxEntry[ebxCount];
        for (var i = 0; i < ebxCount; i++)
        {
            var name = r.ReadLengthPrefixedString();
            var flags = (EbxFlags)r.ReadByte();
            var sha = r.ReadSha1();
            // The offset is variable-length and relative to chunksOffset; the length and original
            // size follow it.
            var offset = r.Read7BitEncodedLong();
            var len = r.Read7BitEncodedInt();
            var origSize = (uint)r.Read7BitEncodedInt();
            uint brtHash = 0;
            string brtPath = null;
            string parentPath = null;
            // The parent path is present only inside the bundle-ref-table block;
            // HasParentBundleRef alone reads nothing.
            if (flags.HasFlag(EbxFlags.AddToBundleRefTable))
            {
                brtHash = r.ReadUInt32LittleEndian();
                brtPath = r.ReadLengthPrefixedString();
                if (flags.HasFlag(EbxFlags.HasParentBundleRef))
                    parentPath = r.ReadLengthPrefixedString();
            }
            // When HasAddedBundles is clear, no bytes are consumed and the entry gets an empty
            // array.
            var added = ReadAddedBundleHashes(r, flags.HasFlag(EbxFlags.HasAddedBundles));
            // Example: a chunksOffset of 0x200 and a stored offset of 0x40 give a FileOffset of
            // 0x240.
            ebx[i] = new EbxEntry
            {
                Name = name,
                Flags = flags,
                BrtNameHash = brtHash,
                BundleRefPath = brtPath,
                ParentBundleRefPath = parentPath,
                BundleRefOnly = flags.HasFlag(EbxFlags.BundleRefOnly),
                BundleAssignmentOnly = flags.HasFlag(EbxFlags.BundleAssignmentOnly),
                Data = new ResourceData
                {
                    Sha1 = sha,
                    FileOffset = chunksOffset + offset,
                    Length = len,
                    OriginalSize = origSize,
                    AddedBundleHashes = added,
                },
            };
        }

        var resCount = (uint)r.ReadUInt24LittleEndian();
        EnsureAvailable(stream, resCount);
        var res = new ResEntry[resCount];
        for (var i = 0; i < resCount; i++)
        {
            var name = r.ReadLengthPrefixedString();
            var flags = (ResFlags)r.ReadByte();
            var sha = r.ReadSha1();
            var offset = r.Read7BitEncodedLong();
            var len = r.Read7BitEncodedInt();
            var origSize = (uint)r.Read7BitEncodedInt();
            // RES entries always carry an added-bundle table; type and RID follow it
            // on v1, and on v2 only when the table is non-empty.
            var added = ReadAddedBundleHashes(r, true);
            var resType = (version >= 2 && added.Length == 0) ? 0 : r.ReadUInt32LittleEndian();
            var resRid = (version >= 2 && added.Length == 0) ? 0 : r.ReadUInt64LittleEndian();
            // The 16-byte metadata is read in every version, even when the type and RID were
            // omitted.
            var resMeta = r.ReadBytes(ResMetaLength);
            res[i] = new ResEntry
            {
                Name = name,
                Flags = flags,
                ResType = resType,
                ResRid = resRid,
                ResMeta = resMeta,
                BundleAssignmentOnly = flags.HasFlag(ResFlags.BundleAssignmentOnly),
                Data = new ResourceData
                {
                    Sha1 = sha,
                    FileOffset = chunksOffset + offset,
                    Length = len,
                    OriginalSize = origSize,
                    AddedBundleHashes = added,
                },
            };
        }

        var chunkCount = (uint)r.ReadUInt24LittleEndian();
        EnsureAvailable(stream, chunkCount);
        var chunks = new ChunkEntry[chunkCount];
        for (var i = 0; i < chunkCount; i++)
        {
            // Chunks are keyed by GUID and carry no name. Their flags field is 16 bits wide,
            // unlike the one-byte EBX and RES flags.
            var id = r.ReadGuid();
            var sha = r.ReadSha1();
            var flags = (ChunkFlags)r.ReadUInt16LittleEndian();
            var offset = r.Read7BitEncodedLong();
            var len = r.Read7BitEncodedInt();

            // The logical offset and size are read only when their flag is set; otherwise they
            // default to 0.
            uint logicalOffset = flags.HasFlag(ChunkFlags.HasLogicalOffset) ? (uint)r.Read7BitEncodedInt() : 0U;
            uint logicalSize = flags.HasFlag(ChunkFlags.HasLogicalSize) ? (uint)r.Read7BitEncodedInt() : 0U;
            // Example: a stored 32-bit value of -1 is cast to uint before widening, so it becomes
            // 0x00000000FFFFFFFF rather than a sign-extended value.
            ulong h32 = 0;
            if (flags.HasFlag(ChunkFlags.HasH32))
            {
                h32 = H32Is64Bit(dataVersion) ? r.ReadUInt64LittleEndian() : (uint)r.ReadInt32LittleEndian();
            }
            ulong legacyNameHash = 0;
            string legacyName = null;
            // Legacy chunks carry a 64-bit name hash followed by the name string.
            if (flags.HasFlag(ChunkFlags.IsLegacy))
            {
                legacyNameHash = r.ReadUInt64LittleEndian();
                legacyName = r.ReadLengthPrefixedString();
            }
            var added = ReadAddedBundleHashes(r, flags.HasFlag(ChunkFlags.HasAddedBundles));
            // Read last, after the added-bundle table, and only when AddToSuperBundle is set.
            var superBundle = flags.HasFlag(ChunkFlags.AddToSuperBundle) ? (uint)r.ReadUInt32LittleEndian() : 0U;

            // Chunk records store no original size, so OriginalSize is always 0 for them.
            chunks[i] = new ChunkEntry
            {
                Id = id,
                Flags = flags,
                LogicalOffset = logicalOffset,
                LogicalSize = logicalSize,
                H32 = h32,
                LegacyFileName = legacyName,
                LegacyFileNameHash = legacyNameHash,
                SuperBundleHash = superBundle,
                BundleAssignmentOnly = flags.HasFlag(ChunkFlags.BundleAssignmentOnly),
                Data = new ResourceData
                {
                    Sha1 = sha,
                    FileOffset = chunksOffset + offset,
                    Length = len,
                    OriginalSize = 0,
                    AddedBundleHashes = added,
                },
            };
        }

        var collectorCount = r.Read7BitEncodedInt();
        // Paths compare case-insensitively, so two paths that differ only in case collapse to one
        // entry holding the later record's values.
        var collectors = new System.Collections.Generic.Dictionary<string, CollectorTarget>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < collectorCount; i++)
        {
            var path = r.ReadLengthPrefixedString();
            // The initializer order of GUID, byte and 32-bit hash is the read order; any nonzero
            // byte counts as InPatch.
            collectors[path] = new CollectorTarget
            {
                ManifestChunkId = r.ReadGuid(),
                InPatch = r.ReadByte() != 0,
                SuperBundleHash = r.ReadUInt32LittleEndian(),
            };
        }

        var brtCount = r.Read7BitEncodedInt();
        // A repeated hash overwrites the earlier path.
        var brtTables = new System.Collections.Generic.Dictionary<uint, string>();
        for (var i = 0; i < brtCount; i++)
        {
            var hash = r.ReadUInt32LittleEndian();
            brtTables[hash] = r.ReadLengthPrefixedString();
        }

        // Collects the header strings read at the start together with the section counts;
        // screenshots are appended afterwards.
        var details = new ModDetails
        {
            Title = title,
            Author = author,
            MainCategory = mainCategory,
            SubCategoryId = subCategoryId,
            CustomCategory = customCategory,
            SecondCustomCategory = secondCustomCategory,
            Version = detailsVersion,
            Description = description,
            WebsiteLink = websiteLink,
            DiscordLink = discordLink,
            PatreonLink = patreonLink,
            TwitterLink = twitterLink,
            YouTubeLink = youTubeLink,
            InstagramLink = instagramLink,
            FacebookLink = facebookLink,
            CustomLink = customLink,
            Icon = icon,
            ScreenshotsCount = (uint)screenshotCount,
            LocaleIniFileCount = localeIniFileCount,
            InitFsFileCount = initFsFileCount,
            AutorunScriptFileCount = autorunScriptFileCount,
            PlayerLuaTargetCount = playerLuaTargetCount,
            PlayerKitLuaTargetCount = playerKitLuaTargetCount,
        };
        // The list is empty when includeScreenshots was false. Screenshots then stays empty while
        // ScreenshotsCount still reports the stored count.
        foreach (var screenshot in screenshots)
            details.Screenshots.Add(screenshot);

        // A null displayPath gives an empty FilePath and Filename; otherwise Filename is the last
        // path segment.
        return new FifaMod
        {
            FilePath = displayPath ?? "",
            Filename = string.IsNullOrEmpty(displayPath) ? "" : System.IO.Path.GetFileName(displayPath),
            GameName = gameName,
            GameVersion = gameVersion,
            ModVersion = version,
            HeaderExtraV2 = headerExtraV2,
            IconExtraV2 = iconExtraV2,
            DataEndV2 = dataEnd,
            Details = details,
            AutorunScripts = autorunScripts,
            PlayerLua = playerLua,
            PlayerKitLua = playerKitLua,
            Ebx = ebx,
            Res = res,
            Chunks = chunks,
            AddedBundles = splitBundles,
            Collectors = collectors,
            BundleRefTables = brtTables,
        };
    }

    /// <summary>
    /// Reads a count of targets, each one a key followed by a count of script strings. From version
    /// 2 every script is followed by its own argument list, so Args[j] belongs to Scripts[j].
    /// Version 1 leaves Args empty.
    /// </summary>
    static System.Collections.Generic.List<LuaTarget> ReadLuaBlock(FifaBinaryReader r, byte modVersion)
    {
        var count = r.Read7BitEncodedInt();
        var list = new System.Collections.Generic.List<LuaTarget>();
        for (var i = 0; i < count; i++)
        {
            var key = r.ReadLengthPrefixedString();
            var t = new LuaTarget { Key = key };
            var entries = r.Read7BitEncodedInt();
            for (var j = 0; j < entries; j++)
            {
                t.Scripts.Add(r.ReadLengthPrefixedString());
                if (modVersion >= 2)
                {
                    var a = r.Read7BitEncodedInt();
                    var argsList = new System.Collections.Generic.List<string>();
                    for (var k = 0; k < a; k++)
                        argsList.Add(r.ReadLengthPrefixedString());
                    t.Args.Add(argsList);
                }
            }
            list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// Returns an empty array without reading anything when the table is absent. Otherwise it reads
    /// a count and then that many 64-bit hashes, so a stored count of 0 costs a single byte.
    /// </summary>
    static ulong[] ReadAddedBundleHashes(FifaBinaryReader r, bool present)
    {
        if (!present) return Array.Empty<ulong>();
        var n = r.Read7BitEncodedInt();
        if (n == 0) return Array.Empty<ulong>();
        var hashes = new System.Collections.Generic.List<ulong>();
        for (var i = 0; i < n; i++)
            hashes.Add(r.ReadUInt64LittleEndian());
        return hashes.ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException for header counts or lengths that are negative or larger than
    /// the bytes left; a value equal to the remainder passes.
    /// </summary>
    static void EnsureAvailable(Stream stream, long count)
    {
        if (count < 0 || count > stream.Length - stream.Position)
            throw new InvalidDataException($"Declared count or length {count} exceeds the remaining container data.");
    }

    /// <summary>
    /// Uses the same bounds rule as EnsureAvailable but throws EndOfStreamException, because it
    /// guards payload reads made after parsing.
    /// </summary>
    static void EnsurePayloadAvailable(Stream stream, long length)
    {
        if (length < 0 || length > stream.Length - stream.Position)
            throw new EndOfStreamException($"Payload length {length} exceeds the remaining stream data.");
    }

    /// <summary>Chunk H32 fields are 64-bit from FC26 (Frostbite 2024.1.2) on and 32-bit before; the writer and
    /// FifaModDocument.CaptureFrom use the same rule.</summary>
    internal static bool H32Is64Bit(DataVersion dataVersion) => dataVersion >= DataVersion.Fc26;

    /// <summary>Coarse data-version guess from the game name.</summary>
    static DataVersion InferDataVersion(string gameName) => gameName.ToUpperInvariant() switch
    {
        "FC27" => DataVersion.Fc27,
        "FC26" => DataVersion.Fc26,
        "FC25" => DataVersion.Fc25,
        "FC24" => DataVersion.Fc24,
        "FIFA23" => DataVersion.Fifa23,
        "FIFA22" => DataVersion.Fifa22,
        "FIFA21" => DataVersion.Fifa21,
        _ => DataVersion.Unknown,
    };
}
