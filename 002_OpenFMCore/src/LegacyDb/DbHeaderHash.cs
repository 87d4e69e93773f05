/*
 * Computes and checks the CRC-32/MPEG-2 sums a table file carries: one over the file's first 20
 * bytes, stored right after them, and one per 0x28-byte table block over bytes 4..36, stored in
 * the block's last four bytes. Each sum has a Compute, a Verify that compares it with the stored
 * little-endian DWORD, and a Finalize that writes it in place; Finalize must run after every other
 * change to the covered bytes, or the stored value goes stale.
 */
namespace OpenFM.Core.LegacyDb;

/// <summary>
/// The <c>.t3db</c> file-level integrity sums.
///
/// OpenFM replicates and verifies them so that files written by **our** tooling carry a valid hash
/// (→ <c>Database::ConsistencyCheck</c> returns <c>true</c> → the <c>[ValidFile]</c> path, no scheme
/// conversion). Real files do **not** have to carry a valid hash: FM2 does not verify it.
/// </summary>
public static class DbHeaderHash
{
    /// <summary>File area covered by the outer DWORD: the first 20 bytes (header + 16-byte CRC).
    /// The hash itself sits right after: <c>[0x14..0x18)</c>.</summary>
    public const int HashedPrefixLength = 20;
    /// <summary>Start of the per-table tail sum: <c>[0x04..0x24)</c>, the 32 B of 0x28 outside the 16-byte CRC.</summary>
    public const int TableTailStart = 0x04;
    /// <summary>End (exclusive) of the tail region; the tail DWORD is at <c>0x24</c>.</summary>
    public const int TableTailEnd = TableTailStart + 32;

    /// <summary>CRC-32/MPEG-2 of <paramref name="fileBytes"/>[0..20) — what the program stores at
    /// <c>0x14..0x18</c> (the readers compare it with what they computed over the first 20 bytes).</summary>
    public static uint Compute(ReadOnlySpan<byte> fileBytes)
    {
        // Computing needs only the 20 covered bytes; the stored DWORD is not read here, unlike in
        // Verify, which requires 24.
        if (fileBytes.Length < HashedPrefixLength)
            throw new ArgumentException($"t3db file shorter than {HashedPrefixLength} B.", nameof(fileBytes));
        return Crc32Mpeg2(fileBytes[..HashedPrefixLength]);
    }

    /// <summary>True if the DWORD at <c>0x14..0x18</c> equals the CRC of the first 20 bytes — i.e. the
    /// file is self-consistent for the stock reader (<c>Database::ConsistencyCheck</c>).</summary>
    public static bool Verify(ReadOnlySpan<byte> fileBytes) =>
        fileBytes.Length >= HashedPrefixLength + 4 &&
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[HashedPrefixLength..]) == Compute(fileBytes);

    /// <summary>Writes, in place, the DWORD that makes the file consistent for the stock reader
    /// (CRC of [0..20) at 0x14). Returns the new DWORD.</summary>
    public static uint Finalize(byte[] fileBytes)
    {
        // The CRC covers bytes 0..20 only, so writing it at 20..24 leaves its own input unchanged
        // and repeated calls return the same value.
        uint crc = Compute(fileBytes);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(fileBytes.AsSpan(HashedPrefixLength), crc);
        return crc;
    }

    /// <summary>CRC-32/MPEG-2 of a per-table 0x28 block's tail: <paramref name="tableBlock"/>[4..36)
    /// (the 32 B of the block outside the 16-byte CRC). <c>TableReader</c> accepts either zero or this.</summary>
    public static uint ComputeTableTail(ReadOnlySpan<byte> tableBlock)
    {
        // Length is checked against the whole 0x28 block even though only bytes 4..36 are hashed,
        // so a block too short to hold its stored DWORD is rejected here too.
        if (tableBlock.Length < 0x28)
            throw new ArgumentException("t3db table block shorter than its 0x28 header.", nameof(tableBlock));
        return Crc32Mpeg2(tableBlock.Slice(TableTailStart, 32));
    }

    /// <summary>True if the per-table tail DWORD at the end of the 0x28 block equals its CRC-32/MPEG-2.</summary>
    public static bool VerifyTableTail(ReadOnlySpan<byte> tableBlock) =>
        tableBlock.Length >= 0x28 &&
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(tableBlock[TableTailEnd..]) == ComputeTableTail(tableBlock);

    /// <summary>Writes, in place, the per-table tail DWORD (CRC-32/MPEG-2 of [4..36)) and returns it.</summary>
    public static uint FinalizeTableTail(byte[] tableBlock)
    {
        // The hashed range ends exactly where the stored DWORD begins, at 0x24, so writing it
        // never alters its own input.
        uint crc = ComputeTableTail(tableBlock);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(tableBlock.AsSpan(TableTailEnd), crc);
        return crc;
    }

    // --- CRC-32/MPEG-2 (polynomial 0x04C11DB7, init=FFFFFFFF, no final xor, refin=false, reflect_out=false) ---

    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        // Entry n is the register after shifting byte n, placed in the top 8 bits, through eight
        // steps of the non-reflected polynomial, since this variant processes data most
        // significant bit first.
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n << 24;
            for (int k = 0; k < 8; k++)
                c = (c & 0x80000000u) != 0 ? (c << 1) ^ 0x04C11DB7u : c << 1;
            t[n] = c;
        }
        return t;
    }

    // init=0xFFFFFFFF, no final xor, refin=false, reflect_out=false
    private static uint Crc32Mpeg2(ReadOnlySpan<byte> data)
    {
        // Each byte is XORed into the register's top byte to pick a table entry, which is combined
        // with the register shifted left by 8; the result is returned without the final XOR or bit
        // reversal of the common CRC-32.
        uint c = 0xFFFFFFFFu;
        foreach (byte b in data)
            c = Table[((int)(c >> 24) ^ b) & 0xFF] ^ (c << 8);
        return c;
    }
}
