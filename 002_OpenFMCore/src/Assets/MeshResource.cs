/*
 * Decodes the first LOD of a MeshSet resource into positions, UVs and triangles, and writes the
 * result as OBJ text. TryGetGeometryChunkId and TryReadMesh both follow the 64-bit pointer at +48,
 * plus 16, to the LOD0 header. A caller can therefore learn the chunk id, fetch that chunk, and
 * pass it to TryReadMesh; when no chunk is given, the geometry is taken from the tail of the
 * payload. TryReadMesh walks the LOD's section table and finds each section's position and UV0
 * elements in its vertex declaration. It appends every section's vertices and triangles into one
 * MeshGeometry, records problems in Notes rather than throwing, and ToObj then serializes that
 * geometry.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>
/// Reader for a MeshSet <c>RES</c> chunk, exporting LOD0 to Wavefront OBJ.
/// </summary>
public static class MeshResource
{
    /// <summary>MeshSet resource type (<c>0x49B156D4</c>).</summary>
    public const uint MeshSetResType = 0x49B156D4;

    /// <summary>Added to every RES pointer read from the payload.</summary>
    private const int AdditionalOffset = 16;

    /// <summary>LOD header-offsets table pointer (+48).</summary>
    private const int OffLodOffsets = 48;

    /// <summary>LOD count (+172).</summary>
    private const int OffLodCount = 172;

    /// <summary>Smallest payload that can hold a MeshSet header.</summary>
    private const int MinPayload = 176;

    private const int LodSectionCount = 8;

    // Per-LOD header fields.
    private const int LodSectionTable = 12;
    private const int LodIndexFormat = 84;
    private const int LodIndexSize = 88;
    private const int LodVertexSize = 92;
    private const int LodChunkId = 116;
    /// <summary>
    /// The smallest LOD header the readers accept: it must reach past the 16-byte chunk id at +116,
    /// which ends at +132.
    /// </summary>
    private const int LodHeaderMin = 136;

    /// <summary>Per-section stride (0x170).</summary>
    private const int SectionStride = 368;

    // -- per-section header --------------------------------------------------------------------------------

    /// <summary>Primitive type (u8).</summary>
    private const int SecPrimType = 31;

    /// <summary>Primitive count (u32).</summary>
    private const int SecPrimCount = 32;

    /// <summary>Start index into the index buffer (u32) — a <em>base</em>, not an absolute offset.</summary>
    private const int SecStartIndex = 36;

    /// <summary>Vertex buffer byte offset (u32).</summary>
    private const int SecVertexOffset = 40;

    /// <summary>Vertex count (u32).</summary>
    private const int SecVertexCount = 44;

    /// <summary>Vertex-declaration block.</summary>
    private const int SecDecl = 100;

    /// <summary>Per-stream strides (u16 each) within the declaration block.</summary>
    private const int DeclStrides = 64;

    /// <summary>Number of 4-byte vertex elements in the declaration (u8).</summary>
    private const int DeclElementCount = 96;

    /// <summary>Number of populated vertex streams (u8).</summary>
    private const int DeclStreamCount = 97;

    /// <summary>
    /// The smallest section record that can be read: the declaration block at +100 is read up to
    /// its stream count at +97, so the last byte used is +197.
    /// </summary>
    private const int SecMin = 200;

    /// <summary>
    /// Sections with any other primitive type are skipped without being counted in the notes.
    /// </summary>
    private const int PrimTriangleList = 3;

    /// <summary>Index format value selecting 32-bit indices; anything else is 16-bit.</summary>
    private const int IndexFormatR32Uint = 46;

    // -- vertex-element encoding ---------------------------------------------------------------------------
    // One 4-byte element per slot: [usage][format][offset][stream].

    private const int UsagePosition = 1;
    /// <summary>
    /// Only the first element with each of these usages is used; later duplicates are ignored.
    /// </summary>
    private const int UsageTexCoord0 = 33;

    private const int FmtFloat3 = 3;
    private const int FmtFloat4 = 4;
    private const int FmtHalf4 = 8;
    /// <summary>
    /// Half2 is accepted only for UV0; positions decode only Float3, Float4 and Half4, as
    /// PositionByteSize shows.
    /// </summary>
    private const int FmtHalf2 = 6;

    // -------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Reads the geometry chunk-id declared in a MeshSet payload without parsing the record, so a caller can
    /// fetch the chunk before calling <see cref="TryReadMesh"/>.
    /// </summary>
    public static bool TryGetGeometryChunkId(ReadOnlySpan<byte> payload, out Guid chunkId)
    {
        // Uses the same LOD0 header lookup as TryReadMesh but reads no sections. An all-empty id
        // means the geometry is inline, so false is returned for that case as well as for a short
        // payload.
        chunkId = Guid.Empty;
        if (payload.Length < MinPayload) return false;
        if (U16(payload, OffLodCount) == 0) return false;

        int hdr = (int)I64(payload, OffLodOffsets) + AdditionalOffset;
        if (hdr < 0 || hdr + LodHeaderMin > payload.Length) return false;

        var g = new Guid(payload.Slice(hdr + LodChunkId, 16));
        if (g == Guid.Empty) return false;
        chunkId = g;
        return true;
    }

    /// <summary>
    /// Reads LOD0 geometry from a decompressed payload, optionally followed by its geometry chunk.
    /// </summary>
    /// <param name="resType">The inner type of the resource being read.</param>
    /// <param name="resMeta">The resource's materialized meta-data.</param>
    /// <param name="payload">The resource payload bytes.</param>
    /// <param name="chunkBytes">
    /// The linked geometry chunk, or an empty span when the geometry is declared inline.
    /// </param>
    /// <param name="geo">The extracted geometry, in model units.</param>
    public static bool TryReadMesh(uint resType, ReadOnlySpan<byte> resMeta, ReadOnlySpan<byte> payload,
        ReadOnlySpan<byte> chunkBytes, out MeshGeometry geo)
    {
        // geo is assigned before any check, so every false return still hands back a MeshGeometry
        // whose Notes say why.
        var g = new MeshGeometry { ResType = resType };
        geo = g;

        if (resType != MeshSetResType)
        {
            g.Notes = $"resType 0x{resType:X8} is not MeshSet (0x{MeshSetResType:X8}); only MeshSet geometry export is supported.";
            return false;
        }

        // Any slice or read past the end of a span throws, and the catch below turns that into a
        // Notes message and false, so malformed input never escapes as an exception.
        try
        {
            if (payload.Length < MinPayload)
            {
                g.Notes = "RES payload too small for a MeshSet header.";
                return false;
            }

            int lodCount = U16(payload, OffLodCount);
            g.LodCount = lodCount;
            if (lodCount == 0)
            {
                g.Notes = "MeshSet declares 0 LODs.";
                return false;
            }

            // Every pointer in the payload is stored 16 less than the byte position it names; for
            // example, a stored 200 points at offset 216.
            int lodPtr = (int)I64(payload, OffLodOffsets) + AdditionalOffset;
            if (lodPtr < 0 || lodPtr + LodHeaderMin > payload.Length)
            {
                g.Notes = "LOD0 header out of range.";
                return false;
            }

            // The section count sits at +8 of the LOD header, and sectionTable gets the same +16
            // adjustment as the other pointers.
            int sectionCount = (int)U32(payload, lodPtr + 8);
            int sectionTable = (int)I64(payload, lodPtr + LodSectionTable) + AdditionalOffset;
            int indexSize = (int)U32(payload, lodPtr + LodIndexSize);
            int vertexSize = (int)U32(payload, lodPtr + LodVertexSize);
            // Any index format other than 46 is read as 16-bit, so idxStride is either 4 or 2
            // bytes.
            int idxStride = U32(payload, lodPtr + LodIndexFormat) == IndexFormatR32Uint ? 4 : 2;

            var chunkId = new Guid(payload.Slice(lodPtr + LodChunkId, 16));
            g.GeometryChunkId = chunkId;
            g.SectionCount = sectionCount;

            // Choose the buffer. An LOD is wholly one or the other.
            ReadOnlySpan<byte> buf;
            int bufOff, vbOff;
            // The linked chunk is used only when an id is declared and bytes were supplied.
            // Otherwise the inline tail is tried even if an id exists, which is why the error
            // below distinguishes the two cases.
            if (chunkId != Guid.Empty && chunkBytes.Length > 0)
            {
                buf = chunkBytes;
                bufOff = 0;
                // vbOff marks where indices are read: vertexSize bytes after bufOff, where the
                // vertex data begins.
                vbOff = vertexSize;
                g.GeometrySource = "chunk";
            }
            else
            {
                // The inline block at the payload tail holds every LOD's vertex and index bytes,
                // each LOD padded to 16, and LOD0 is taken to sit at its start. Example: LOD sizes
                // of 110 and 50 pad to 112 and 64, so a 1000-byte payload puts the block at 824.
                long ibTotal = 0;
                for (int i = 0; i < lodCount; i++)
                {
                    int h = (int)I64(payload, OffLodOffsets + i * 8) + AdditionalOffset;
                    // Only fields up to the vertex size at +92 are read here, so this header need
                    // not reach the full 136 bytes.
                    if (h < 0 || h + LodVertexSize + 4 > payload.Length)
                    {
                        g.Notes = "Inline LOD header out of range.";
                        return false;
                    }
                    ibTotal += Pad16((int)U32(payload, h + LodIndexSize) + (int)U32(payload, h + LodVertexSize));
                }
                int inlineBase = payload.Length - (int)ibTotal;
                if (inlineBase < 0)
                {
                    g.Notes = chunkId != Guid.Empty
                        ? "Geometry chunk was not supplied and no inline geometry is present."
                        : "Inline geometry block does not fit in the RES payload.";
                    return false;
                }
                buf = payload;
                bufOff = inlineBase;
                vbOff = inlineBase + vertexSize;
                g.GeometrySource = "inline";
            }

            // Checks that the whole LOD0 index buffer fits before any section is read.
            if (vbOff + indexSize > buf.Length)
            {
                g.Notes = "Index buffer runs past the geometry bytes.";
                return false;
            }

            // faceSkipped counts sections dropped entirely; faceDropped counts sections whose
            // points were kept but whose faces were discarded.
            int faceSkipped = 0, faceDropped = 0;
            var unknownFormats = new HashSet<int>();

            for (int s = 0; s < sectionCount; s++)
            {
                int sec = sectionTable + s * SectionStride;
                // Stops at the first section record that would run past the payload, so no later
                // section is read.
                if (sec + SecMin > payload.Length) break;

                byte primType = payload[sec + SecPrimType];
                int primCount = (int)U32(payload, sec + SecPrimCount);
                int startIndex = (int)U32(payload, sec + SecStartIndex);
                int vertOffset = (int)U32(payload, sec + SecVertexOffset);
                int vertCount = (int)U32(payload, sec + SecVertexCount);

                // Non-triangle-list and empty sections are passed over without being counted in
                // the notes.
                if (primType != PrimTriangleList || vertCount == 0 || primCount == 0)
                {
                    continue;
                }

                int decl = sec + SecDecl;
                int elemCount = payload[decl + DeclElementCount];
                int streamCount = payload[decl + DeclStreamCount];
                // At most 16 streams fit: 16 u16 strides at +64 fill bytes 64 to 95 of the
                // declaration, just before the counts at +96.
                if (streamCount == 0 || streamCount > 16)
                {
                    faceSkipped++;
                    continue;
                }

                var strides = new int[streamCount];
                for (int k = 0; k < streamCount; k++)
                    strides[k] = U16(payload, decl + DeclStrides + k * 2);

                // Streams lie back to back within a section's vertex data, each taking stride
                // times vertCount bytes. Example: strides of 12 and 8 with 100 vertices put stream
                // 1 at byte 1200.
                var streamBase = new int[streamCount];
                for (int k = 1; k < streamCount; k++)
                    streamBase[k] = streamBase[k - 1] + strides[k - 1] * vertCount;

                // Locate POSITION0 / TEXCOORD0.
                int posOff = 0, posStream = 0, posFmt = -1;
                int uvOff = 0, uvStream = 0, uvFmt = -1;
                // Elements are 4 bytes each from the start of the block, so at most 16 fit before
                // the stride table at +64.
                for (int e = 0; e < elemCount && e < 16; e++)
                {
                    int ev = decl + e * 4;
                    int usage = payload[ev];
                    if (usage == UsagePosition && posFmt < 0)
                    {
                        posFmt = payload[ev + 1];
                        posOff = payload[ev + 2];
                        posStream = payload[ev + 3];
                    }
                    else if (usage == UsageTexCoord0 && uvFmt < 0)
                    {
                        uvFmt = payload[ev + 1];
                        uvOff = payload[ev + 2];
                        uvStream = payload[ev + 3];
                    }
                }
                // A section with no position element, or one that names a missing stream, yields
                // nothing.
                if (posFmt < 0 || posStream >= streamCount)
                {
                    faceSkipped++;
                    continue;
                }

                int posSize = PositionByteSize(posFmt);
                if (posSize == 0)
                {
                    unknownFormats.Add(posFmt);
                    faceSkipped++;      // skip rather than emit a cloud the user can't tell from a real mesh
                    continue;
                }
                // Only Half2 UV0 is decoded; any other UV format leaves zero UVs and sets
                // HasUnmappedUv after the section is read.
                bool uvsSupported = uvFmt == FmtHalf2 && uvStream < streamCount;

                // first is where this section's vertices begin in the shared list; its triangle
                // indices are shifted by it later.
                int first = g.Positions.Count;
                bool overrun = false;
                for (int v = 0; v < vertCount; v++)
                {
                    // The byte address of vertex v's position is the geometry base, plus the
                    // section's vertex offset, plus the stream start, plus v strides, plus the
                    // element offset.
                    int vOff = bufOff + vertOffset + streamBase[posStream] + v * strides[posStream] + posOff;
                    if (vOff + posSize > buf.Length) { overrun = true; break; }
                    var (x, y, z) = DecodePosition(buf, vOff, posFmt);
                    g.Positions.Add(new MeshVertex(x, y, z));

                    // V is flipped for OBJ.
                    if (uvsSupported)
                    {
                        int uOff = bufOff + vertOffset + streamBase[uvStream] + v * strides[uvStream] + uvOff;
                        if (uOff + 4 <= buf.Length)
                        {
                            float u = (float)BitConverter.UInt16BitsToHalf(U16(buf, uOff));
                            float w = (float)BitConverter.UInt16BitsToHalf(U16(buf, uOff + 2));
                            g.Uvs.Add((u, 1.0f - w));
                        }
                        else
                        {
                            // A UV past the buffer end still gets a zero placeholder, so Uvs keeps
                            // one entry per position.
                            g.Uvs.Add((0f, 0f));
                        }
                    }
                    else
                    {
                        g.Uvs.Add((0f, 0f));
                    }
                }

                // On overrun, the partial vertices and UVs of this section are removed, so no
                // stray points remain and the two lists stay aligned.
                if (overrun)
                {
                    g.Positions.RemoveRange(first, g.Positions.Count - first);
                    g.Uvs.RemoveRange(first, g.Uvs.Count - first);
                    faceSkipped++;
                    continue;
                }

                // startIndex counts indices, not bytes: with 16-bit indices, a start of 300 begins
                // 600 bytes past vbOff.
                int idx = vbOff + startIndex * idxStride;
                // If the section's index range does not fit, its faces are left out without being
                // counted, but its points stay.
                if (idx >= 0 && idx + primCount * 3 * idxStride <= buf.Length)
                {
                    // Faces are staged first, so a single bad index drops all of the section's
                    // faces instead of leaving some of them.
                    var staged = new (int, int, int)[primCount];
                    bool ok = true;
                    for (int f = 0; f < primCount; f++)
                    {
                        int i0 = ReadIndex(buf, idx, idxStride); idx += idxStride;
                        int i1 = ReadIndex(buf, idx, idxStride); idx += idxStride;
                        int i2 = ReadIndex(buf, idx, idxStride); idx += idxStride;
                        // The unsigned casts also reject negative values, which come from 32-bit
                        // indices above int.MaxValue.
                        if ((uint)i0 >= (uint)vertCount || (uint)i1 >= (uint)vertCount || (uint)i2 >= (uint)vertCount)
                        {
                            ok = false;
                            break;
                        }
                        staged[f] = (i0, i1, i2);
                    }
                    // Indices are local to the section and are rebased by first into the combined
                    // vertex list.
                    if (ok)
                        foreach (var (i0, i1, i2) in staged)
                            g.Triangles.Add((i0 + first, i1 + first, i2 + first));
                    else
                        faceDropped++;
                }

                if (uvFmt >= 0 && !uvsSupported) g.HasUnmappedUv = true;
            }

            // All-zero UVs count as absent, since missing or unsupported UVs are stored as (0, 0).
            g.HasUvs = g.Uvs.Any(t => t.u != 0f || t.v != 0f);

            var notes = new StringBuilder();
            notes.Append(g.GeometrySource == "chunk" ? "Geometry from linked chunk. " : "Geometry inline in RES tail. ");
            // idxStride * 8 reports either 16 or 32.
            notes.Append($"LOD0 of {lodCount}, {sectionCount} section(s), {idxStride * 8}-bit indices. ");
            if (faceSkipped > 0) notes.Append($"{faceSkipped} section(s) skipped. ");
            if (faceDropped > 0) notes.Append($"{faceDropped} section(s) had out-of-range indices (faces dropped, points kept). ");
            if (unknownFormats.Count > 0) notes.Append($"Unsupported position format(s): {string.Join(",", unknownFormats)}. ");
            if (g.Triangles.Count == 0 && g.Positions.Count > 0) notes.Append("No triangle indices decoded — points only. ");
            if (!g.HasUvs && g.Positions.Count > 0) notes.Append("No UV0 present. ");
            g.Notes = notes.ToString().TrimEnd();

            // Success needs at least one position, so a mesh of points with no faces still counts.
            return g.Positions.Count > 0;
        }
        catch (Exception ex)
        {
            g.Notes = "Failed to parse MeshSet: " + ex.Message;
            return false;
        }
    }

    /// <summary>Serializes a mesh to Wavefront OBJ.</summary>
    public static string ToObj(MeshGeometry geo)
    {
        // The invariant culture keeps a period as the decimal separator whatever the machine's
        // locale.
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(geo.Positions.Count * 24 + geo.Triangles.Count * 16 + 256);
        sb.Append("# Wavefront OBJ exported by OpenEditor (OpenFM.Core.Assets.MeshResource)\n");
        if (!string.IsNullOrEmpty(geo.Name)) sb.Append("# source: ").Append(geo.Name).Append('\n');
        sb.Append("# resType: 0x").Append(geo.ResType.ToString("X8")).Append('\n');
        sb.Append("# vertices: ").Append(geo.Positions.Count).Append("  triangles: ").Append(geo.Triangles.Count)
          .Append("  uvs: ").Append(geo.HasUvs ? "yes" : "no").Append('\n');
        if (!string.IsNullOrEmpty(geo.Notes)) sb.Append("# note: ").Append(geo.Notes).Append('\n');
        sb.Append("o ").Append(SafeName(geo.Name)).Append('\n');

        foreach (var v in geo.Positions)
            sb.Append("v ").Append(F(v.X, ci)).Append(' ').Append(F(v.Y, ci)).Append(' ').Append(F(v.Z, ci)).Append('\n');

        // vt lines are written only when there is one UV per position, because each face reuses
        // its vertex index as its UV index.
        bool uv = geo.HasUvs && geo.Uvs.Count == geo.Positions.Count;
        if (uv)
            foreach (var (u, v) in geo.Uvs)
                sb.Append("vt ").Append(F(u, ci)).Append(' ').Append(F(v, ci)).Append('\n');

        foreach (var (a, b, c) in geo.Triangles)
        {
            int ai = a + 1, bi = b + 1, ci2 = c + 1; // OBJ is 1-indexed
            if (uv)
                sb.Append("f ").Append(ai).Append('/').Append(ai).Append(' ')
                  .Append(bi).Append('/').Append(bi).Append(' ')
                  .Append(ci2).Append('/').Append(ci2).Append('\n');
            else
                sb.Append("f ").Append(ai).Append(' ').Append(bi).Append(' ').Append(ci2).Append('\n');
        }
        return sb.ToString();
    }

    // -- vertex decode -------------------------------------------------------------------------------------

    /// <summary>Byte width of a position element, or 0 for a format this reader does not decode.</summary>
    private static int PositionByteSize(int fmt) => fmt switch
    {
        FmtFloat3 => 12,
        FmtFloat4 => 16,
        FmtHalf4 => 8,
        _ => 0,
    };

    /// <summary>
    /// Float3 and Float4 read the same first 12 bytes; the fourth float is never read.
    /// </summary>
    private static (float x, float y, float z) DecodePosition(ReadOnlySpan<byte> b, int off, int fmt)
    {
        if (fmt == FmtFloat3 || fmt == FmtFloat4)
        {
            float x = BitConverter.Int32BitsToSingle((int)U32(b, off));
            float y = BitConverter.Int32BitsToSingle((int)U32(b, off + 4));
            float z = BitConverter.Int32BitsToSingle((int)U32(b, off + 8));
            return (x, y, z);
        }
        // Half4: the 4th component is ignored.
        float hx = (float)BitConverter.UInt16BitsToHalf(U16(b, off));
        float hy = (float)BitConverter.UInt16BitsToHalf(U16(b, off + 2));
        float hz = (float)BitConverter.UInt16BitsToHalf(U16(b, off + 4));
        return (hx, hy, hz);
    }

    private static int ReadIndex(ReadOnlySpan<byte> b, int off, int size)
        => size == 4 ? (int)U32(b, off) : U16(b, off);

    /// <summary>
    /// Rounds up to a multiple of 16: 100 becomes 112, and 112 stays 112.
    /// </summary>
    private static int Pad16(int n) => (n + 15) & ~15;

    /// <summary>
    /// Non-finite values are written as 0; others get at most six decimals, so 0.1234567 becomes
    /// 0.123457 and 2 stays 2.
    /// </summary>
    private static string F(float v, CultureInfo ci)
        => float.IsFinite(v) ? v.ToString("0.######", ci) : "0";

    /// <summary>OBJ <c>o</c> names cannot contain whitespace.</summary>
    private static string SafeName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "mesh";
        // Keeps only the part after the last slash and replaces whitespace, so a/b c gives b_c; a
        // trailing slash leaves nothing, and the name falls back to mesh.
        var tail = name.Contains('/') ? name[(name.LastIndexOf('/') + 1)..] : name;
        var sb = new StringBuilder(tail.Length);
        foreach (char c in tail)
            sb.Append(char.IsWhiteSpace(c) ? '_' : c);
        return sb.Length == 0 ? "mesh" : sb.ToString();
    }

    // -- helpers ---------------------------------------------------------------------------------------------

    private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    /// <summary>
    /// All reads are little-endian and throw when too few bytes remain, which the catch in
    /// TryReadMesh relies on.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);
    private static long I64(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt64LittleEndian(b[o..]);
}
