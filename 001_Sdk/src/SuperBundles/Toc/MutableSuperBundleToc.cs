/*
 * Reads a superbundle table of contents into editable dictionaries of bundles, chunks and
 * inline-read bundles, and holds them for later changes. MutableSuperBundleTocReader.Read drives a
 * SuperBundleTocBinaryReader in a fixed order: the header, then the name table and bundle records,
 * then the chunk records and chunk locations, and last the per-bundle load plans at the end of the
 * body. Bundle names decoded from the name table key both the bundle and the inline-read
 * dictionaries, and chunk GUIDs key the chunk dictionary. The Add methods keep every key unique by
 * throwing on a duplicate.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Sdk.SuperBundles.Toc
{
    /// <summary>
    /// Keeps the dictionaries and arrays it is given as references rather than copies, so changes
    /// made through the Add methods show up in the caller's dictionaries. XorKey can only be
    /// replaced from inside this class.
    /// </summary>
    public sealed class MutableSuperBundleToc
    {
        /// <summary>
        /// Keyed by chunk GUID; AddChunk rejects a second chunk with the same GUID.
        /// </summary>
        public Dictionary<Guid, Chunk> Chunks { get; }
        public Dictionary<string, Bundle> Bundles { get; }
        /// <summary>
        /// Keyed by the name of the wrapped Bundle, which is the same key Bundles uses for that
        /// bundle.
        /// </summary>
        public Dictionary<string, InlineReadBundle> InlineReadBundles { get; }

        public byte[] Signature { get; set; }
        public byte[] XorKey { get; private set; }
        public SuperBundleTocFlags Flags { get; set; }
        /// <summary>
        /// Huffman-coded name data and its decode table when the TOC uses compressed strings; Read
        /// passes empty arrays when the name table is uncompressed.
        /// </summary>
        public uint[] Names { get; set; }
        public int[] NamesDecodeTable { get; set; }

        /// <summary>
        /// Every reference argument must be non-null, and each one is stored as given.
        /// </summary>
        public MutableSuperBundleToc(byte[] signature, byte[] xorKey, SuperBundleTocFlags flags, Dictionary<string, Bundle> bundles, Dictionary<Guid, Chunk> chunks,
            uint[] names, int[] namesDecodeTable, Dictionary<string, InlineReadBundle> inlineReadBundles)
        {
            ArgumentNullException.ThrowIfNull(signature, nameof(signature));
            ArgumentNullException.ThrowIfNull(xorKey, nameof(xorKey));
            ArgumentNullException.ThrowIfNull(bundles, nameof(bundles));
            ArgumentNullException.ThrowIfNull(chunks, nameof(chunks));
            ArgumentNullException.ThrowIfNull(names, nameof(names));
            ArgumentNullException.ThrowIfNull(namesDecodeTable, nameof(namesDecodeTable));
            ArgumentNullException.ThrowIfNull(inlineReadBundles, nameof(inlineReadBundles));

            Signature = signature;
            XorKey = xorKey;
            Flags = flags;
            Bundles = bundles;
            Chunks = chunks;
            Names = names;
            NamesDecodeTable = namesDecodeTable;
            InlineReadBundles = inlineReadBundles;
        }

        public void AddChunk(Chunk chunk)
        {
            // TryAdd leaves the existing entry in place on a duplicate GUID, so the throw reports
            // the clash without overwriting anything.
            if (!Chunks.TryAdd(chunk.Guid, chunk))
            {
                throw new ArgumentException($"A chunk with this GUID ({chunk.Guid}) already exists.", nameof(chunk));
            }
        }

        public void AddBundle(Bundle bundle)
        {
            if (!Bundles.TryAdd(bundle.Name, bundle))
            {
                throw new ArgumentException($"A bundle with this name ({bundle.Name}) already exists.", nameof(bundle));
            }
        }

        public void AddInlineReadBundle(InlineReadBundle inlineReadBundle)
        {
            // Keys on the wrapped bundle's name, matching Bundles, but does not check that the
            // bundle is present in Bundles.
            if (!InlineReadBundles.TryAdd(inlineReadBundle.Bundle.Name, inlineReadBundle))
            {
                throw new ArgumentException($"An inline-read bundle with this name ({inlineReadBundle.Bundle.Name}) already exists.", nameof(inlineReadBundle));
            }
        }

        /// <summary>
        /// One bundle record. Size holds the low 30 bits of the packed word and Flags holds the top
        /// two bits, so SizeWithFlags rebuilds the word; for example, Size 0x10 with Flags
        /// 0x40000000 gives 0x40000010.
        /// </summary>
        public sealed class Bundle
        {
            /// <summary>
            /// A size or offset of all ones marks a removed bundle, and IsRemovedBundle is true if
            /// either field holds its marker.
            /// </summary>
            public const uint RemovedBundleSize = uint.MaxValue;
            public const ulong RemovedBundleOffset = ulong.MaxValue;

            /// <summary>
            /// Position of the name in the name table; Name is the string decoded from that
            /// position when the TOC is read.
            /// </summary>
            public uint NameOffset { get; set; }
            public string Name { get; init; } = string.Empty;
            public uint Size { get; set; }
            public ulong Offset { get; set; }
            public SuperBundleTocBundleFlags Flags { get; set; }

            public uint SizeWithFlags => Size | (uint)Flags;
            public bool IsRemovedBundle => Size == RemovedBundleSize || Offset == RemovedBundleOffset;
        }

        /// <summary>
        /// A bundle whose contents are found through its load plan: the first plan entry gives the
        /// manifest's CAS location, size and offset, and Entries holds the remaining entries in
        /// plan order.
        /// </summary>
        public sealed class InlineReadBundle
        {
            public required Bundle Bundle { get; set; }
            /// <summary>
            /// Raw LoadPlanFlags byte of the manifest entry.
            /// </summary>
            public byte LoadPlanFlags { get; set; }
            public uint InstallChunkPersistentIndex { get; set; }
            public byte CasFileNumber { get; set; }
            public bool InPatch { get; set; }
            public uint ManifestSize { get; set; }
            public uint ManifestOffset { get; set; }
            public required List<InlineReadBundleEntry> Entries { get; set; }
        }

        /// <summary>
        /// One load-plan entry after the manifest, giving the CAS file and byte range of one item.
        /// </summary>
        public sealed class InlineReadBundleEntry
        {
            public byte LoadPlanFlags { get; set; }
            public uint InstallChunkPersistentIndex { get; set; }
            public byte CasFileNumber { get; set; }
            public bool InPatch { get; set; }
            public uint Size { get; set; }
            public uint Offset { get; set; }
        }

        /// <summary>
        /// A chunk location from the chunk table. LoadPlanFlags is required and the constructor
        /// does not set it, so every construction must also set it in an object initializer.
        /// </summary>
        public sealed class Chunk
        {
            public Chunk(Guid guid, bool inPatch, uint installChunkPersistentIndex, byte casFileNumber, uint offset, uint size)
            {
                Guid = guid;
                InPatch = inPatch;
                InstallChunkPersistentIndex = installChunkPersistentIndex;
                CasFileNumber = casFileNumber;
                Offset = offset;
                Size = size;
            }

            public Guid Guid { get; set; }
            public required byte LoadPlanFlags { get; set; }
            public bool InPatch { get; set; }
            public uint InstallChunkPersistentIndex { get; set; }
            public byte CasFileNumber { get; set; }
            public uint Offset { get; set; }
            public uint Size { get; set; }
        }
    }

    public sealed class MutableSuperBundleTocReader
    {
        /// <summary>
        /// Throws if a table size in the header does not fit in an int, on duplicate bundle names
        /// or chunk GUIDs, or on an inline-read load plan with no entries.
        /// </summary>
        public static MutableSuperBundleToc Read(Stream stream, Games.GameInfo gameInfo)
        {
            // Reading the deployment header makes Signature and XorKey available for the result.
            using var tocReader = new SuperBundleTocBinaryReader(stream, gameInfo, readDeploymentHeader: true);
            SuperBundleTocHeader header = tocReader.Header;

            int bundleTableCount = checked((int)header.BundleTableSize);
            int chunkTableCount = checked((int)header.ChunkTableSize);

            var bundles = new Dictionary<string, MutableSuperBundleToc.Bundle>(bundleTableCount);
            uint[] names;
            int[] namesDecodeTable;
            Dictionary<uint, SuperBundleChunk> chunksByDataOffset;

            // The name table is disposed once the bundle names are decoded; only its Names and
            // DecodeTable arrays outlive it.
            using (SuperBundleTocNameTable nameTable = tocReader.ReadNameTable())
            {
                names = nameTable.Names;
                namesDecodeTable = nameTable.DecodeTable;

                tocReader.SeekToBundleRecords();
                for (int i = 0; i < bundleTableCount; i++)
                {
                    SuperBundleTocBundleRecord bundleRecord = tocReader.ReadBundleRecord();
                    var bundle = new MutableSuperBundleToc.Bundle
                    {
                        NameOffset = bundleRecord.NameOffset,
                        Name = nameTable.ReadName(bundleRecord.NameOffset),
                        Size = bundleRecord.Size,
                        Offset = bundleRecord.Offset,
                        Flags = bundleRecord.Flags
                    };
                    // Dictionary.Add throws on a second bundle with the same name.
                    bundles.Add(bundle.Name, bundle);
                }
            }

            // Chunk records are indexed by data offset so that each location record read below can
            // find its GUID.
            chunksByDataOffset = tocReader.ReadChunkRecords(chunkTableCount);

            var chunks = new Dictionary<Guid, MutableSuperBundleToc.Chunk>(chunkTableCount);
            // Location records are read one after another, and ReadChunkLocation uses the reader's
            // current position to pick the matching chunk record, so nothing may move the stream
            // inside this loop.
            tocReader.SeekToChunkLocations();
            for (int i = 0; i < chunkTableCount; i++)
            {
                SuperBundleTocChunkRecord chunkRecord = tocReader.ReadChunkLocation(chunksByDataOffset);
                LoadPlanEntry loadPlanEntry = chunkRecord.LoadPlanEntry;
                chunks.Add(chunkRecord.Guid, new MutableSuperBundleToc.Chunk(chunkRecord.Guid, loadPlanEntry.InPatch, loadPlanEntry.InstallChunkPersistentIndex,
                    loadPlanEntry.CasFileNumber, loadPlanEntry.Offset, loadPlanEntry.Size)
                {
                    LoadPlanFlags = chunkRecord.LoadPlanFlags
                });
            }

            var inlineReadBundles = new Dictionary<string, MutableSuperBundleToc.InlineReadBundle>(bundleTableCount);
            // Returns false when nothing follows the name decode table, and in that case no load
            // plans are read.
            if (tocReader.MoveToBundleLoadPlans())
            {
                // Visiting bundles by ascending Offset reads the load plans in file order.
                foreach (MutableSuperBundleToc.Bundle bundle in bundles.Values.OrderBy(bundle => bundle.Offset))
                {
                    // Throws for a memory-resident bundle or for one with both storage flags set;
                    // bundles with neither flag are skipped.
                    if (!SuperBundleTocBinaryReader.IsInlineReadBundle(bundle.Flags))
                    {
                        continue;
                    }

                    using SuperBundleTocLoadPlanReader loadPlan = tocReader.OpenLoadPlan(bundle.Offset);

                    // The first entry describes the bundle manifest itself, and with an EntryCount
                    // of zero this call throws InvalidOperationException. Disposing the plan
                    // reader at the end of each iteration moves the stream just past that plan's
                    // flag bytes.
                    LoadPlanEntry manifestEntry = loadPlan.ReadNext(out LoadPlanFlags manifestLoadPlanFlags);
                    var inlineReadBundle = new MutableSuperBundleToc.InlineReadBundle
                    {
                        Bundle = bundle,
                        LoadPlanFlags = (byte)manifestLoadPlanFlags,
                        InstallChunkPersistentIndex = manifestEntry.InstallChunkPersistentIndex,
                        CasFileNumber = manifestEntry.CasFileNumber,
                        InPatch = manifestEntry.InPatch,
                        ManifestSize = manifestEntry.Size,
                        ManifestOffset = manifestEntry.Offset,
                        Entries = new List<MutableSuperBundleToc.InlineReadBundleEntry>(checked(loadPlan.EntryCount - 1))
                    };
                    inlineReadBundles.Add(bundle.Name, inlineReadBundle);

                    // Starts at 1 because entry 0 was the manifest; an EntryCount of 3 gives two
                    // Entries.
                    for (int i = 1; i < loadPlan.EntryCount; i++)
                    {
                        LoadPlanEntry entry = loadPlan.ReadNext(out LoadPlanFlags loadPlanFlags);
                        inlineReadBundle.Entries.Add(new MutableSuperBundleToc.InlineReadBundleEntry
                        {
                            LoadPlanFlags = (byte)loadPlanFlags,
                            InstallChunkPersistentIndex = entry.InstallChunkPersistentIndex,
                            CasFileNumber = entry.CasFileNumber,
                            InPatch = entry.InPatch,
                            Offset = entry.Offset,
                            Size = entry.Size
                        });
                    }
                }
            }

            // The reader was created with the deployment header, so these throws only guard the
            // case of a reader that holds none.
            return new MutableSuperBundleToc(tocReader.Signature ?? throw new InvalidDataException("The superbundle TOC deployment header was not read."),
                tocReader.XorKey ?? throw new InvalidDataException("The superbundle TOC deployment header was not read."),
                header.Flags, bundles, chunks, names, namesDecodeTable, inlineReadBundles);
        }
    }
}
