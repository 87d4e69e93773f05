/*
 * Parses a TOC body in three passes over one reader. First come the header fields and bundle
 * records, then the chunk GUIDs, each resolved through the chunk detail table. Last, and for
 * memory-resident or inline-read bundles only, comes the container entry table at each bundle's
 * offset. Every stored offset counts from the end of the fixed header, so each seek adds
 * TocHeader.Size.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Parses a SuperBundle.toc: its bundle records, chunk table and per-bundle CAS entries.
/// The TOC is big-endian.
/// </summary>
public sealed class SuperBundleToc
{
    public TocFlags Flags { get; init; }
    public bool StringsCompressed => Flags.HasFlag(TocFlags.CompressedStrings);

    /// <summary>
    /// Kept as read, relative to the end of the header, so SuperBundleTocWriter can find the bundle
    /// records again.
    /// </summary>
    public int BundleRecordsOffset { get; init; }
    public int BundleCount { get; init; }
    public int BundleSlotsOffset { get; init; }
    public int ChunkGuidSlotsOffset { get; init; }
    public int ChunkGuidRecordsOffset { get; init; }
    public int ChunkDetailOffset { get; init; }
    public int NamesOffset { get; init; }
    public int DecodeTableOffset { get; init; }
    public int NamesLength { get; init; }
    public int DecodeTableLength { get; init; }
    public int ChunkDetailCount { get; init; }

    /// <summary>
    /// Every bundle record in the TOC.
    /// </summary>
    public List<TocBundle> Bundles { get; } = [];

    public List<TocChunk> Chunks { get; } = [];

    /// <summary>
    /// One entry per memory-resident or inline-read bundle, with its own container entry and the
    /// shared entries that follow it.
    /// </summary>
    public List<CasBundleInfo> CasBundles { get; } = [];

    /// <summary>
    /// usesFnv1CatalogIndexes switches catalog fields between a 4-byte id followed by a skipped
    /// byte and a single byte; fc25Plus adds one more skipped word to each bundle header.
    /// </summary>
    public static SuperBundleToc Load(string path, bool usesFnv1CatalogIndexes = true, bool fc25Plus = true)
        => Parse(File.ReadAllBytes(path), usesFnv1CatalogIndexes, fc25Plus);

    public static SuperBundleToc Parse(byte[] bytes, bool usesFnv1CatalogIndexes = true, bool fc25Plus = true)
    {
        var r = new FrostbiteBinaryReader(bytes);
        // Throws on an unknown magic and leaves the reader at the first body byte.
        TocHeader.ReadAndSeekBody(r);

        uint bundleSlots = r.ReadUInt32BE();
        uint bundleRecords = r.ReadUInt32BE();
        int bundleCount = r.ReadInt32BE();
        uint guidSlots = r.ReadUInt32BE();
        uint guidRecords = r.ReadUInt32BE();
        int chunkCount = r.ReadInt32BE();
        ulong tocAndSbSize = r.ReadUInt32BE();
        ulong tocAndSbSize2 = r.ReadUInt32BE();
        uint namesOffset = r.ReadUInt32BE();
        uint chunkDetail = r.ReadUInt32BE();
        int chunkDetailCount = r.ReadInt32BE();
        var flags = (TocFlags)r.ReadInt32BE();
        int decompressedNamesLength = 0, decodeTableLength = 0;
        uint decodeTableOffset = 0;
        // The header grows by three words only when strings are compressed; they give the
        // decompressed names length and the size and place of the decode table.
        if (flags.HasFlag(TocFlags.CompressedStrings))
        {
            decompressedNamesLength = r.ReadInt32BE();
            decodeTableLength = r.ReadInt32BE();
            decodeTableOffset = r.ReadUInt32BE();
        }

        var sb = new SuperBundleToc
        {
            Flags = flags,
            BundleRecordsOffset = (int)bundleRecords,
            BundleCount = bundleCount,
            BundleSlotsOffset = (int)bundleSlots,
            ChunkGuidSlotsOffset = (int)guidSlots,
            ChunkGuidRecordsOffset = (int)guidRecords,
            ChunkDetailOffset = (int)chunkDetail,
            NamesOffset = (int)namesOffset,
            DecodeTableOffset = (int)decodeTableOffset,
            NamesLength = decompressedNamesLength,
            DecodeTableLength = decodeTableLength,
            ChunkDetailCount = chunkDetailCount,
        };

        r.Position = TocHeader.Size + (int)bundleRecords;
        var rawBundles = new List<TocBundle>(Math.Max(0, bundleCount));
        for (int i = 0; i < bundleCount; i++)
        {
            var nameOffset = r.ReadUInt32BE();
            // Bits 0-29 are the length and bits 30-31 the flags; for example 0x8000_0120 gives
            // Length 288 with MemoryResident set.
            var lengthAndFlags = r.ReadUInt32BE();
            var offset = r.ReadUInt64BE();
            rawBundles.Add(new TocBundle
            {
                NameOffset = nameOffset,
                Length = lengthAndFlags & 0x3FFF_FFFFu,
                Flags = lengthAndFlags & 0xC000_0000u,
                Offset = offset,
            });
        }

        // Compressed string tables are not read here; Name stays null for them.
        if (!flags.HasFlag(TocFlags.CompressedStrings))
        {
            foreach (var bundle in rawBundles)
            {
                // Each name is a null-terminated string at the start of the names table plus that
                // record's own offset into it.
                r.Position = TocHeader.Size + (int)namesOffset + (int)bundle.NameOffset;
                bundle.Name = r.ReadNullTerminatedString();
            }
        }

        sb.Bundles.AddRange(rawBundles);

        r.Position = TocHeader.Size + (int)guidRecords;
        var guids = new List<(Guid Id, uint IndexAndType)>(Math.Max(0, chunkCount));
        for (int i = 0; i < chunkCount; i++)
        {
            // Each GUID record is a byte-reversed GUID followed by a word whose high byte is the
            // decode value and whose low 24 bits locate the detail record.
            var id = r.ReadReversedGuid();
            var indexAndType = r.ReadUInt32BE();
            guids.Add((id, indexAndType));
        }

        int detailBase = TocHeader.Size + (int)chunkDetail;
        foreach (var (id, indexAndType) in guids)
        {
            // The low 24 bits divided by 4 give the index of a 16-byte detail record. For example
            // 0x0200_0040 gives 64 / 4 = 16, which places the record 256 bytes into the table,
            // with Decode 0x02.
            int detailIndex = (int)(indexAndType & 0x00FF_FFFFu) / 4;
            int recordPos = detailBase + detailIndex * 16;
            r.Position = recordPos;
            r.ReadByte();
            bool patch = r.ReadByte() != 0;
            uint catalogId;
            if (usesFnv1CatalogIndexes)
            {
                catalogId = r.ReadUInt32BE();
                r.ReadByte();
            }
            else
            {
                catalogId = r.ReadByte();
            }
            byte casIndex = r.ReadByte();
            uint dataOffset = r.ReadUInt32BE();
            uint size = r.ReadUInt32BE();
            sb.Chunks.Add(new TocChunk
            {
                Id = id,
                CatalogIndex = (byte)catalogId,
                CatalogId = catalogId,
                CasIndex = casIndex,
                Patch = patch,
                DataOffset = dataOffset,
                Size = size,
                Decode = (byte)(indexAndType >> 24),
                DetailIndex = detailIndex,
            });
        }

        // Value in a bundle's per-entry flag bytes that marks an entry as starting with its own
        // patch, catalog and container block before the offset and size.
        byte packageHeaderMagic = usesFnv1CatalogIndexes ? (byte)0x80 : (byte)0x01;
        foreach (var bundle in sb.Bundles)
        {
            // Only memory-resident or inline-read bundles have a container entry table at their
            // offset; the other bundles appear in Bundles but not in CasBundles.
            if ((bundle.Flags & (TocBundle.MemoryResident | TocBundle.InlineRead)) == 0)
                continue;

            int baseAddr = TocHeader.Size + (int)bundle.Offset;
            r.Position = baseAddr;
            // The first two words are skipped, and so are the three after the table offset, or
            // four with fc25Plus.
            r.ReadUInt32BE();
            r.ReadUInt32BE();
            int bundleInfoOffset = r.ReadInt32BE();
            int sharedCount = r.ReadInt32BE();
            int sharedTableOffset = r.ReadInt32BE();
            r.ReadUInt32BE();
            r.ReadUInt32BE();
            r.ReadUInt32BE();
            if (fc25Plus)
                r.ReadUInt32BE();

            r.Position = baseAddr + bundleInfoOffset;
            // One flag byte per entry, sharedCount bytes long, saying which entries begin with a
            // location block.
            var isShared = r.ReadBytes(sharedCount);

            r.Position = baseAddr + sharedTableOffset;
            // The location carries over between entries: an entry without the marker reuses the
            // catalog, container index and patch flag of the last marked one. Entries before any
            // marker get catalog 0xFFFFFFFF, container 0 and patch false. For example, flags
            // [0x80, 0x00, 0x80] give entry 1 the location read for entry 0.
            uint selfCatalog = 0xFFFFFFFF;
            byte selfCasIndex = 0;
            bool selfPatch = false;
            // First entry is the bundle's own container; the rest are its shared entries.
            var entries = new List<CasEntry>(Math.Max(0, sharedCount - 1));

            CasEntry self = default;
            for (int i = 0; i < sharedCount; i++)
            {
                if (isShared[i] == packageHeaderMagic)
                {
                    r.ReadByte();
                    selfPatch = r.ReadByte() != 0;
                    if (usesFnv1CatalogIndexes)
                    {
                        selfCatalog = r.ReadUInt32BE();
                        r.ReadByte();
                    }
                    else
                    {
                        selfCatalog = r.ReadByte();
                    }
                    selfCasIndex = r.ReadByte();
                }
                var off = r.ReadUInt32BE();
                var size = r.ReadUInt32BE();
                var entry = new CasEntry(selfCatalog, selfCasIndex, selfPatch, off, size);
                // Entry 0 becomes Self; with sharedCount 0, Self stays the default value and
                // Entries is empty.
                if (i == 0)
                    self = entry;
                else
                    entries.Add(entry);
            }

            sb.CasBundles.Add(new CasBundleInfo
            {
                Name = bundle.Name,
                Self = self,
                TocOffset = bundle.Offset,
                TocLength = bundle.Length,
            });
            sb.CasBundles[^1].Entries.AddRange(entries);
        }

        return sb;
    }
}
