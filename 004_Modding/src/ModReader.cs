/*
 * Decodes mod package files into Mod objects. Callers either peek at the header with
 * TryReadGameName to filter by game, or call Read or ReadStream. Those check the first four bytes
 * for a known magic and go to ReadNewFormat; otherwise they rewind and, if the eight-byte legacy
 * signature matches, hand the reader to OldModReader. ReadNewFormat reads strictly in order
 * (metadata, icon, screenshots, locale and startup files, script changes, then the contents offset
 * and the bundle, ebx, res, chunk, manifest and bundle reference tables), so every field must be
 * consumed even when unused. Asset payloads are not loaded; each index entry records an absolute
 * file offset instead, and ModReaderSession shares one icon cache across many reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.IO;
using Modding.Categories;
using Sdk;
using Sdk.BundleRefTable;
using Sdk.Games;
using Sdk.IO;

namespace Modding;

public static class ModReader
{
	/// <summary>
	/// Byte count of the fixed metadata block that every res entry carries in the new format,
	/// whether or not the entry has meaningful meta.
	/// </summary>
	private const int ResMetaLength = 16;

	/// <summary>
	/// Reads only the game name from a mod file header. Supports both the old and the new format.
	/// Used for quick game filtering without full deserialization.
	/// </summary>
	public static bool TryReadGameName(string filePath, out string gameName)
	{
		ArgumentNullException.ThrowIfNull(filePath);
		// Assigned before the try so the out parameter has a value on every return path, including
		// the catch.
		gameName = null!;

		try
		{
			using FileStream fileStream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			// The FileStream's using declaration owns the handle; leaveOpen keeps the reader from
			// closing it.
			FileReader reader = new(fileStream, leaveOpen: true, logName: false);

			// New format: known magic + modding version + length-prefixed game name
			if (Mod.IsKnownMagic(reader.ReadUInt32LittleEndian()))
			{
				// The name follows this byte in every version, so the byte is skipped without
				// checking it.
				reader.ReadByte(); // modding version
				gameName = reader.ReadLengthPrefixedString();
				return true;
			}

			// Old format: "FIFATOOL" magic + version uint + header fields + file size + game version + game name
			reader.Position = 0;
			// The legacy signature is eight bytes starting at offset zero, so the four bytes
			// already read are read again as part of it.
			if (reader.ReadUInt64LittleEndian() != 0x4C4F4F5441464946UL) // "FIFATOOL"
				return false;

			// Legacy header version 10 or later inserts a flag and two offsets before the file
			// size; they are read only to move past them.
			if (reader.ReadUInt32LittleEndian() >= 10)
			{
				reader.ReadBoolean(); // IS_MOD
				reader.ReadInt64LittleEndian(); // contentsStart
				var infoPosition = reader.ReadUInt64LittleEndian();
				var currentPosition = reader.Position;
			}

			// Size and game version are skipped only to reach the game name.
			reader.ReadInt64LittleEndian(); // fileSize
			reader.ReadInt32LittleEndian(); // gameVersion
			gameName = reader.ReadLengthPrefixedString();
			return true;
		}
		catch
		{
			// File is corrupt, truncated, or not a valid mod format
			gameName = null!;
			// Also catches I/O errors such as a missing or locked file, so a false result does not
			// distinguish those from a bad format.
			return false;
		}
	}

	/// <summary>
	/// Public entry without an icon cache, so no icon data is shared between separate calls.
	/// </summary>
	public static Mod Read(string filePath, GameInfo gameInfo, string? expectedGameName = null!, bool includeScreenshots = false)
		=> Read(filePath, gameInfo, expectedGameName, includeScreenshots, iconCache: null);

	/// <summary>
	/// Reads a mod with icon deduplication for batch operations.
	/// </summary>
	internal static Mod Read(string filePath, GameInfo gameInfo, string? expectedGameName, bool includeScreenshots, ModIconCache? iconCache)
	{
		ArgumentNullException.ThrowIfNull(filePath);

		using FileStream fileStream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		// The file is closed when this returns; when screenshots are not loaded, the Mod keeps the
		// path and byte offsets so they can be read later.
		return ReadStream(fileStream, filePath, gameInfo, expectedGameName, includeScreenshots, iconCache);
	}

	/// <summary>
	/// Stream entry: screenshots are never loaded and no icon cache is used. The stream must
	/// support seeking, because the reader rewinds and skips.
	/// </summary>
	public static Mod ReadStream(Stream stream, string filePath, GameInfo gameInfo, string? expectedGameName = "FC27")
		=> ReadStream(stream, filePath, gameInfo, expectedGameName, includeScreenshots: false, iconCache: null);

	private static Mod ReadStream(Stream stream, string filePath, GameInfo gameInfo, string? expectedGameName, bool includeScreenshots, ModIconCache? iconCache)
	{
		// The reader never closes the stream; the caller keeps ownership.
		FileReader reader = new(stream, leaveOpen: true, logName: false);

		var magic = reader.ReadUInt32LittleEndian();
		if (Mod.IsKnownMagic(magic))
			return ReadNewFormat(reader, filePath, expectedGameName, includeScreenshots, gameInfo, iconCache);

		// Rewinds so the legacy check reads its signature from the start of the stream.
		reader.Position = 0;
		if (reader.ReadUInt64LittleEndian() == 0x4C4F4F5441464946UL) // "FIFATOOL"
		{
			// Rewinds again so OldModReader parses from the very first byte, signature included.
			reader.Position = 0;
			return OldModReader.Read(reader, filePath, gameInfo, expectedGameName, includeScreenshots, iconCache);
		}

		throw new InvalidDataException($"The file is not a valid mod. Expected magic {0x4E414D46u} or {0x4D544546u} but got {magic}.");
	}

	/// <summary>
	/// Flag byte of an ebx index entry. Set bits decide which optional fields follow in the stream,
	/// so the bit positions are part of the file format.
	/// </summary>
	[Flags]
	public enum EbxFlags : byte
	{
		IsAdded = 1 << 0,
		IsDirectlyModified = 1 << 1,
		AddToBundleRefTable = 1 << 2,
		HasLinkedAssets = 1 << 3,

		/// <summary>Has additional bundles stored inline</summary>
		HasAddedBundles = 1 << 4,

		/// <summary>Bundle changes only, no payload data</summary>
		BundleAssignmentOnly = 1 << 5,

		/// <summary>Parent bundle ref exists (linked-ebx-to-another pattern)</summary>
		HasParentBundleRef = 1 << 6,

		/// <summary>Only add to BundleRefTable, don't replace existing entry</summary>
		BundleRefOnly = 1 << 7,
	}

	/// <summary>
	/// Flag byte of a res index entry. Unlike ebx, a res entry always stores an added-bundle count
	/// in the stream, whatever HasAddedBundles says.
	/// </summary>
	[Flags]
	public enum ResFlags : byte
	{
		IsAdded = 1 << 0,
		IsDirectlyModified = 1 << 1,
		HasMeta = 1 << 2,
		HasLinkedAssets = 1 << 3,

		/// <summary>Has additional bundles stored inline</summary>
		HasAddedBundles = 1 << 4,

		/// <summary>Bundle changes only, no payload data</summary>
		BundleAssignmentOnly = 1 << 5,
	}

	/// <summary>
	/// Chunk flags need sixteen bits because BundleAssignmentOnly is bit 8, so they are read as a
	/// little-endian ushort.
	/// </summary>
	[Flags]
	public enum ChunkFlags : ushort
	{
		IsAdded = 1 << 0,
		IsLegacy = 1 << 1,
		AddToSupeBundle = 1 << 2,
		HasLogicalOffset = 1 << 3,
		HasLogicalSize = 1 << 4,
		HasH32 = 1 << 5,
		/// <summary>Legacy chunk is being added (vs replaced)</summary>
		IsLegacyAdded = 1 << 6,

		/// <summary>Has additional bundles stored inline</summary>
		HasAddedBundles = 1 << 7,

		/// <summary>Bundle changes only, no payload data</summary>
		BundleAssignmentOnly = 1 << 8,
	}

	/// <summary>
	/// Expects the reader positioned just past the four-byte magic.
	/// </summary>
	private static Mod ReadNewFormat(FileReader reader, string filePath, string? expectedGameName, bool includeScreenshots, GameInfo gameInfo, ModIconCache? iconCache)
	{
		// Version 2 or higher adds the exe changelist, icon hash, autorun scripts, structured
		// script changes and the file size check; below 2, the legacy script lists are used.
		var moddingVersion = reader.ReadByte();
		var gameName = reader.ReadLengthPrefixedString();

		// Comparison ignores case; a mismatch stops the read before any further fields are parsed.
		if (expectedGameName != null && !gameName.Equals(expectedGameName, StringComparison.InvariantCultureIgnoreCase))
			throw new InvalidDataException($"Mod game mismatch. Expected {expectedGameName} but got {gameName}.");

		var gameVersion = reader.ReadUInt24LittleEndian();
		var exeChangelist = moddingVersion >= 2 ? reader.ReadUInt32LittleEndian() : 0u;
		var buildNumber = reader.ReadLengthPrefixedString();
		var modTitle = reader.ReadLengthPrefixedString();
		// Stored as a raw byte without a range check; the sub category byte is mapped against it
		// later, when ModDetails is built.
		var modMainCategory = (ModMainCategory)reader.ReadByte();
		var modSubCategory = reader.ReadByte();
		var customCategory = reader.ReadLengthPrefixedString();
		var secondCustomCategory = reader.ReadLengthPrefixedString();
		var modVersion = reader.ReadLengthPrefixedString();
		var modAuthors = reader.ReadLengthPrefixedString();
		var outOfDateModWebsiteLink = reader.ReadLengthPrefixedString();
		var discordServerLink = reader.ReadLengthPrefixedString();
		var patreonLink = reader.ReadLengthPrefixedString();
		var twitterLink = reader.ReadLengthPrefixedString();
		var youTubeLink = reader.ReadLengthPrefixedString();
		var instagramLink = reader.ReadLengthPrefixedString();
		var facebookLink = reader.ReadLengthPrefixedString();
		var customLink = reader.ReadLengthPrefixedString();
		var modIconLength = reader.Read7BitEncodedInt();
		// Every count or length is checked against the bytes left before anything is allocated, so
		// a corrupt value throws InvalidDataException instead of requesting a huge array.
		EnsureCountFits(reader, modIconLength);
		var modIcon = modIconLength > 0 ? reader.ReadBytes(modIconLength) : Array.Empty<byte>();

		// Read icon hash (v2+ only, only if icon is present)
		var iconHash = moddingVersion >= 2 && modIconLength > 0
			? reader.ReadUInt64LittleEndian()
			: 0UL;

		var screenshotCount = reader.Read7BitEncodedInt();
		EnsureCountFits(reader, screenshotCount);
		// With includeScreenshots the bytes are loaded; otherwise only position and length are
		// kept. Whichever array is not used stays empty.
		byte[][] screenshots = includeScreenshots ? new byte[screenshotCount][] : [];
		ScreenshotFileSegment[] screenshotSegments = !includeScreenshots && screenshotCount > 0
			? new ScreenshotFileSegment[screenshotCount]
			: [];
		for (var i = 0; i < screenshotCount; i++)
		{
			var screenshotLength = reader.Read7BitEncodedInt();
			EnsureCountFits(reader, screenshotLength);
			if (includeScreenshots)
			{
				screenshots[i] = reader.ReadBytes(screenshotLength);
			}
			else
			{
				// Checked casts throw OverflowException when the position or length exceeds the
				// uint range, for example in a file larger than 4 GiB.
				screenshotSegments[i] = new ScreenshotFileSegment(
					checked((uint)reader.Position),
					checked((uint)screenshotLength));
				// Skipping the bytes keeps the reader aligned with the locale section that
				// follows.
				reader.Position += screenshotLength;
			}
		}

		var localeFileCount = reader.Read7BitEncodedInt();
		var localeSettings = new LocaleIniSettings();
		for (var i = 0; i < localeFileCount; i++)
		{
			var description = reader.ReadLengthPrefixedString();
			var contents = reader.ReadLengthPrefixedString();
			localeSettings.AddLocaleIniFile(new LocaleIniFile() { Description = description, Contents = contents });
		}
		// Cleared after loading so freshly read settings report no unsaved changes; the init,
		// autorun and script sections follow the same pattern.
		localeSettings.ClearDirtyFlag();

		var initFsFileCount = reader.Read7BitEncodedInt();
		EnsureCountFits(reader, initFsFileCount);
		var initFsSettings = new InitFsSettings();
		initFsSettings.EnsureCapacity(initFsFileCount);
		for (var i = 0; i < initFsFileCount; i++)
		{
			var filename = reader.ReadLengthPrefixedString();
			var length = reader.Read7BitEncodedInt();
			EnsureCountFits(reader, length);
			var contents = reader.ReadBytes(length);
			initFsSettings.ModifyFile(filename, contents);
		}
		initFsSettings.ClearDirtyFlag();

		// Created for every version, so version 1 mods end up with an empty script set.
		var autorunScriptSettings = new AutorunScriptSettings();
		if (moddingVersion >= 2)
		{
			var autorunScriptCount = reader.Read7BitEncodedInt();
			for (var i = 0; i < autorunScriptCount; i++)
			{
				var scriptFilename = reader.ReadLengthPrefixedString();
				var scriptLength = reader.Read7BitEncodedInt();
				EnsureCountFits(reader, scriptLength);
				var scriptContents = reader.ReadBytes(scriptLength);
				autorunScriptSettings.AddScript(new AutorunScript { FileName = scriptFilename, Contents = scriptContents });
			}
		}
		autorunScriptSettings.ClearDirtyFlag();

		LuaModifications luaModifications;
		if (moddingVersion >= 2)
		{
			luaModifications = ReadLuaModifications(reader);
		}
		else
		{
			// Version 1 stores two list sections back to back, player first and then kit. Both
			// must be read in this order before they are merged into one LuaModifications.
			var simpleLua = ReadSimpleLua(reader);
			var simpleKitLua = ReadSimpleKitLua(reader);
			luaModifications = new LuaModifications();
			luaModifications.AddFromLegacy(simpleLua.AllModifications, simpleKitLua.AllModifications);
			luaModifications.ClearDirtyFlag();
		}

		// Base offset of the payload area. Each entry's grid offset is relative to it, e.g.
		// contentsStart 4096 plus gridOffset 100 gives FileOffset 4196.
		var contentsStart = reader.ReadUInt32LittleEndian();

		if (moddingVersion >= 2)
		{
			// The declared size must equal the actual stream length, which rejects truncated or
			// padded files; version 1 files have no such field.
			var expectedFileSize = reader.ReadInt64LittleEndian();
			if (expectedFileSize != reader.Length)
				throw new InvalidDataException($"Mod file \"{Path.GetFileName(filePath)}\" has an invalid length: expected {expectedFileSize} bytes, but found {reader.Length}. Redownload this mod or contact the author to fix it.");
		}

		// Counts of added bundles and of the three index tables are 24-bit, so each allows at most
		// 16,777,215 entries.
		var addedBundleCount = reader.ReadUInt24LittleEndian();
		EnsureCountFits(reader, addedBundleCount);
		var addedBundles = new AddedBundle[addedBundleCount];
		for (var i = 0; i < addedBundleCount; i++)
		{
			var bundleName = reader.ReadLengthPrefixedString();
			var nameHash = reader.ReadUInt64LittleEndian();
			var superBundleHash = reader.ReadUInt32LittleEndian();
			addedBundles[i] = new AddedBundle
			{
				Name = bundleName,
				NameHash = nameHash,
				SuperBundleHash = superBundleHash
			};
		}

		var ebxCount = reader.ReadUInt24LittleEndian();
		EnsureCountFits(reader, ebxCount);
		var ebx = new EbxIndexEntry[ebxCount];
		for (var i = 0; i < ebxCount; i++)
		{
			var name = reader.ReadLengthPrefixedString();
			// The optional fields gated by these flags come in a fixed order: bundle reference
			// data (with the parent reference only when flagged), then the added-bundle hashes.
			var flags = (EbxFlags)reader.ReadByte();
			var sha1 = reader.ReadSha1Hash();
			var gridOffset = reader.Read7BitEncodedLong();
			var compressedSize = reader.Read7BitEncodedInt();
			var originalSize = (uint)reader.Read7BitEncodedInt();

			// Left as default when the entry has no bundle reference table data.
			BundleRefTableAddition bundleRefTableAddition = default;
			if (flags.HasFlag(EbxFlags.AddToBundleRefTable))
			{
				var bundleId = reader.ReadUInt32LittleEndian();
				var bundleNameOrHash = reader.ReadLengthPrefixedString();
				
				// Read parent bundle ref only if present (linked-ebx-to-another pattern)
				string? parentBundleRef = null;
				if (flags.HasFlag(EbxFlags.HasParentBundleRef))
				{
					parentBundleRef = reader.ReadLengthPrefixedString();
				}
				
				var bundleRefOnly = flags.HasFlag(EbxFlags.BundleRefOnly);
				bundleRefTableAddition = new BundleRefTableAddition(bundleId, bundleNameOrHash, parentBundleRef, bundleRefOnly);
			}

			var bundleAssignmentOnly = flags.HasFlag(EbxFlags.BundleAssignmentOnly);

			// Read additional bundles if present
			var addBundleNameHashes64 = Array.Empty<ulong>();
			if (flags.HasFlag(EbxFlags.HasAddedBundles))
			{
				var count = reader.Read7BitEncodedInt();
				EnsureCountFits(reader, count);
				addBundleNameHashes64 = new ulong[count];
				for (var j = 0; j < count; j++)
				{
					addBundleNameHashes64[j] = reader.ReadUInt64LittleEndian();
				}
			}

			// FileOffset becomes absolute by adding contentsStart; Length is the stored size and
			// OriginalSize the size before compression.
			ebx[i] = new EbxIndexEntry()
			{
				Name = name,
				BundleRefTableAddition = bundleRefTableAddition,
				Common = new CommonIndex()
				{
					FileOffset = contentsStart + gridOffset,
					Length = compressedSize,
					OriginalSize = originalSize,
					Sha1 = sha1,
					AddBundleNameHashes64 = addBundleNameHashes64,
				},
				BundleAssignmentOnly = bundleAssignmentOnly,
			};
		}

		var resCount = reader.ReadUInt24LittleEndian();
		EnsureCountFits(reader, resCount);
		var res = new ResIndexEntry[resCount];
		for (var i = 0; i < resCount; i++)
		{
			var name = reader.ReadLengthPrefixedString();
			var flags = (ResFlags)reader.ReadByte();
			var sha1 = reader.ReadSha1Hash();
			var gridOffset = reader.Read7BitEncodedLong();
			var compressedSize = reader.Read7BitEncodedInt();
			var originalSize = (uint)reader.Read7BitEncodedInt();

			// Present for every res entry and possibly zero; when zero in version 2, the type and
			// rid fields below are absent.
			var additionalBundleHashCount = reader.Read7BitEncodedInt();
			EnsureCountFits(reader, additionalBundleHashCount);
			ulong[] addBundleNameHashes64 = additionalBundleHashCount == 0 ? [] : new ulong[additionalBundleHashCount];
			for (var j = 0; j < additionalBundleHashCount; j++)
			{
				addBundleNameHashes64[j] = reader.ReadUInt64LittleEndian();
			}

			// Zero remains for both when the fields are not present in the stream.
			var resType = 0U;
			var resRid = 0UL;
			// V1 files: always read type/rid + meta (old format had these unconditionally)
			// V2 files: only read these when the res is added to other bundles, whose manifests
			// need them; otherwise the executor keeps the game's own type and rid
			if (moddingVersion < 2 || additionalBundleHashCount != 0)
			{
				resType = reader.ReadUInt32LittleEndian();
				resRid = reader.ReadUInt64LittleEndian();
			}
			var meta = reader.ReadBytes(ResMetaLength); // Always present (zeroed if missing)
			var bundleAssignmentOnly = flags.HasFlag(ResFlags.BundleAssignmentOnly);

			res[i] = new ResIndexEntry
			{
				Name = name,
				ResType = resType,
				ResRid = resRid,
				ResMeta = meta,
				Common = new CommonIndex()
				{
					FileOffset = contentsStart + gridOffset,
					Length = compressedSize,
					OriginalSize = originalSize,
					Sha1 = sha1,
					AddBundleNameHashes64 = addBundleNameHashes64
				},
				BundleAssignmentOnly = bundleAssignmentOnly,
			};
		}

		var chunkCount = reader.ReadUInt24LittleEndian();
		EnsureCountFits(reader, chunkCount);
		var chunks = new ChunkIndexEntry[chunkCount];
		for (var i = 0; i < chunkCount; i++)
		{
			// Chunk entry layout: guid, hash, flags, grid offset and size, then the optional
			// logical offset and size, H32, legacy name, added bundles and super bundle hash, in
			// that order.
			var chunkGuid = reader.ReadGuid(Endian.Little);
			var chunkHash = reader.ReadSha1Hash();
			var flags = (ChunkFlags)reader.ReadUInt16LittleEndian();
			var gridOffset = reader.Read7BitEncodedLong();
			var compressedSize = reader.Read7BitEncodedInt();
			// Logical offset and size default to 0 when their flags are absent.
			var logicalOffset = (uint)(flags.HasFlag(ChunkFlags.HasLogicalOffset) ? reader.Read7BitEncodedInt() : 0);
			var logicalSize = (uint)(flags.HasFlag(ChunkFlags.HasLogicalSize) ? reader.Read7BitEncodedInt() : 0);
			var h32 = 0UL;
			// The width of H32 depends on gameInfo: at or after V2024_1_2 it is eight bytes,
			// otherwise a four-byte int widened through uint. A gameInfo that does not match the
			// mod therefore misaligns every following field.
			if (flags.HasFlag(ChunkFlags.HasH32))
				h32 = gameInfo.FrostbiteVersion >= FrostbiteVersions.V2024_1_2 ? reader.ReadUInt64LittleEndian() : (uint)reader.ReadInt32LittleEndian();
			ulong legacyFileNameHash = 0;
			string? legacyFileName = null;
			// Either legacy flag means a filename hash and name follow.
			if ((flags & (ChunkFlags.IsLegacy | ChunkFlags.IsLegacyAdded)) != 0)
			{
				legacyFileNameHash = reader.ReadUInt64LittleEndian();
				legacyFileName = reader.ReadLengthPrefixedString();
			}

			// Read additional bundles if present
			var addBundleNameHashes64 = Array.Empty<ulong>();
			if (flags.HasFlag(ChunkFlags.HasAddedBundles))
			{
				var count = reader.Read7BitEncodedInt();
				EnsureCountFits(reader, count);
				addBundleNameHashes64 = new ulong[count];
				for (var j = 0; j < count; j++)
				{
					addBundleNameHashes64[j] = reader.ReadUInt64LittleEndian();
				}
			}

			// Read after the added bundles; 0 when the entry is not added to a super bundle.
			var superBundleHash = (uint)(flags.HasFlag(ChunkFlags.AddToSupeBundle) ? reader.ReadUInt32LittleEndian() : 0);

			// OriginalSize is 0 because chunk entries store no original size in this layout.
			chunks[i] = new ChunkIndexEntry()
			{
				Id = chunkGuid,
				H32 = h32,
				LegacyFileName = legacyFileName,
				LegacyFileNameHash = legacyFileNameHash,
				IsLegacyAdded = flags.HasFlag(ChunkFlags.IsLegacyAdded),
				SuperBundleHash = superBundleHash,
				LogicalOffset = logicalOffset,
				LogicalSize = logicalSize,
				Common = new CommonIndex()
				{
					FileOffset = contentsStart + gridOffset,
					Length = compressedSize,
					OriginalSize = 0u,
					Sha1 = chunkHash,
					AddBundleNameHashes64 = addBundleNameHashes64,
				},
				BundleAssignmentOnly = flags.HasFlag(ChunkFlags.BundleAssignmentOnly),
			};
		}

		var hasLegacyChanges = false;
		var chunkFileManifestCount = reader.Read7BitEncodedInt();
		EnsureCountFits(reader, chunkFileManifestCount);
		// Keys ignore case, and a repeated collector key overwrites the earlier entry, so the
		// dictionary can hold fewer entries than the stored count.
		var chunkFileManifestsByCollector = new Dictionary<string, ChunkFileManifestTarget>(chunkFileManifestCount, StringComparer.OrdinalIgnoreCase);
		for (var i = 0; i < chunkFileManifestCount; i++)
		{
			var collectorKey = reader.ReadLengthPrefixedString();
			var manifestChunkId = reader.ReadGuid(Endian.Little);
			var inPatch = reader.ReadBoolean();
			var superBundleHash = reader.ReadUInt32LittleEndian();
			chunkFileManifestsByCollector[collectorKey] = new ChunkFileManifestTarget
			{
				ManifestChunkId = manifestChunkId,
				SuperBundleHash = superBundleHash,
				InPatch = inPatch
			};
		}
		// True exactly when at least one manifest entry was read.
		hasLegacyChanges = chunkFileManifestsByCollector.Count > 0;

		var bundleRefTableCount = reader.Read7BitEncodedInt();
		EnsureCountFits(reader, bundleRefTableCount);
		// A repeated bundle id keeps the last reference read.
		var bundleRefTables = new Dictionary<uint, string>(bundleRefTableCount);
		for (var i = 0; i < bundleRefTableCount; i++)
		{
			var bundleId = reader.ReadUInt32LittleEndian();
			var bundleRef = reader.ReadLengthPrefixedString();
			bundleRefTables[bundleId] = bundleRef;
		}

		// The raw sub category byte is resolved against the main category here.
		var modDetails = new ModDetails(buildNumber, modAuthors, modMainCategory, ModCategories.MapSubCategory(modMainCategory, modSubCategory), modTitle, customCategory, secondCustomCategory, modVersion, localeSettings, initFsSettings, luaModifications)
		{
			OutOfDateModWebsiteLink = outOfDateModWebsiteLink,
			DiscordServerLink = discordServerLink,
			PatreonLink = patreonLink,
			TwitterLink = twitterLink,
			YouTubeLink = youTubeLink,
			InstagramLink = instagramLink,
			FacebookLink = facebookLink,
			CustomLink = customLink,
			AutorunScriptSettings = autorunScriptSettings
		};
		// The icon hash is 0 for version 1 files or when there is no icon; iconCache is null
		// outside a ModReaderSession.
		modDetails.SetIcon(modIcon, iconHash, iconCache);

		if (includeScreenshots)
		{
			for (var i = 0; i < screenshots.Length; i++)
			{
				modDetails.AddScreenshot(screenshots[i]);
			}
		}
		else
		{
			// Segments are offsets into the file at filePath, so they only stay valid while that
			// file is unchanged.
			modDetails.SetScreenshotFileSegments(filePath, screenshotSegments);
		}

		var fileName = Path.GetFileName(filePath);

		return new Mod
		{
			FilePath = filePath,
			Filename = fileName,
			GameName = gameName,
			GameVersion = gameVersion,
			ExeChangelist = exeChangelist,
			ModVersion = moddingVersion,
			ModDetails = modDetails,
			Ebx = ebx,
			Res = res,
			Chunks = chunks,
			AddedBundles = addedBundles,
			ChunkFileManifestsByCollector = chunkFileManifestsByCollector,
			BundleRefTables = bundleRefTables,
			HasLegacyChanges = hasLegacyChanges,
		};
	}

	/// <summary>
	/// Version 2 layout: for each file, a list of callers, each with its own list of strings.
	/// Callers are keyed ordinally, and a repeated caller replaces the earlier list.
	/// </summary>
	private static LuaModifications ReadLuaModifications(FileReader reader)
	{
		var mods = new LuaModifications();
		var fileCount = reader.Read7BitEncodedInt();
		EnsureCountFits(reader, fileCount);
		mods.EnsureFileCapacity(fileCount);
		for (var i = 0; i < fileCount; i++)
		{
			var filename = reader.ReadLengthPrefixedString();
			var callerCount = reader.Read7BitEncodedInt();
			EnsureCountFits(reader, callerCount);
			var callers = new Dictionary<string, List<string>>(callerCount, StringComparer.Ordinal);
			for (var j = 0; j < callerCount; j++)
			{
				var caller = reader.ReadLengthPrefixedString();
				var chunkCount = reader.Read7BitEncodedInt();
				EnsureCountFits(reader, chunkCount);
				var chunks = new List<string>(chunkCount);
				for (var k = 0; k < chunkCount; k++)
				{
					chunks.Add(reader.ReadLengthPrefixedString());
				}
				callers[caller] = chunks;
			}
			mods.SetFileOwned(filename, callers);
		}
		mods.ClearDirtyFlag();
		return mods;
	}

	/// <summary>
	/// Uses the bytes left as an upper bound, because every counted element takes at least one
	/// byte. For example, with 10 bytes left a count of 50 throws; a negative count from a corrupt
	/// varint also throws.
	/// </summary>
	private static void EnsureCountFits(FileReader reader, long count)
	{
		var remaining = reader.Length - reader.Position;
		if (count < 0 || count > remaining)
			throw new InvalidDataException($"Mod data is truncated or corrupt: a count or length of {count} exceeds the remaining {remaining} bytes.");
	}

	/// <summary>
	/// Version 1 player list: a file count, then per file a name and its modification strings.
	/// ReadSimpleKitLua reads the same layout for the kit list.
	/// </summary>
	private static PlayerLuaModification ReadSimpleLua(FileReader reader)
	{
		var mods = new PlayerLuaModification();
		var fileCount = reader.Read7BitEncodedInt();
		for (var i = 0; i < fileCount; i++)
		{
			var filename = reader.ReadLengthPrefixedString();
			var modificationCount = reader.Read7BitEncodedInt();
			for (var j = 0; j < modificationCount; j++)
			{
				mods.AddModification(filename, reader.ReadLengthPrefixedString());
			}
		}
		mods.ClearDirtyFlag();
		return mods;
	}

	private static PlayerKitLuaModification ReadSimpleKitLua(FileReader reader)
	{
		var mods = new PlayerKitLuaModification();
		var fileCount = reader.Read7BitEncodedInt();
		for (var i = 0; i < fileCount; i++)
		{
			var filename = reader.ReadLengthPrefixedString();
			var modificationCount = reader.Read7BitEncodedInt();
			for (var j = 0; j < modificationCount; j++)
			{
				mods.AddModification(filename, reader.ReadLengthPrefixedString());
			}
		}
		mods.ClearDirtyFlag();
		return mods;
	}
}

/// <summary>
/// Reuse one instance across a batch so all reads share the same icon cache.
/// </summary>
public sealed class ModReaderSession
{
	private readonly ModIconCache _iconCache = new();

	public Mod Read(string filePath, GameInfo gameInfo, string? expectedGameName = null!, bool includeScreenshots = false)
		=> ModReader.Read(filePath, gameInfo, expectedGameName, includeScreenshots, _iconCache);
}
