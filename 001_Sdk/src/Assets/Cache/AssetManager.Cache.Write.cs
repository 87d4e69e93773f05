/*
 * Writes the asset manager's index in the layout AssetManagerCacheReader reads: a plain header
 * with the counts, section starts and per-section block tables, then the body compressed with
 * Zstandard. Entries are grouped into blocks of BlockEntryCount so the reader can parse blocks
 * in parallel.
 */
using System.Text;
using Sdk.Assets;
using Sdk.IO;
using Sdk.Reflection;

namespace Sdk.Assets.Cache;

internal sealed class AssetManagerCacheWriter
{
    private const uint FileMagic = 0x43544546;
    private const byte Version = 3;
    private const int BlockEntryCount = 1000;

    private readonly Managers.AssetManager _assetManager;
    private readonly HashSet<Guid> _usedChunkGuids;

    public AssetManagerCacheWriter(Managers.AssetManager assetManager, HashSet<Guid> usedChunkGuids)
    {
        _assetManager = assetManager;
        _usedChunkGuids = usedChunkGuids ?? [];
    }

    public async Task WriteAsync(Stream output, CancellationToken cancellationToken)
    {
        Managers.AssetManager am = _assetManager;
        bool newFormat = am.GameInfo.UsesHashedChunkFileManifestFormat;
        using var body = new MemoryStream();
        using var w = new FileWriter(body, leaveOpen: true);

        Bundles.BundleEntry[] bundles = am.Bundles.ToArray();
        foreach (Bundles.BundleEntry bundle in bundles)
        {
            WriteAscii(w, bundle.Name);
            w.WriteUInt64LittleEndian(bundle.NameHash);
            w.WriteByte(bundle.SuperBundleIndex);
            w.WriteByte((byte)bundle.Type);
        }

        int typeTableStart = (int)body.Position;
        EbxAssetEntry[] ebx = am.EbxEntries.Where(e => !e.IsAdded).ToArray();
        string[] types = ebx.Select(e => e.Type ?? string.Empty).Distinct(StringComparer.Ordinal).ToArray();
        var typeIndex = types.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i, StringComparer.Ordinal);
        w.Write7BitEncodedInt(types.Length);
        foreach (string type in types)
            WriteAscii(w, type);

        int ebxStart = (int)body.Position;
        List<uint> ebxBlocks = WriteBlocks(w, ebx, e =>
        {
            WriteAscii(w, e.Name);
            w.WriteSha1Hash(e.Sha1);
            w.Write7BitEncodedInt((int)e.Size);
            w.Write7BitEncodedInt((int)e.OriginalSize);
            w.Write7BitEncodedInt(typeIndex[e.Type ?? string.Empty]);
            w.WriteGuid(e.PartitionGuid);
            WriteLocation(w, e.AssetLocation);
            WriteBundles(w, e.Bundles);
            w.Write7BitEncodedInt(e.Dependencies.Count);
            foreach (Guid dependency in e.Dependencies)
                w.WriteGuid(dependency);
        });

        int resStart = (int)body.Position;
        ResAssetEntry[] res = am.Resources.Where(e => !e.IsAdded).ToArray();
        List<uint> resBlocks = WriteBlocks(w, res, e =>
        {
            WriteAscii(w, e.Name);
            w.WriteSha1Hash(e.Sha1);
            w.Write7BitEncodedInt((int)e.Size);
            w.Write7BitEncodedInt((int)e.OriginalSize);
            w.WriteUInt64LittleEndian(e.ResRid);
            w.WriteUInt32LittleEndian(e.ResType);
            byte[] meta = new byte[16];
            e.ResMeta?.AsSpan(0, Math.Min(16, e.ResMeta.Length)).CopyTo(meta);
            w.Write(meta);
            WriteLocation(w, e.AssetLocation);
            WriteBundles(w, e.Bundles);
        });

        int chunkStart = (int)body.Position;
        ChunkAssetEntry[] chunks = am.Chunks.Where(e => !e.IsAdded).ToArray();
        List<uint> chunkBlocks = WriteBlocks(w, chunks, e =>
        {
            w.WriteGuid(e.Id);
            w.Write7BitEncodedInt((int)e.Size);
            w.Write7BitEncodedInt((int)e.AssetLocation.Offset);
            w.WriteUInt32LittleEndian(e.AssetLocation.InstallChunkPersistentIndex);
            w.WriteByte(e.AssetLocation.CasFileNumber);
            bool hasDetails = e.Sha1 != Sha1Hash.Zero || e.LogicalSize != 0 || e.Bundles.Count > 0;
            w.WriteByte((byte)((e.AssetLocation.InPatch ? 1 : 0) | (hasDetails ? 2 : 0)));
            if (hasDetails)
            {
                w.WriteSha1Hash(e.Sha1);
                w.Write7BitEncodedInt((int)e.LogicalOffset);
                w.Write7BitEncodedInt((int)e.LogicalSize);
                WriteBundles(w, e.Bundles);
            }
        });

        int tailStart = (int)body.Position;
        foreach ((uint hash, EbxAssetEntry table) in am.BundleRefTables)
        {
            w.WriteUInt32LittleEndian(hash);
            w.WriteGuid(table.PartitionGuid);
        }

        TypeRegistry.WriteCache(w);

        LegacyFileEntry[] legacy = am.LegacyFileManager.EnumerateAssets(modifiedOnly: false).Where(e => !e.IsAdded && e.ChunkEntry != null && e.ChunkFileCollectorEntry != null).ToArray();
        Guid[] chunkIds = legacy.Select(e => e.ChunkEntry.Id).Distinct().ToArray();
        var chunkIndex = chunkIds.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        w.Write7BitEncodedInt(chunkIds.Length);
        foreach (Guid id in chunkIds)
            w.WriteGuid(id);

        var collectors = (am.LegacyFileManager.ChunkFileManifestsByCollector ?? new()).ToList();
        var collectorIndex = collectors.Select((c, i) => (c.Key, i)).ToDictionary(x => x.Key, x => x.i);
        w.Write7BitEncodedInt(collectors.Count);
        foreach (var (collector, (chunk, value)) in collectors)
        {
            WriteAscii(w, collector.Name);
            w.WriteGuid(chunk.Id);
            w.WriteUInt32LittleEndian(value);
        }

        int legacyStart = (int)body.Position;
        legacy = legacy.Where(e => collectorIndex.ContainsKey(e.ChunkFileCollectorEntry)).ToArray();
        List<uint> legacyBlocks = WriteBlocks(w, legacy, e =>
        {
            w.WriteUInt64LittleEndian(e.NameHash);
            if (!newFormat)
                WriteAscii(w, e.Name);
            w.WriteSha1Hash(e.Sha1);
            w.Write7BitEncodedInt((int)e.Offset);
            w.Write7BitEncodedInt((int)e.Size);
            w.Write7BitEncodedInt((int)e.CompressedStartOffset);
            w.Write7BitEncodedInt(chunkIndex[e.ChunkEntry.Id]);
            w.WriteByte(checked((byte)collectorIndex[e.ChunkFileCollectorEntry]));
        });

        cancellationToken.ThrowIfCancellationRequested();

        using var header = new FileWriter(output, leaveOpen: true);
        header.WriteUInt32LittleEndian(FileMagic);
        header.WriteByte(Version);
        uint head = am.FileSystem.Head;
        header.WriteByte((byte)head);
        header.WriteByte((byte)(head >> 8));
        header.WriteByte((byte)(head >> 16));
        header.WriteUInt32LittleEndian((uint)am.FileSystem.ExeChangelist);
        header.WriteUInt32LittleEndian((uint)body.Length);
        header.WriteUInt32LittleEndian(BlockEntryCount);
        foreach (int count in new[] { bundles.Length, ebx.Length, res.Length, chunks.Length, legacy.Length, am.BundleRefTables.Count })
            header.WriteUInt32LittleEndian((uint)count);
        foreach (int start in new[] { typeTableStart, ebxStart, resStart, chunkStart, tailStart, legacyStart })
            header.WriteUInt32LittleEndian((uint)start);
        foreach (List<uint> blocks in new[] { ebxBlocks, resBlocks, chunkBlocks, legacyBlocks })
        {
            foreach (uint start in blocks)
                header.WriteUInt32LittleEndian(start);
        }

        await using (var compressed = new ZstandardStream(output, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
        {
            body.Position = 0;
            await body.CopyToAsync(compressed, cancellationToken).ConfigureAwait(false);
        }
    }

    private static List<uint> WriteBlocks<T>(FileWriter writer, T[] entries, Action<T> writeEntry)
    {
        var starts = new List<uint>();
        for (int i = 0; i < entries.Length; i++)
        {
            if (i % BlockEntryCount == 0)
                starts.Add((uint)writer.Position);
            writeEntry(entries[i]);
        }

        return starts;
    }

    private static void WriteAscii(FileWriter writer, string value)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
        writer.Write7BitEncodedInt(bytes.Length);
        writer.Write(bytes);
    }

    private static void WriteLocation(FileWriter writer, AssetLocation location)
    {
        writer.Write7BitEncodedInt((int)location.Offset);
        writer.WriteUInt32LittleEndian(location.InstallChunkPersistentIndex);
        writer.WriteByte(location.CasFileNumber);
        writer.WriteByte(location.InPatch ? (byte)1 : (byte)0);
    }

    private static void WriteBundles(FileWriter writer, IReadOnlyList<int> bundles)
    {
        writer.Write7BitEncodedInt(bundles.Count);
        foreach (int bundle in bundles)
            writer.Write7BitEncodedInt(bundle);
    }
}
