/*
 * The CAS file id that TOC load plans and bundle locations store before an offset and size: an
 * unused byte, the patch flag, the install chunk (catalog) index and the cas_NN number. Catalog
 * indexes are one byte before 2022.2.1 and a big-endian uint plus a padding byte from then on.
 */
using Sdk.Games;

namespace Sdk.IO;

public static class CasFile
{
    public static (bool InPatch, uint InstallChunkPersistentIndex, byte CasFileNumber) ReadCasFileId(FileReader reader, Version frostbiteVersion)
    {
        _ = reader.ReadByte();
        bool inPatch = reader.ReadByte() != 0;
        uint installChunk;
        if (frostbiteVersion >= FrostbiteVersions.V2022_2_1)
        {
            installChunk = reader.ReadUInt32BigEndian();
            _ = reader.ReadByte();
        }
        else
        {
            installChunk = reader.ReadByte();
        }

        byte casFileNumber = reader.ReadByte();
        return (inPatch, installChunk, casFileNumber);
    }

    public static void WriteCasFileId(FileWriter writer, Version frostbiteVersion, bool inPatch, uint installChunkPersistentIndex, byte casFileNumber)
    {
        writer.WriteByte(0);
        writer.WriteByte(inPatch ? (byte)1 : (byte)0);
        if (frostbiteVersion >= FrostbiteVersions.V2022_2_1)
        {
            writer.WriteUInt32BigEndian(installChunkPersistentIndex);
            writer.WriteByte(0);
        }
        else
        {
            writer.WriteByte(checked((byte)installChunkPersistentIndex));
        }

        writer.WriteByte(casFileNumber);
    }
}
