/*
 * Serialises a CAS bundle's sub-header in big-endian order: a 36-byte header, the self record's
 * CAS id, offset and size, then each entry's offset and size, and finally one marker byte per
 * record. An entry's 8-byte CAS id is written only when its marker is 0x80, meaning its patch
 * flag, catalog or CAS index differs from the record before it.
 */
namespace OpenFM.Core.Frostbite;

public static class CasBundleWriter
{
    private const byte Sentinel = 128; // 0x80
    private const int HeaderSize = 36;

    public static byte[] WriteSubHeader(CasBundleInfo cb)
    {
        int n = cb.Entries.Count;
        int totalCount = n + 1; // self + entries

        // Build marker bytes
        byte[] markerBytes = new byte[totalCount];
        // The self record always carries its id, so its marker is always set.
        markerBytes[0] = Sentinel;
        (bool ip, uint catalog, byte cas) prev = (cb.Self.InPatch, cb.Self.CasCatalog, cb.Self.CasIndex);
        for (int i = 0; i < n; i++)
        {
            CasEntry entry = cb.Entries[i];
            bool diff = entry.InPatch != prev.ip || entry.CasCatalog != prev.catalog || entry.CasIndex != prev.cas;
            markerBytes[i + 1] = diff ? Sentinel : (byte)0;
            // Each entry is compared with the record just before it, not with the self record.
            prev = (entry.InPatch, entry.CasCatalog, entry.CasIndex);
        }

        // Calculate sizing
        int tableSize = 16; // self id + self (offset, size)
        for (int i = 0; i < n; i++)
            tableSize += (markerBytes[i + 1] == Sentinel ? 8 : 0) + 8;
        int bodySize = HeaderSize + tableSize;

        var w = new FrostbiteBinaryWriter();

        // Header
        w.WriteUInt64BE(0); // patchFile
        w.WriteInt32BE(bodySize); // bodySize
        w.WriteInt32BE(totalCount); // totalCount
        w.WriteInt32BE(HeaderSize); // markerOffset = 36
        w.WriteInt32BE(HeaderSize); // offsetOffset = 36
        w.WriteInt32BE(HeaderSize); // patchIDOffset = 36
        w.WriteInt32BE(0); // fileCas = 0
        w.WriteInt32BE(totalCount); // offsetCountHalved = count

        // Self entry id
        WriteCasId(w, cb.Self.InPatch, cb.Self.CasCatalog, cb.Self.CasIndex);

        // Self (offset, size)
        w.WriteUInt32BE(cb.Self.Offset);
        w.WriteUInt32BE(cb.Self.Size);

        // Entries
        for (int i = 0; i < n; i++)
        {
            CasEntry entry = cb.Entries[i];
            if (markerBytes[i + 1] == Sentinel)
                WriteCasId(w, entry.InPatch, entry.CasCatalog, entry.CasIndex);

            w.WriteUInt32BE(entry.Offset);
            w.WriteUInt32BE(entry.Size);
        }

        // Marker bytes
        w.WriteBytes(markerBytes);

        return w.ToArray();
    }

    /// <summary>
    /// A CAS id takes 8 bytes: 2 for the patch flag, 4 for the catalog and 2 for the index.
    /// </summary>
    private static void WriteCasId(FrostbiteBinaryWriter w, bool inPatch, uint catalog, byte cas)
    {
        w.WriteUInt16BE((ushort)(inPatch ? 1 : 0));
        w.WriteUInt32BE(catalog);
        w.WriteUInt16BE(cas);
    }
}
