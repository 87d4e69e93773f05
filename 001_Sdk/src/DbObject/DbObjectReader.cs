/*
 * Reads the binary form that DbObjectWriter writes: a flag byte per element (type code, 0x80 when
 * the element has no name), the null-terminated name, then the payload; objects and arrays carry a
 * 7-bit encoded byte length and end with a zero byte. A file written with a header starts with the
 * 0x00D1CE01 magic and its body at 0x22C.
 */
using System.Buffers.Binary;
using System.Text;
using Sdk.IO;

namespace Sdk.DbObject;

public sealed class DbObjectReader
{
    public const int HeaderMagic = 0xD1CE01;
    public const int HeaderSize = 0x22C;

    public static DbObject ReadFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new DbObjectReader().Read(stream, hasHeader: true);
    }

    /// <summary>Reads the root element; with hasHeader the stream must start with the header magic.</summary>
    public DbObject Read(Stream stream, bool hasHeader)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (hasHeader)
        {
            long start = stream.Position;
            Span<byte> magic = stackalloc byte[4];
            if (stream.Length - start < HeaderSize || stream.Read(magic) != 4 || BinaryPrimitives.ReadInt32BigEndian(magic) != HeaderMagic)
                throw new InvalidDataException("Not a DbObject file (bad header magic).");
            stream.Position = start + HeaderSize;
        }

        using var reader = new FileReader(stream, leaveOpen: true);
        object? root = ReadElement(reader, out _, out _);
        return root as DbObject ?? throw new InvalidDataException("The DbObject root is not an object or an array.");
    }

    /// <summary>Reads one element; returns null with type Eoo at a container's end marker.</summary>
    private static object? ReadElement(FileReader reader, out string name, out DbObjectType type)
    {
        byte flag = reader.ReadByte();
        type = (DbObjectType)(flag & 0x1F);
        name = string.Empty;
        if (type == DbObjectType.Eoo)
            return null;
        if ((flag & 0x80) == 0)
            name = reader.ReadNullTerminatedString();

        switch (type)
        {
            case DbObjectType.Array:
            case DbObjectType.Object:
            {
                long size = reader.Read7BitEncodedLong();
                long end = reader.Position + size;
                DbObject container = type == DbObjectType.Array ? DbObject.CreateArray() : DbObject.CreateObject();
                while (true)
                {
                    object? child = ReadElement(reader, out string childName, out DbObjectType childType);
                    if (childType == DbObjectType.Eoo)
                        break;
                    if (type == DbObjectType.Array)
                        container.AddItem(child!);
                    else
                        container.AddValue(childName, child!);
                }

                if (reader.Position != end)
                    throw new InvalidDataException($"DbObject container size {size} does not match its contents.");
                return container;
            }
            case DbObjectType.Bool:
                return reader.ReadByte() != 0;
            case DbObjectType.String:
            {
                int length = reader.Read7BitEncodedInt();
                byte[] bytes = reader.ReadBytes(length);
                return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
            }
            case DbObjectType.Integer:
                return reader.ReadInt32LittleEndian();
            case DbObjectType.Long:
                return reader.ReadInt64LittleEndian();
            case DbObjectType.Float:
                return reader.ReadSingleLittleEndian();
            case DbObjectType.Double:
                return reader.ReadDoubleLittleEndian();
            case DbObjectType.Guid:
                return reader.ReadGuid(Endian.Little);
            case DbObjectType.SHA1:
                return reader.ReadSha1Hash();
            case DbObjectType.Blob:
                return reader.ReadBytes(reader.Read7BitEncodedInt());
            default:
                throw new InvalidDataException($"Unsupported DbObject element type 0x{(byte)type:X2}.");
        }
    }
}
