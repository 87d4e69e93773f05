/*
 * Views over bundle bytes for the executor's bundle reader. PecmBundleManifestView reads the
 * entries of a bundle manifest (the layout BundleManifestWriter writes) one at a time.
 * SuperBundleLoadPlanView splits a .sb bundle into its load-plan header, manifest and location
 * records, and LegacyLoadPlanEntryReader walks those records in order, taking a new CAS file id
 * wherever an entry's flag byte is set.
 */
using System.Buffers.Binary;
using System.Text;
using Sdk;
using Sdk.BundleManifests;
using Sdk.IO;
using Sdk.SuperBundles;
using DbObject = Sdk.DbObject.DbObject;
using DbObjectReader = Sdk.DbObject.DbObjectReader;

namespace Modding.Bundles;

public readonly ref struct PecmBundleManifestView
{
    private readonly ReadOnlySpan<byte> _data;
    private readonly int _recordsOffset;
    private readonly uint _stringsOffset;
    private readonly uint _metaOffset;
    private readonly uint _metaSize;

    public PecmBundleManifestView(ReadOnlySpan<byte> data)
    {
        if (data.Length < BundleManifestReader.HeaderSize || BinaryPrimitives.ReadUInt32BigEndian(data) != BundleManifestReader.Magic)
            throw new InvalidDataException("Not a bundle manifest (bad magic).");
        _data = data;
        EntryCount = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[4..]));
        EbxCount = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[8..]));
        ResourceCount = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[12..]));
        ChunkCount = checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[16..]));
        _stringsOffset = BinaryPrimitives.ReadUInt32BigEndian(data[20..]);
        _metaOffset = BinaryPrimitives.ReadUInt32BigEndian(data[24..]);
        _metaSize = BinaryPrimitives.ReadUInt32BigEndian(data[28..]);
        if ((long)EbxCount + ResourceCount + ChunkCount != EntryCount)
            throw new InvalidDataException("Bundle manifest counts do not add up.");
        _recordsOffset = BundleManifestReader.HeaderSize + 20 * EntryCount;
    }

    public int EntryCount { get; }
    public int EbxCount { get; }
    public int ResourceCount { get; }
    public int ChunkCount { get; }

    private Sha1Hash Sha1(int index) => new(_data.Slice(BundleManifestReader.HeaderSize + 20 * index, 20));

    private string Name(uint offset)
    {
        var names = _data[checked((int)(_stringsOffset + offset))..];
        var end = names.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? throw new InvalidDataException("Unterminated name in bundle manifest.") : names[..end]);
    }

    public (Sha1Hash Sha1, uint OriginalSize, string Name) ReadEbxEntry(int index)
    {
        var record = _data[(_recordsOffset + 8 * index)..];
        return (Sha1(index), BinaryPrimitives.ReadUInt32LittleEndian(record[4..]), Name(BinaryPrimitives.ReadUInt32LittleEndian(record)));
    }

    public (Sha1Hash Sha1, uint OriginalSize, string Name, uint ResourceType, byte[] ResourceMeta, ulong ResourceId) ReadResourceEntry(int index)
    {
        var record = _data[(_recordsOffset + 8 * (EbxCount + index))..];
        var types = _recordsOffset + 8 * (EbxCount + ResourceCount);
        var metas = types + 4 * ResourceCount;
        var ids = metas + 16 * ResourceCount;
        return (Sha1(EbxCount + index),
            BinaryPrimitives.ReadUInt32LittleEndian(record[4..]),
            Name(BinaryPrimitives.ReadUInt32LittleEndian(record)),
            BinaryPrimitives.ReadUInt32LittleEndian(_data[(types + 4 * index)..]),
            _data.Slice(metas + 16 * index, 16).ToArray(),
            BinaryPrimitives.ReadUInt64LittleEndian(_data[(ids + 8 * index)..]));
    }

    public (Sha1Hash Sha1, Guid Id, uint LogicalOffset, uint LogicalSize) ReadChunkEntry(int index)
    {
        var chunks = _recordsOffset + 8 * (EbxCount + ResourceCount) + 28 * ResourceCount;
        var record = _data.Slice(chunks + 24 * index, 24);
        return (Sha1(EbxCount + ResourceCount + index), new Guid(record[..16]),
            BinaryPrimitives.ReadUInt32LittleEndian(record[16..]), BinaryPrimitives.ReadUInt32LittleEndian(record[20..]));
    }

    /// <summary>The chunk meta, or null when the manifest has none.</summary>
    public DbObject? ReadChunkMeta()
    {
        if (_metaSize == 0)
            return null;
        using var stream = new MemoryStream(_data.Slice(checked((int)_metaOffset), checked((int)_metaSize)).ToArray(), writable: false);
        return new DbObjectReader().Read(stream, hasHeader: false);
    }
}

public readonly ref struct SuperBundleLoadPlanView
{
    private readonly ReadOnlySpan<byte> _data;
    private readonly LoadPlanHeader _header;

    public SuperBundleLoadPlanView(ReadOnlySpan<byte> data)
    {
        if (data.Length < LoadPlanHeader.Size + 4)
            throw new InvalidDataException("A superbundle bundle is smaller than its load plan header.");
        _data = data;
        using (var stream = new MemoryStream(data[..LoadPlanHeader.Size].ToArray(), writable: false))
        using (var reader = new FileReader(stream))
            _header = LoadPlanHeader.Read(reader);
        var manifestLength = BinaryPrimitives.ReadUInt32BigEndian(data[LoadPlanHeader.Size..]);
        if (LoadPlanHeader.Size + 4L + manifestLength > data.Length || (long)_header.DecodeOffset + _header.DecodeCount > data.Length || _header.DataOffset > data.Length)
            throw new InvalidDataException("Bundle load plan points past the end of its data.");
        ManifestData = data.Slice(LoadPlanHeader.Size + 4, (int)manifestLength);
    }

    public int DecodeCount => checked((int)_header.DecodeCount);

    public ReadOnlySpan<byte> ManifestData { get; }

    public LegacyLoadPlanEntryReader CreateEntryReader(Version frostbiteVersion)
        => new(_data[(int)_header.DataOffset..], _data.Slice((int)_header.DecodeOffset, DecodeCount), frostbiteVersion);
}

public ref struct LegacyLoadPlanEntryReader
{
    private readonly ReadOnlySpan<byte> _records;
    private readonly ReadOnlySpan<byte> _flags;
    private readonly bool _wideCatalog;
    private int _position;
    private int _index;
    private (bool InPatch, uint InstallChunkPersistentIndex, byte CasFileNumber) _casFile;

    public LegacyLoadPlanEntryReader(ReadOnlySpan<byte> records, ReadOnlySpan<byte> flags, Version frostbiteVersion)
    {
        _records = records;
        _flags = flags;
        _wideCatalog = frostbiteVersion >= Sdk.Games.FrostbiteVersions.V2022_2_1;
        _position = 0;
        _index = 0;
        _casFile = (false, uint.MaxValue, 0);
    }

    /// <summary>
    /// The CAS file id (as CasFile writes it) comes first when the entry's flag is set; the
    /// big-endian offset and size follow.
    /// </summary>
    public LoadPlanEntry ReadNext()
    {
        if (_index >= _flags.Length)
            throw new InvalidDataException("The load plan has no more entries.");
        if (_flags[_index++] != 0)
        {
            var inPatch = _records[_position + 1] != 0;
            _position += 2;
            uint catalog;
            if (_wideCatalog)
            {
                catalog = BinaryPrimitives.ReadUInt32BigEndian(_records[_position..]);
                _position += 5;
            }
            else
            {
                catalog = _records[_position++];
            }
            _casFile = (inPatch, catalog, _records[_position++]);
        }
        var offset = BinaryPrimitives.ReadUInt32BigEndian(_records[_position..]);
        var size = BinaryPrimitives.ReadUInt32BigEndian(_records[(_position + 4)..]);
        _position += 8;
        return new LoadPlanEntry(_casFile.InPatch, _casFile.InstallChunkPersistentIndex, _casFile.CasFileNumber, offset, size);
    }
}
