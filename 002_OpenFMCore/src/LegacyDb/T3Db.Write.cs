/*
 * Serialises a T3DbFile: the 24-byte header (magic, version, totalSize, tableCount, headerHash),
 * the directory with each table's offset counted from the directory's end, then every table's
 * block as it stands. Offsets and totalSize are regenerated, so a grown table block needs no other
 * fix-up.
 */
using System.Buffers.Binary;
using System.Text;

namespace OpenFM.Core.LegacyDb;

public sealed partial class T3DbFile
{
    public void Write(Stream output)
    {
        int dirBase = 24 + Tables.Count * 8;
        long total = dirBase + Tables.Sum(t => (long)t.RawBlock.Length);
        var head = new byte[dirBase];
        BinaryPrimitives.WriteUInt16LittleEndian(head, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(2), Version);
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(8), (ulong)total);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(16), (uint)Tables.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(20), HeaderHash);
        uint offset = 0;
        for (int i = 0; i < Tables.Count; i++)
        {
            Encoding.ASCII.GetBytes(Tables[i].ShortName.AsSpan(0, 4), head.AsSpan(24 + i * 8, 4));
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(24 + i * 8 + 4), offset);
            offset += (uint)Tables[i].RawBlock.Length;
        }
        output.Write(head);
        foreach (T3DbTable t in Tables) output.Write(t.RawBlock);
    }
}
