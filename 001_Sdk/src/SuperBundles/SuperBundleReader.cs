/*
 * Reads a bundle stored in a .sb file: the load-plan header, a big-endian manifest length, the
 * bundle manifest, one location record per entry (EBX, then RES, then chunks) and one flag byte
 * per entry. A non-zero flag means the record starts with a new CAS file id; otherwise the
 * previous id carries over.
 */
using Sdk.Assets;
using Sdk.BundleManifests;
using Sdk.IO;

namespace Sdk.SuperBundles;

public static class SuperBundleReader
{
    public static BundleManifest ReadBundle(ReadOnlySpan<byte> data, Version frostbiteVersion, bool patchOnly = false)
    {
        using var stream = new MemoryStream(data.ToArray(), writable: false);
        using var reader = new FileReader(stream);
        LoadPlanHeader header = LoadPlanHeader.Read(reader);
        uint manifestLength = reader.ReadUInt32BigEndian();
        long manifestStart = reader.Position;
        if (manifestStart + manifestLength > data.Length || header.DecodeOffset + (long)header.DecodeCount > data.Length)
            throw new InvalidDataException("Bundle load plan points past the end of its data.");

        BundleManifest manifest = BundleManifestReader.Read(data.Slice((int)manifestStart, (int)manifestLength));
        AssetEntry[] entries = [.. manifest.EbxEntries, .. manifest.ResEntries, .. manifest.ChunkEntries];
        if (entries.Length != header.DecodeCount)
            throw new InvalidDataException($"The load plan has {header.DecodeCount} entries, but the bundle manifest contains {entries.Length}.");

        ReadOnlySpan<byte> flags = data.Slice((int)header.DecodeOffset, (int)header.DecodeCount);
        reader.Position = header.DataOffset;
        (bool inPatch, uint installChunk, byte casFileNumber) casFile = (false, uint.MaxValue, 0);
        for (int i = 0; i < entries.Length; i++)
        {
            if (flags[i] != 0)
                casFile = CasFile.ReadCasFileId(reader, frostbiteVersion);
            uint offset = reader.ReadUInt32BigEndian();
            uint size = reader.ReadUInt32BigEndian();
            entries[i].Size = size;
            entries[i].AssetLocation = new AssetLocation
            {
                InPatch = casFile.inPatch,
                InstallChunkPersistentIndex = casFile.installChunk,
                CasFileNumber = casFile.casFileNumber,
                Offset = offset
            };
        }

        return manifest;
    }
}
