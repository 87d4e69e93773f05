/*
 * Copies a RIFF/EBX file under a new partition GUID, optionally rewriting exported instance GUIDs
 * to values derived from that GUID, and checks a file for structural self-contradictions. TryFrame
 * walks the chunks once and decodes the EFIX header into a Frame that Clone, RemapInstanceGuids
 * and IsSelfConsistent all read. Instance positions are EFIX offsets added to the EBXD arena
 * start. Cloning never changes the file length: the partition GUID is overwritten at the start of
 * the EFIX payload, and remapped GUIDs are swapped byte for byte.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace OpenFM.Core.Assets;

/// <summary>
/// Byte clone: rewrite the EFIX partition GUID of a working EBX in place
/// (everything else unchanged), so the clone is indexed under a new partition
/// guid.
///
/// EFIX layout as read here:
///   • 16-byte partition GUID
///   • u32 typeCount, then typeCount 16-byte type records
///   • u32 count of a 4-byte table, then that table
///   • u32 exportedCount, u32 instanceCount, u32[instanceCount] instance offsets
///     relative to the EBXD arena (EBXD payload + 12).
/// </summary>
public static class EbxCloner
{
    /// <summary>
    /// Returns a copy of <paramref name="originalEbxBytes"/> with its 16-byte
    /// partition GUID replaced by <paramref name="newPartitionGuid"/> (written in
    /// <see cref="Guid.TryWriteBytes(Span{byte})"/> byte order).
    /// </summary>
    /// <param name="originalEbxBytes">Vanilla RIFF/EBX file bytes.</param>
    /// <param name="newPartitionGuid">The new partition (bank) guid.</param>
    /// <returns>Same-length byte array with the GUID replaced; all other bytes identical.</returns>
    public static byte[] Clone(byte[] originalEbxBytes, Guid newPartitionGuid)
        => Clone(originalEbxBytes, newPartitionGuid, remapInstanceGuids: false);

    /// <summary>
    /// Like <see cref="Clone(byte[],Guid)"/>, optionally remapping the GUIDs of
    /// exported instances: MD5(clonePartitionGuid ++ vanillaInstanceGuid) with
    /// version 4 / variant bits stamped. Every occurrence of a remapped instance
    /// guid between the arena start and the EFIX chunk is replaced, so
    /// cross-links inside the clone stay coherent.
    /// </summary>
    public static byte[] Clone(byte[] originalEbxBytes, Guid newPartitionGuid, bool remapInstanceGuids)
    {
        ArgumentNullException.ThrowIfNull(originalEbxBytes);
        // The input is copied first, so the caller's array is never modified.
        var buf = (byte[])originalEbxBytes.Clone();
        if (!TryFrame(buf, out var f))
            throw new ArgumentException("input is not a framable EBX RIFF container (missing EBXD/EFIX)", nameof(originalEbxBytes));

        // TryFrame rejects EFIX payloads shorter than 16 bytes, so this span always has room.
        if (!newPartitionGuid.TryWriteBytes(buf.AsSpan(f.EfixOff, 16)))
            throw new InvalidOperationException("failed to write new partition GUID");

        // Remapping searches only up to the EFIX payload start, so it never touches the partition
        // GUID just written.
        if (remapInstanceGuids)
            RemapInstanceGuids(buf, f, newPartitionGuid);
        return buf;
    }

    /// <summary>
    /// Cheap self-consistency gate: the EFIX cursor stays inside the EFIX chunk,
    /// every instance offset lands inside the buffer, each instance's type-id word
    /// is below the type count, and exported instances have room for their GUID.
    /// This does NOT prove equivalence to vanilla — only that no self-contradiction exists.
    /// </summary>
    public static bool IsSelfConsistent(byte[] ebxBytes)
    {
        try
        {
            if (ebxBytes is null || !TryFrame(ebxBytes, out var f))
                return false;
            // The cursor ends past EfixEnd when TryFrame skipped or read beyond the chunk, because
            // ReadU32 and the type-table skip advance regardless.
            if (f.EfixCursor > f.EfixEnd) return false;
            for (int i = 0; i < f.InstanceCount; i++)
            {
                // Any read or arithmetic that throws on a malformed offset is caught below and
                // reported as false.
                int off = f.Arena + (int)f.InstanceOffsets[i];
                if (off < 0 || off + 4 > ebxBytes.Length) return false;
                if (BinaryPrimitives.ReadUInt32LittleEndian(ebxBytes.AsSpan(off)) >= f.TypeCount) return false;
                // The 16-byte instance GUID key lives immediately before the type-id word.
                if (i < f.ExportedCount && off - 16 < 0) return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each exported GUID is hashed as 32 bytes, the new partition GUID followed by the old
    /// instance GUID, so the same inputs always give the same result. In Guid byte order, byte 7
    /// carries the version nibble and byte 8 the variant bits, so the result reads as a version 4
    /// GUID.
    /// </summary>
    private static void RemapInstanceGuids(byte[] buf, in Frame f, Guid newPartitionGuid)
    {
        Span<byte> key = stackalloc byte[32];
        newPartitionGuid.TryWriteBytes(key.Slice(0, 16));
        for (int i = 0; i < f.ExportedCount && i < f.InstanceCount; i++)
        {
            int guidOff = f.Arena + (int)f.InstanceOffsets[i] - 16;
            // An instance whose GUID slot would fall outside the buffer is skipped and keeps its
            // old GUID.
            if (guidOff < 0 || guidOff + 16 > buf.Length) continue;
            byte[] old = buf.AsSpan(guidOff, 16).ToArray();
            old.CopyTo(key.Slice(16));
            byte[] h = MD5.HashData(key).AsSpan(0, 16).ToArray();
            h[7] = (byte)((h[7] & 0x0F) | 0x40);
            h[8] = (byte)((h[8] & 0x3F) | 0x80);
            ReplaceBlock(buf, old, h, f.Arena, f.EfixOff);
        }
    }

    /// <summary>
    /// Scans byte by byte for every occurrence of needle in [start, endExclusive) and overwrites it
    /// with repl, which has the needle's length here, so the buffer never changes size. After a
    /// match the scan jumps past it, and later instances search a buffer that already holds earlier
    /// replacements.
    /// </summary>
    private static void ReplaceBlock(byte[] buf, byte[] needle, byte[] repl, int start, int endExclusive)
    {
        int last = Math.Min(endExclusive, buf.Length) - needle.Length;
        for (int p = Math.Max(0, start); p <= last; p++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
                if (buf[p + j] != needle[j]) { match = false; break; }
            if (match)
            {
                repl.CopyTo(buf.AsSpan(p));
                p += needle.Length - 1;
            }
        }
    }

    private readonly struct Frame
    {
        public required int EfixOff { get; init; }
        public required int EfixEnd { get; init; }
        public required int EfixCursor { get; init; }
        public required int Arena { get; init; }
        public required uint TypeCount { get; init; }
        public required uint ExportedCount { get; init; }
        public required uint InstanceCount { get; init; }
        public required uint[] InstanceOffsets { get; init; }
    }

    /// <summary>
    /// The chunk walk is the same as in the writer's frame parser, but it keeps the last EBXD and
    /// EFIX payload offsets seen and clamps the EFIX size to the bytes present; both chunks must
    /// exist.
    /// </summary>
    private static bool TryFrame(byte[] b, out Frame frame)
    {
        frame = default;
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
            return false;

        int? eOff = null;
        int? fOff = null;
        int fSize = 0;
        int p = 12;
        while (p + 8 <= b.Length)
        {
            uint id = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
            uint sz = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4));
            int payload = p + 8;
            int copy = (int)Math.Min(sz, (uint)Math.Max(0, b.Length - payload));
            if (id == 0x45425844) eOff = payload;           // 'EBXD'
            else if (id == 0x45464958) { fOff = payload; fSize = copy; } // 'EFIX'
            long next = payload + sz;
            if ((next & 1) == 1) next++;
            if (next <= p || next > b.Length) break;
            p = (int)next;
        }
        if (eOff is null || fOff is null)
            return false;

        int efixCursor = fOff.Value;
        int efixEnd = fOff.Value + fSize;
        if (efixCursor + 16 > efixEnd)
            return false;
        efixCursor += 16; // past partition GUID
        uint typeCount = ReadU32(b, ref efixCursor, efixEnd);
        // Counts above these caps are rejected before they drive a large skip or allocation.
        if (typeCount > 65536)
            return false;
        // The type-table skip is not clamped, so a large count can put the cursor past efixEnd;
        // later reads then return 0, which IsSelfConsistent detects.
        efixCursor += (int)typeCount * 16;
        uint tableCount = ReadU32(b, ref efixCursor, efixEnd);
        // The 4-byte table skip is clamped to the whole words left in EFIX.
        efixCursor += (int)Math.Min(tableCount, (uint)Math.Max(0, (efixEnd - efixCursor) / 4)) * 4;
        uint exportedCount = ReadU32(b, ref efixCursor, efixEnd);
        uint instanceCount = ReadU32(b, ref efixCursor, efixEnd);
        if (instanceCount > 262144)
            return false;
        var instanceOffsets = new uint[instanceCount];
        for (int i = 0; i < instanceCount; i++)
            instanceOffsets[i] = ReadU32(b, ref efixCursor, efixEnd);

        frame = new Frame
        {
            EfixOff = fOff.Value,
            EfixEnd = efixEnd,
            EfixCursor = efixCursor,
            Arena = eOff.Value + 12,
            TypeCount = typeCount,
            ExportedCount = exportedCount,
            InstanceCount = instanceCount,
            InstanceOffsets = instanceOffsets,
        };
        return true;
    }

    /// <summary>
    /// Reads are bounded by both the chunk end and the buffer, so they never leave EFIX.
    /// </summary>
    private static uint ReadU32(byte[] b, ref int p, int end)
    {
        if (p < 0 || p + 4 > end || p + 4 > b.Length)
        {
            p += 4; // cursor advances regardless, value treated as 0
            return 0;
        }
        uint v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
        p += 4;
        return v;
    }
}
