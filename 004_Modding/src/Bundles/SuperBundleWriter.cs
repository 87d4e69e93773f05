/*
 * Writes a superbundle to a writable, seekable stream. The layout is a 32-byte header, a 4-byte
 * big-endian manifest length, the bundle manifest, a load-plan record for each entry, and one flag
 * byte per entry. Records go in ebx, resource, chunk order. A cas file id is written only when it
 * differs from the previous record's, and the flag byte marks where that happens. The header and
 * the length field are first written as placeholders, then patched by seeking back once the
 * offsets are known. The stream is left at the end of the written data.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using FileWriter = Sdk.IO.FileWriter;
using DbObject = Sdk.DbObject.DbObject;
using Sdk.SuperBundles;
using Sdk.BundleManifests;
using Sdk.IO;

namespace Modding.Bundles;

public static class SuperBundleWriter
{
    public static void Write(
        Stream stream,
        Version frostbiteVersion,
        IReadOnlyList<EbxIndexEntry> ebx,
        IReadOnlyList<ResIndexEntry> res,
        IReadOnlyList<ChunkIndexEntry> chunks,
        DbObject chunkMeta,
        IReadOnlyList<LoadPlanEntry> ebxLoadPlanEntries,
        IReadOnlyList<LoadPlanEntry> resLoadPlanEntries,
        IReadOnlyList<LoadPlanEntry> chunkLoadPlanEntries)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if (!stream.CanWrite)
        {
            throw new ArgumentException("Stream must support writing.", nameof(stream));
        }

        if (!stream.CanSeek)
        {
            throw new ArgumentException("Stream must support seeking.", nameof(stream));
        }

        var startOffset = stream.Position;
        var writer = new FileWriter(stream, false, false);
        // The checked sum throws on overflow instead of wrapping. It is both the number of flag
        // bytes and the entry count stored in the header.
        var decodeCount = checked(ebx.Count + res.Count + chunks.Count);

        if (ebxLoadPlanEntries.Count != ebx.Count ||
            resLoadPlanEntries.Count != res.Count ||
            chunkLoadPlanEntries.Count != chunks.Count)
        {
            throw new ArgumentException("Each bundle manifest entry must have one corresponding load-plan entry.");
        }

        // Reserves the header's 32 bytes; the header is written over them at the end.
        writer.WriteEmpty(32);

        var encodeSizeField = writer.Position;
        // Placeholder for the manifest's byte length, patched once the manifest has been written.
        writer.WriteUInt32BigEndian(0);

        var manifestStart = writer.Position;
        var manifestEnd = BundleManifestWriter.Write(stream, ebx, res, chunks, chunkMeta, true);
        // This is measured from startOffset, so it includes the header and length field. For
        // example, a 100-byte manifest gives 32 + 4 + 100 = 136, and the header's second value
        // becomes 104.
        var manifestSize = checked((uint)(writer.Position - startOffset));

        // The pool may return a larger array than requested, so only the first decodeCount bytes
        // are written. The array is returned even if writing throws.
        var loadPlanFlags = ArrayPool<byte>.Shared.Rent(decodeCount);
        uint loadPlanFlagsOffsetInFile;
        try
        {
            (bool InPatch, uint InstallChunkPersistentIndex, byte CasFileNumber)? currentCasFileId = null;
            var decodeIndex = 0;

            void WriteTocPayload(LoadPlanEntry entry)
            {
                var casFileId = (entry.InPatch, entry.InstallChunkPersistentIndex, entry.CasFileNumber);
                // The current id is never reset between groups, so a run of entries in one cas
                // file can span ebx, resources and chunks. Example: three entries in the same file
                // give flags 1, 0, 0, with the id written only before the first.
                if (currentCasFileId is null || currentCasFileId != casFileId)
                {
                    CasFile.WriteCasFileId(
                        writer,
                        frostbiteVersion,
                        entry.InPatch,
                        entry.InstallChunkPersistentIndex,
                        entry.CasFileNumber);
                    loadPlanFlags[decodeIndex] = 1;
                    currentCasFileId = casFileId;
                }
                else
                {
                    loadPlanFlags[decodeIndex] = 0;
                }

                writer.WriteUInt32BigEndian(entry.Offset);
                writer.WriteUInt32BigEndian(entry.Size);
                decodeIndex++;
            }

            for (int i = 0; i < ebx.Count; i++)
            {
                WriteTocPayload(ebxLoadPlanEntries[i]);
            }

            for (int i = 0; i < res.Count; i++)
            {
                WriteTocPayload(resLoadPlanEntries[i]);
            }

            for (int i = 0; i < chunks.Count; i++)
            {
                WriteTocPayload(chunkLoadPlanEntries[i]);
            }

            // The flag bytes start right after the last record; their offset is stored relative to
            // startOffset, like the other header offsets.
            loadPlanFlagsOffsetInFile = checked((uint)(writer.Position - startOffset));
            writer.WriteBytes(loadPlanFlags, 0, decodeCount);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(loadPlanFlags);
        }

        var endOffset = writer.Position;

        var header = new LoadPlanHeader(
            32u,
            checked(manifestSize - 32u),
            loadPlanFlagsOffsetInFile,
            (uint)decodeCount,
            manifestSize,
            manifestSize,
            manifestSize,
            0);

        // Seeks back to fill in the reserved header now that every offset and size is known.
        writer.Position = startOffset;
        header.Write(writer);

        writer.Position = encodeSizeField;
        // The manifest length excludes the header and this field itself, since it is taken between
        // manifestStart and the end BundleManifestWriter reported.
        writer.WriteUInt32BigEndian(checked((uint)(manifestEnd - manifestStart)));

        // Returns to the end so that callers continue writing after the flag bytes.
        writer.Position = endOffset;
    }
}
