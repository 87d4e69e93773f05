/*
 * Serializes a DbObject tree into a binary stream, optionally preceded by a header area. Each
 * element is a flag byte holding the type code, with the 0x80 bit set when the element has no
 * name. The null-terminated name follows if there is one, then a type-specific payload.
 * WriteElement recurses into objects and arrays, buffering each container's children in a
 * MemoryStream first so their byte length can be written ahead of them; the root element is
 * written without a name.
 */
using System;
using System.Buffers.Binary;
using System.IO;

using Sdk.IO;

namespace Sdk.DbObject;

public sealed class DbObjectWriter
{
    private const int BufferSize = 64 * 1024;

    public void Write(string path, DbObject dbObject, bool writeHeader = false)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(dbObject);

        // CreateNew makes the call throw IOException if the file already exists instead of
        // overwriting it; the stream is disposed when this method returns.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        Write(stream, dbObject, writeHeader);
    }

    public void Write(Stream stream, DbObject dbObject, bool writeHeader = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(dbObject);

        if (writeHeader)
        {
            // The header is a fixed four-byte big-endian value, after which the position advances
            // 0x228 bytes without writing. The root element therefore starts 0x22C bytes after the
            // header start, and this branch needs a stream that supports seeking.
            Span<byte> buffer = stackalloc byte[4];

            BinaryPrimitives.WriteInt32BigEndian(buffer, 0xD1CE01);
            stream.Write(buffer);
            stream.Seek(0x228, SeekOrigin.Current);
        }

        WriteElement(stream, string.Empty, dbObject);
    }

    public static void WriteElement(Stream stream, string fieldName, object value)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(fieldName);
        ArgumentNullException.ThrowIfNull(value);

        var writer = new FileWriter(stream, false, false);
        var type = GetElementType(value);
        // An empty name marks an unnamed element, such as an array item or the root: 0x80 is ORed
        // into the flag and no name bytes follow. A named Integer field starts with the bare type
        // code, while an unnamed one starts with that code plus 0x80.
        var isFlagNoFieldName = (byte)(fieldName.Length == 0 ? 0x80 : 0);
        var flag = (byte)(isFlagNoFieldName | (byte)type);

        stream.WriteByte(flag);

        if (isFlagNoFieldName == 0)
        {
            writer.WriteNullTerminatedString(fieldName);
        }

        switch (type)
        {
            case DbObjectType.Array:
                var dbRoot = (DbObject)value;

                // Array items are written with empty names, so each one carries only its flag and
                // payload.
                using (var ms = new MemoryStream())
                {
                    foreach (var item in dbRoot.Items)
                    {
                        WriteElement(ms, string.Empty, item);
                    }

                    // The size prefix counts the children plus the terminating zero byte written
                    // after them: children taking 10 bytes give a prefix of 11, then those 10
                    // bytes, then 0.
                    writer.Write7BitEncodedLong(ms.Length + 1);

                    // Rewind before copying, because writing the children left the position at the
                    // end.
                    ms.Position = 0;
                    ms.CopyTo(stream, BufferSize);
                }

                stream.WriteByte(0);
                break;
            case DbObjectType.Object:
                var dbObject = (DbObject)value;

                using (var ms = new MemoryStream())
                {
                    foreach (var (FieldName, Value) in dbObject.Elements)
                    {
                        WriteElement(ms, FieldName, Value);
                    }

                    writer.Write7BitEncodedLong(ms.Length + 1);

                    ms.Position = 0;
                    ms.CopyTo(stream, BufferSize);
                }

                stream.WriteByte(0);
                break;
            case DbObjectType.Bool:
                stream.WriteByte((bool)value == false ? (byte)0 : (byte)1);
                break;
            case DbObjectType.String:
                writer.WriteLengthPrefixedNullTerminatedString((string)value);
                break;
            case DbObjectType.Integer:
                writer.WriteInt32LittleEndian((int)value);
                break;
            case DbObjectType.Long:
                writer.WriteInt64LittleEndian((long)value);
                break;
            case DbObjectType.Float:
                writer.WriteSingleLittleEndian((float)value);
                break;
            case DbObjectType.Double:
                writer.WriteDoubleLittleEndian((double)value);
                break;
            case DbObjectType.Guid:
                writer.WriteGuid((Guid)value, Endian.Little);
                break;
            case DbObjectType.SHA1:
                writer.WriteSha1Hash((Sha1Hash)value);
                break;
            case DbObjectType.Blob:
                var bytes = (byte[])value;
                // The blob length is written as a variable-length integer ahead of the raw bytes;
                // an empty array writes only the length.
                writer.Write7BitEncodedInt(bytes.Length);

                stream.Write(bytes);
                break;
            default:
                throw new InvalidDataException($"Unsupported DbObject element type {type}.");
        }
    }

    private static DbObjectType GetElementType(object value)
    {
        if (value is DbObject dbObject)
        {
            if (dbObject.IsObject)
            {
                return DbObjectType.Object;
            }

            if (dbObject.IsArray)
            {
                return DbObjectType.Array;
            }
        }

        // Matching uses exact runtime types, so uint, ulong, short, byte, decimal and similar
        // values fall through and throw. Values stored through DbObject's add methods have already
        // been turned from uint and ulong into int and long, but a raw value passed straight to
        // WriteElement is not converted.
        if (value is bool) return DbObjectType.Bool;
        if (value is string) return DbObjectType.String;
        if (value is int) return DbObjectType.Integer;
        if (value is long) return DbObjectType.Long;
        if (value is float) return DbObjectType.Float;
        if (value is double) return DbObjectType.Double;
        if (value is Guid) return DbObjectType.Guid;
        if (value is Sha1Hash) return DbObjectType.SHA1;
        if (value is byte[]) return DbObjectType.Blob;

        throw new InvalidDataException($"Unsupported DbObject value type {value.GetType().FullName}.");
    }
}
