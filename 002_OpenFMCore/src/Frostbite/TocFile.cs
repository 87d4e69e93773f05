/*
 * Checks the fixed-size header in front of a TOC body, and writes TOC files back from a DbObject
 * tree behind a header that is all zeros after the magic.
 */
using System.Buffers.Binary;

namespace OpenFM.Core.Frostbite;

/// <summary>
/// Reads the 556-byte BE header that prefixes every .toc file.
/// </summary>
public static class TocHeader
{
    public const int Size = 556;
    public const uint MagicV0 = 0x00D1CE00;
    public const uint MagicV1 = 0x00D1CE01;
    public const uint MagicV3 = 0x00D1CE03;

    public static bool IsKnownMagic(uint magic)
        => magic is MagicV0 or MagicV1 or MagicV3;

    /// <summary>
    /// Reads the magic from byte 0, throws on anything but the three known values, leaves the
    /// reader at the start of the body and returns the magic.
    /// </summary>
    public static uint ReadAndSeekBody(FrostbiteBinaryReader r)
    {
        r.Position = 0;
        uint magic = r.ReadUInt32BE();
        if (!IsKnownMagic(magic))
            throw new InvalidDataException($"Not a Frostbite TOC: magic 0x{magic:X8} (expected 0x00D1CE0x).");
        r.Position = Size;
        return magic;
    }
}

public static class TocFileWriter
{
    /// <summary>
    /// Serializes a TOC DbObject tree back into a full TOC file: a 556-byte header carrying
    /// <see cref="TocHeader.MagicV1"/> followed by the headerless DbObject body.
    /// </summary>
    public static byte[] Write(DbObject root)
    {
        var body = DbObjectWriter.WriteHeaderless(root);
        var w = new FrostbiteBinaryWriter();
        w.WriteUInt32BE(TocHeader.MagicV1);
        // Bytes 4 to 555 stay zero, so no field of the source file's header is carried over.
        for (int i = 4; i < TocHeader.Size; i++)
            w.WriteByte(0);
        w.WriteBytes(body);
        return w.ToArray();
    }

    /// <summary>
    /// Recompiles an existing TOC file with its root <c>execution</c> bool flag set to true.
    /// </summary>
    public static byte[] RewriteLayoutForExecution(byte[] originalLayoutToc)
    {
        var root = DbObjectReader.ReadFile(originalLayoutToc);
        root.Set("execution", new DbObject { Type = DbObjectType.Bool, Value = true });
        return Write(root);
    }
}
