/*
 * Parses an edited model from OBJ or ASCII FBX text into an ImportedMesh, then writes its
 * positions, UVs and triangle indices over the first LOD of a MeshSet RES without changing any
 * byte count. Both parsers send every face corner through ResolveVertex, which gives each vertex
 * exactly one UV by copying a vertex that is used with more than one UV index. TryBuildImport
 * reads the base RES payload and, when the payload names one, its linked geometry chunk from the
 * catalog, and hands both to Rebuild. Rebuild finds the LOD0 vertex and index buffers in the chunk
 * or the inline payload tail, plans each decodable section in a read-only pass, checks the mesh
 * totals against those plans, and then patches a copy. The mesh's vertices and triangles are
 * consumed section by section in table order, so the import must list them in that same order.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>
/// Round-trip MESH EDITING — import an edited model (a Wavefront .obj, or an
/// ASCII FBX (.fbx) on a best-effort basis) into an existing 'MeshSet'
/// (RES type 1236358868) WITHOUT changing the buffer layout, and write it back
/// through the existing RES-with-linked-chunk patch machinery.
///
/// <para><b>What we replace.</b> LOD0 only: every LOD0 section that is a
/// triangle list with a decodable vertex declaration gets its positions, its
/// UV0 (when a half2 slot exists) and its indices patched in place. Every
/// other section of that LOD — and every other LOD — is left BYTE-IDENTICAL.</para>
/// <para><b>Buffer layout is FIXED:</b> the imported mesh must have <i>exactly</i>
/// the vertex and triangle counts of the decodable LOD0 sections. Positions
/// must land in a Float3, Float4 or Half4 slot; UV0 is OPTIONAL and patched
/// only where a half2 TexCoord0 slot exists (otherwise — or when the import
/// has no UVs — the original UVs are preserved). Every other vertex attribute
/// is preserved from the original mesh.</para>
/// <para>The geometry lives either in a linked RenderableGeometry chunk or
/// inline at the tail of the RES payload; both are supported.</para>
/// </summary>
public static class MeshImport {
    // ---------------------------------------------------------------------
    //  Fixed header offsets
    // ---------------------------------------------------------------------
    private const int AdditionalOffset   = 0x10;
    /// <summary>
    /// LOD offsets and the section-table offset stored in the header are relative: adding
    /// AdditionalOffset (16) turns them into payload positions. OffLodOffsets holds one
    /// little-endian 64-bit entry per LOD, with LOD0 first.
    /// </summary>
    private const int OffLodOffsets      = 0x30;
    private const int OffLodCount        = 0xAC;
    /// <summary>
    /// Rebuild rejects any payload shorter than this before it reads a header field, so the offset
    /// table start and the u16 LOD count at OffLodCount are always readable.
    /// </summary>
    private const int MinPayload        = 0xB0; // 176
    /// <summary>
    /// These offsets are relative to the start of a LOD header. LodChunkId is a 16-byte GUID.
    /// LodHeaderMin is how many bytes of the LOD0 header must lie inside the payload.
    /// </summary>
    private const int LodSectionCount   = 0x08;
    private const int LodSectionTable   = 0x0C;
    private const int LodIndexFormat    = 0x54;
    private const int LodIndexSize      = 0x58;
    private const int LodVertexSize     = 0x5C;
    private const int LodChunkId        = 0x74;
    private const int LodHeaderMin      = 0x88;

    /// <summary>
    /// Section records sit SectionStride bytes apart from the section table start, and the Sec*
    /// values are offsets inside one record. Rebuild only reads a record when at least SecMin of
    /// its bytes lie inside the payload.
    /// </summary>
    private const int SectionStride     = 0x170; // 368
    private const int SecPrimType       = 0x1F;
    private const int SecPrimCount      = 0x20;
    private const int SecStartIndex     = 0x24;
    private const int SecVertexOffset   = 0x28;
    private const int SecVertexCount    = 0x2C;
    /// <summary>
    /// The vertex declaration starts at SecDecl. It holds up to 16 four-byte elements (usage,
    /// format, byte offset, stream) in 0x40 bytes, then 16 u16 stream strides in the next 0x20
    /// bytes, then the element count and stream count as single bytes at 0x60 and 0x61.
    /// </summary>
    private const int SecDecl           = 0x64;
    private const int DeclStrides       = 0x40; // 16 x u16
    private const int DeclElementCount  = 0x60;
    private const int DeclStreamCount   = 0x61;
    private const int SecMin            = 0xC8; // 200

    /// <summary>
    /// Only sections whose primitive byte equals PrimTriangleList are patched. The LOD index format
    /// selects 4-byte indices when it equals IndexFormatR32Uint, and 2-byte indices for any other
    /// value.
    /// </summary>
    private const int PrimTriangleList  = 3;
    private const int IndexFormatR32Uint = 0x2E;

    // Vertex element usages and formats.
    private const int UsagePosition     = 1;
    /// <summary>
    /// Declarations are matched on these usage bytes, and the first Position element and the first
    /// TexCoord0 element found are the ones used.
    /// </summary>
    private const int UsageTexCoord0    = 0x21; // 33
    /// <summary>
    /// Rebuild maps the position format to an element size: Float3 is 12 bytes, Float4 is 16 and
    /// Half4 is 8. Only the first three components are ever written. Half2 is the only UV format
    /// that gets patched.
    /// </summary>
    private const int FmtFloat3         = 3;
    private const int FmtFloat4         = 4;
    private const int FmtHalf4          = 8;
    private const int FmtHalf2          = 6;
    // ---------------------------------------------------------------------
    //  OBJ
    // ---------------------------------------------------------------------

    /// <summary>
    /// Parse Wavefront OBJ text into a triangulated, per-corner-deduplicated
    /// import.
    /// <para><b>Vertex splitting.</b> FC26 vertex declarations store ONE UV per
    /// vertex (<c>TexCoord0</c>), so an OBJ vertex used with several distinct
    /// texcoord indices becomes several model vertices: corners share a source
    /// vertex only when their position AND texcoord index match; otherwise an
    /// extra vertex (same position, the other UV) is appended. Normals (vn) are
    /// ignored; N-gons are fan-triangulated. An edited OBJ that adds seams
    /// produces extra vertices, which the rebuild then rejects because the
    /// layout's vertex count is fixed.</para>
    /// </summary>
    public static ImportedMesh ParseObj(string objText) {
        var ci = CultureInfo.InvariantCulture;
        var pos   = new List<(float X, float Y, float Z)>();
        var uv    = new List<(float U, float V)>();
        var tris  = new List<int>();
        // Runs parallel to pos: every 'v' line adds -1 and every split vertex adds its UV index,
        // so both lists always have the same length and share indexes.
        var vUv   = new List<int>();                       // per model vertex: uv index (-1 none)
        // The key packs the source vertex index into the high 32 bits and the texcoord index into
        // the low 32 bits, so each (vi, vti) pair maps to at most one appended copy.
        var split = new Dictionary<long, int>();           // (vi,vti) -> model vertex
        var face  = new List<int>(8);
        var vMap  = new List<int>();                       // OBJ vertex index -> model vertex

        // Counts every physical line from 1, blank and comment lines included, so error messages
        // point at the real line of the file.
        int ln = 0;
        foreach (var rawLine in objText.AsSpan().EnumerateLines()) {
            ln++;
            var line = rawLine.Trim();
            if (line.IsEmpty || line[0] == '#') continue;

            // Each keyword must be followed by a space or tab, so "vt" and "vn" never match the
            // 'v' branch. Normals, groups, materials and any other statement fall through all
            // three branches and are ignored.
            if (line.StartsWith("v ") || line.StartsWith("v\t")) {
                // Only the first three coordinates are used. Extra values after them are ignored.
                var t = SplitWs(line[1..]);
                if (t.Count < 3) throw new FormatException($"OBJ line {ln}: 'v' needs 3 coordinates.");
                vMap.Add(pos.Count);
                pos.Add((PF(t[0], ln, ci), PF(t[1], ln, ci), PF(t[2], ln, ci)));
                vUv.Add(-1);
            } else if (line.StartsWith("vt ") || line.StartsWith("vt\t")) {
                var t = SplitWs(line[2..]);
                if (t.Count < 2) throw new FormatException($"OBJ line {ln}: 'vt' needs 2 coordinates.");
                uv.Add((PF(t[0], ln, ci), PF(t[1], ln, ci)));
            } else if (line.StartsWith("f ") || line.StartsWith("f\t")) {
                var toks = SplitWs(line[1..]);
                if (toks.Count < 3) throw new FormatException($"OBJ line {ln}: 'f' needs at least 3 corners.");
                face.Clear();
                foreach (var tok in toks) {
                    // Corners resolve against the counts seen so far. A face can only reference
                    // vertices and UVs declared above it, and negative relative indices count back
                    // from those running totals.
                    var (vi, vti) = ParseCorner(tok, vMap.Count, uv.Count, ln);
                    face.Add(ResolveVertex(vMap[vi], vti, pos, vUv, split));
                }
                // Fan triangulation: corners a,b,c,d give (a,b,c) and (a,c,d). A triangle yields
                // exactly one.
                for (int i = 1; i + 1 < face.Count; i++) {
                    tris.Add(face[0]); tris.Add(face[i]); tris.Add(face[i + 1]);
                }
            }
        }

        // Each final vertex gets the UV at its assigned index, or (0,0) when no corner ever gave
        // it one. Rebuild treats a set where every UV is zero as "no UVs".
        var texcoords = new (float U, float V)[pos.Count];
        for (int i = 0; i < pos.Count; i++)
            texcoords[i] = vUv[i] >= 0 ? uv[vUv[i]] : (0f, 0f);
        return new ImportedMesh(pos, texcoords, tris);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" and "1e-3" read the same on any machine locale.
    /// A bad token aborts the whole parse with the line number.
    /// </summary>
    private static float PF(string s, int lineNo, CultureInfo ci) {
        if (!float.TryParse(s, NumberStyles.Float, ci, out float v))
            throw new FormatException($"OBJ line {lineNo}: bad number '{s}'.");
        return v;
    }

    /// <summary>
    /// Splits on runs of any whitespace and drops empty pieces, e.g. "  1  2\t3" gives
    /// ["1","2","3"].
    /// </summary>
    private static List<string> SplitWs(ReadOnlySpan<char> s) {
        var parts = new List<string>(4); int i = 0;
        while (i < s.Length) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            int st = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            if (i > st) parts.Add(s[st..i].ToString());
        }
        return parts;
    }

    /// <summary>
    /// Accepts "v", "v/vt", "v//vn" and "v/vt/vn". An empty or absent texcoord part yields -1, and
    /// the normal part is never read. For example "3//5" splits into ["3","","5"] and gives (2,
    /// -1).
    /// </summary>
    private static (int vi, int vti) ParseCorner(string tok, int vCount, int vtCount, int lineNo) {
        var parts = tok.Split('/');
        int vi  = ParseIdx(parts[0], vCount, lineNo, "vertex");
        int vti = parts.Length > 1 && parts[1].Length > 0 ? ParseIdx(parts[1], vtCount, lineNo, "uv") : -1;
        return (vi, vti);
    }

    /// <summary>
    /// OBJ indices are 1-based and may be negative. A positive i becomes i-1 and a negative i
    /// becomes count+i, so -1 with 10 items gives 9. Zero is rejected, and the unsigned compare
    /// catches both negative and too-large results in one test.
    /// </summary>
    private static int ParseIdx(string s, int count, int lineNo, string what) {
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i == 0)
            throw new FormatException($"OBJ line {lineNo}: bad {what} index '{s}'.");
        int idx = i > 0 ? i - 1 : count + i;
        if ((uint)idx >= (uint)count)
            throw new FormatException($"OBJ line {lineNo}: {what} index {i} out of range (have {count}).");
        return idx;
    }

    /// <summary>
    /// Rules, in order: a corner without UV, or one whose UV matches the vertex's, reuses vi. A
    /// vertex without a UV adopts the corner's UV. Otherwise a copy is created or reused per (vi,
    /// vti). For example, vertex 0 first used with vt 2 takes 2; later used with vt 5 it gets a new
    /// vertex at the list end; used again with vt 5 it reuses that copy.
    /// </summary>
    private static int ResolveVertex(int vi, int vti,
        List<(float, float, float)> positions, List<int> vertUv, Dictionary<long, int> splitMap) {
        if (vti < 0 || vertUv[vi] == vti) return vi;
        if (vertUv[vi] == -1) { vertUv[vi] = vti; return vi; }
        long key = ((long)vi << 32) | (uint)vti;
        if (splitMap.TryGetValue(key, out int existing)) return existing;
        // The copy is appended, so every index handed out earlier stays valid and only the vertex
        // count grows.
        positions.Add(positions[vi]);
        vertUv.Add(vti);
        int created = positions.Count - 1;
        splitMap[key] = created;
        return created;
    }

    // ---------------------------------------------------------------------
    //  FBX (ASCII only — binary FBX is rejected with a clear message)
    // ---------------------------------------------------------------------

    private static readonly ImportedMesh EmptyMesh = new(
        Array.Empty<(float, float, float)>(), Array.Empty<(float, float)>(), Array.Empty<int>());

    /// <summary>Overload of <see cref="TryParseFbxAscii(string,out ImportedMesh,out string)"/> without the note.</summary>
    public static bool TryParseFbxAscii(string fbxText, out ImportedMesh mesh)
        => TryParseFbxAscii(fbxText, out mesh, out _);

    /// <summary>
    /// Best-effort import of an ASCII FBX. Binary FBX is rejected with a
    /// remedial note. The parse is tolerant by design — it scans the
    /// <c>Geometry</c> node's <c>Vertices:</c> / <c>PolygonVertexIndex:</c> /
    /// <c>LayerElementUV</c> arrays with plain array-element walkers
    /// (<paramref name="note"/> reports what was taken); anything the walkers
    /// cannot make sense of fails with <c>false</c>.
    /// <para>FBX unit / axis authoring is NOT converted: the vertices are taken
    /// exactly as authored.</para>
    /// </summary>
    public static bool TryParseFbxAscii(string fbxText, out ImportedMesh mesh, out string note) {
        mesh = EmptyMesh;
        if (string.IsNullOrWhiteSpace(fbxText)) { note = "Empty FBX text."; return false; }
        // A file starting with the binary header text, or containing any NUL character, is refused
        // before any scanning, since ASCII FBX text holds neither.
        if (fbxText.StartsWith("Kaydara FBX Binary", StringComparison.Ordinal) || fbxText.Contains('\0')) {
            note = "This is a BINARY FBX (\"Kaydara FBX Binary\") — only ASCII FBX is supported. " +
                   "Re-export as 'FBX ASCII' (Blender: FBX exporter is binary-only, use OBJ instead; " +
                   "3ds Max/Maya: pick Type=ASCII), or export a Wavefront OBJ.";
            return false;
        }

        try {
            // Scope the scan to the (first) Geometry node.
            int geomAt = fbxText.IndexOf("Geometry", StringComparison.Ordinal);
            int from   = geomAt >= 0 ? geomAt : 0;

            double[]? verts = ScanNumberArray(fbxText, "Vertices:", from);
            // Needs at least three control points (9 doubles) and a whole number of XYZ triples.
            if (verts is null || verts.Length < 9 || verts.Length % 3 != 0) {
                note = "No usable 'Vertices:' array found (need 3 doubles per vertex).";
                return false;
            }
            double[]? pvi = ScanNumberArray(fbxText, "PolygonVertexIndex:", from);
            if (pvi is null || pvi.Length < 3) {
                note = "No usable 'PolygonVertexIndex:' array found.";
                return false;
            }

            // The doubles are narrowed to float with no unit or axis change.
            int nv = verts.Length / 3;
            var pos = new List<(float, float, float)>(nv);
            for (int i = 0; i < nv; i++)
                pos.Add(((float)verts[i * 3], (float)verts[i * 3 + 1], (float)verts[i * 3 + 2]));

            // UV layer (optional): UV[] + UVIndex[] + MappingInformationType.
            double[]? uvArr = null; double[]? uvi = null;
            bool byPolyVert = false;
            // MappingInformationType, UV and UVIndex are each taken from their first occurrence
            // after the first LayerElementUV that follows the geometry start.
            int uvAt = fbxText.IndexOf("LayerElementUV", from, StringComparison.Ordinal);
            if (uvAt >= 0) {
                string mapping = ScanQuoted(fbxText, "MappingInformationType:", uvAt) ?? "";
                uvArr = ScanNumberArray(fbxText, "UV:", uvAt);
                uvi   = ScanNumberArray(fbxText, "UVIndex:", uvAt);
                // ByPolygonVertex gives one UV per polygon corner, looked up by the corner's
                // position in PolygonVertexIndex. ByControlPoint gives one UV per control point.
                // Any other mapping drops the layer, so the mesh gets no UVs.
                byPolyVert = mapping.Equals("ByPolygonVertex", StringComparison.OrdinalIgnoreCase);
                if (!byPolyVert && !mapping.Equals("ByControlPoint", StringComparison.OrdinalIgnoreCase))
                    uvArr = null;   // unsupported mapping — drop the layer
                // A UV array with fewer than two values or an odd count cannot form U,V pairs, so
                // the layer is dropped.
                if (uvArr is not null && (uvArr.Length < 2 || uvArr.Length % 2 != 0)) uvArr = null;
            }
            var uvs = new List<(float, float)>();
            if (uvArr is not null)
                for (int i = 0; i + 1 < uvArr.Length; i += 2)
                    uvs.Add(((float)uvArr[i], (float)uvArr[i + 1]));

            // Polygons: negative indices mark polygon ends (~idx); fan-triangulate
            // each polygon over the same one-UV-per-vertex splitting the OBJ parser uses.
            var vertUv = new List<int>(pos.Count);
            // Every control point starts without a UV, just as each OBJ 'v' line does, which
            // ResolveVertex relies on.
            for (int i = 0; i < pos.Count; i++) vertUv.Add(-1);
            var split = new Dictionary<long, int>();
            var tris  = new List<int>();
            var poly  = new List<int>(8);
            for (int i = 0; i < pvi.Length; i++) {
                // A polygon's last corner is stored as its bitwise complement. For example 0, 1,
                // -3 means corners 0, 1, 2 with ~(-3) = 2 closing the polygon.
                int raw = (int)pvi[i];
                bool end = raw < 0;
                int point = end ? ~raw : raw;
                // A single out-of-range corner fails the whole parse and reports its position and
                // value.
                if ((uint)point >= (uint)nv) {
                    note = $"PolygonVertexIndex[{i}] = {raw} is out of range for {nv} vertices.";
                    return false;
                }
                int uvi2 = -1;
                if (uvs.Count > 0) {
                    // With a UVIndex array, the corner or control-point slot is looked up through
                    // it. Without one, the slot indexes UV pairs directly. A slot past either
                    // array gives no UV.
                    if (byPolyVert)
                        uvi2 = uvi is null ? (i < uvs.Count ? i : -1) : (i < uvi.Length ? (int)uvi[i] : -1);
                    else
                        uvi2 = uvi is null ? (point < uvs.Count ? point : -1) : (point < uvi.Length ? (int)uvi[point] : -1);
                    // Any index outside the UV pair list leaves this corner without a UV rather
                    // than failing.
                    if (uvi2 < -1 || uvi2 >= uvs.Count) uvi2 = -1;   // bad per-corner index -> no UV
                }
                poly.Add(ResolveVertex(point, uvi2, pos, vertUv, split));
                // Triangles are emitted only when a closing (negative) corner arrives. Corners
                // after the last closing one never form triangles.
                if (end) {
                    for (int f = 1; f + 1 < poly.Count; f++) {
                        tris.Add(poly[0]); tris.Add(poly[f]); tris.Add(poly[f + 1]);
                    }
                    poly.Clear();
                }
            }
            if (tris.Count == 0) { note = "FBX contained no complete polygons."; return false; }

            // Built the same way as in ParseObj: an unassigned vertex gets (0,0).
            var uvOut = new (float, float)[pos.Count];
            for (int i = 0; i < pos.Count; i++)
                uvOut[i] = vertUv[i] >= 0 ? uvs[vertUv[i]] : (0f, 0f);

            mesh = new ImportedMesh(pos, uvOut, tris);
            note = $"ASCII FBX parsed (best-effort): {pos.Count} vertices, {tris.Count / 3} triangles" +
                   (uvs.Count > 0 ? ", UV0 mapped" : ", no UV layer") +
                   ". Units/axes taken as authored (no UnitScaleFactor conversion).";
            return true;
        }
        catch (Exception ex) {
            note = "Failed to parse ASCII FBX: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Extract the numeric array following the FIRST occurrence of
    /// <paramref name="keyword"/> (e.g. <c>"Vertices:"</c>) at or after
    /// <paramref name="from"/>. Tolerant array-element walker: handles plain
    /// value lists, the counted array form (<c>*COUNT { a: ... }</c>) and
    /// newline/comma/tab separators. Returns null when the keyword is absent
    /// or the array holds no numeric tokens.
    /// </summary>
    private static double[]? ScanNumberArray(string text, string keyword, int from) {
        // The keyword must start at a token boundary (see FindKeyword). Whitespace between the
        // keyword and the values is skipped.
        int at = FindKeyword(text, keyword, from);
        if (at < 0) return null;
        int p = at + keyword.Length;
        while (p < text.Length && char.IsWhiteSpace(text[p])) p++;

        bool isArray = false;
        // Counted form, e.g. "*24 {\n a: 1,2,...": the digits and everything up to '{' are
        // skipped, then "a:" must start within 64 characters of the brace or the scan returns
        // null.
        if (p < text.Length && text[p] == '*') {   // '*' + decimal count, then '{ a:'
            p++;
            while (p < text.Length && char.IsDigit(text[p])) p++;
            while (p < text.Length && text[p] != '{') p++;
            if (p >= text.Length) return null;
            p++;
            int a = text.IndexOf("a:", p, StringComparison.Ordinal);
            if (a < 0 || a - p > 64) return null;
            p = a + 2;
            isArray = true;
        }

        // Values are read until the first character that cannot start a number. In the counted
        // form the closing '}' also stops the scan.
        var vals = new List<double>();
        while (p < text.Length) {
            char c = text[p];
            if (char.IsWhiteSpace(c) || c == ',') { p++; continue; }
            if (isArray && c == '}') break;
            // For example "Vertices: 1,2,3\n Edges: ..." yields [1,2,3] and stops at 'E', because
            // a token can only start with a sign, a dot or a digit.
            if (!(c == '-' || c == '+' || c == '.' || char.IsDigit(c))) break;   // non-numeric stops it
            int st = p;
            while (p < text.Length &&
                   (char.IsDigit(text[p]) || text[p] == '-' || text[p] == '+' || text[p] == '.' ||
                    text[p] == 'e' || text[p] == 'E'))
                p++;
            // A token built from the allowed characters that still fails to parse, such as "1-2",
            // ends the scan. Values read before it are kept.
            if (!double.TryParse(text.AsSpan(st, p - st), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double d)) break;
            vals.Add(d);
        }
        return vals.Count > 0 ? vals.ToArray() : null;
    }

    /// <summary>First quoted value after <paramref name="keyword"/> at or after <paramref name="from"/>.</summary>
    private static string? ScanQuoted(string text, string keyword, int from) {
        // Returns the text between the first two double quotes after the keyword, e.g.
        // MappingInformationType: "ByControlPoint" gives ByControlPoint, and null when the keyword
        // or either quote is missing.
        int at = FindKeyword(text, keyword, from);
        if (at < 0) return null;
        int q = text.IndexOf('"', at + keyword.Length);
        if (q < 0) return null;
        int q2 = text.IndexOf('"', q + 1);
        return q2 < 0 ? null : text[(q + 1)..q2];
    }

    /// <summary>Keyword search that requires a token boundary before it (so 'Vertices:' does not match 'FbxAnimVertices:').</summary>
    private static int FindKeyword(string text, string keyword, int from) {
        // Tries each occurrence in turn and accepts the first one at the text start or preceded by
        // a non-letter, non-digit character. An underscore or colon before the keyword therefore
        // still counts as a boundary.
        for (int i = text.IndexOf(keyword, from, StringComparison.Ordinal);
             i >= 0;
             i = text.IndexOf(keyword, i + 1, StringComparison.Ordinal))
            if (i == 0 || !char.IsLetterOrDigit(text[i - 1])) return i;
        return -1;
    }

    // ---------------------------------------------------------------------
    //  Geometry rebuild
    // ---------------------------------------------------------------------

    /// <summary>
    /// Build a replacement for the MeshSet's linked RenderableGeometry chunk,
    /// identical in SIZE to the original, with only the decodable LOD0
    /// sections modified in place. Returns null with <paramref name="note"/>
    /// set on failure, or when the geometry is stored inline in the RES tail.
    /// </summary>
    public static byte[]? BuildGeometryChunk(ReadOnlySpan<byte> originalPayload,
                                             ReadOnlySpan<byte> originalChunk,
                                             ImportedMesh mesh, out string note) {
        // For inline geometry, Rebuild succeeds with a patched copy of the whole payload. This
        // method discards that copy and returns null with a note naming the payload-patching entry
        // points.
        var rebuilt = Rebuild(originalPayload, originalChunk, mesh, out bool usedChunk, out note);
        if (rebuilt is null) return null;
        if (!usedChunk) {
            note = "This MeshSet stores its geometry INLINE in the RES tail (no " +
                   "linked chunk to rebuild) — use MeshImport.BuildImport/" +
                   "TryBuildImport, which patches the RES payload instead.";
            return null;
        }
        return rebuilt;
    }

    /// <summary>
    /// Build a complete <see cref="ResReplaceEdit"/> for a catalog MeshSet,
    /// together with the rebuild note: linked-chunk assets replace the linked
    /// chunk with a same-size one, while inline assets replace the catalog
    /// asset itself with a same-size payload. Returns null on any
    /// non-decodable model or MeshSet.
    /// </summary>
    public static (ResReplaceEdit, string)? BuildImport(AssetCatalog cat, CatalogAsset meshRes,
                                                        ImportedMesh mesh) {
        // Collapses the out parameters into a nullable tuple; any failure note is lost.
        if (!TryBuildImport(cat, meshRes, mesh, out var edit, out var note)) return null;
        return (edit, note);
    }

    /// <summary>
    /// Like <see cref="BuildImport"/> but with the failure note (which
    /// sections were undecodable and why) surfaced on an out-param.
    /// </summary>
    public static bool TryBuildImport(AssetCatalog cat, CatalogAsset meshRes,
                                      ImportedMesh mesh,
                                      out ResReplaceEdit edit, out string note) {
        // Failing paths leave edit null and set only the note.
        edit = null!;
        // Only RES assets of this exact resType are accepted, and nothing is read before this
        // check passes.
        if (meshRes.Kind != AssetKind.Res || meshRes.ResType != 1236358868u) {
            note = $"'{meshRes.Name}' is not a MeshSet RES (resType 0x{meshRes.ResType:X8}).";
            return false;
        }

        byte[] payload;
        try { payload = cat.ReadBytes(meshRes); }
        catch (Exception ex) {
            note = "Could not read the base RES payload: " + ex.Message;
            return false;
        }

        var chunkBytes = Array.Empty<byte>();
        var linkedChunkId = Guid.Empty;
        // If the payload names a linked chunk, that chunk must be in the catalog and readable.
        // Otherwise chunkBytes stays empty, and Rebuild then fails if LOD0 still names a chunk
        // GUID.
        if (MeshResource.TryGetGeometryChunkId(payload, out linkedChunkId)) {
            var geom = cat.FindChunk(linkedChunkId);
            if (geom is null) {
                note = $"Geometry chunk {linkedChunkId} is not in the catalog — cannot rebuild this mesh.";
                return false;
            }
            try { chunkBytes = cat.ReadBytes(geom); }
            catch (Exception ex) {
                note = "Could not read the geometry chunk: " + ex.Message;
                return false;
            }
        }

        // The flag is Rebuild's usedChunk. True means rebuilt is a patched copy of the chunk.
        // False means it is a patched copy of the whole RES payload, the same size as the
        // original.
        var rebuilt = Rebuild(payload, chunkBytes, mesh, out bool canPatchInPlace, out note);
        if (rebuilt is null) return false;

        // ResMeta is cloned when it is exactly 16 bytes, so the edit never shares the catalog
        // asset's array. Any other length is replaced by 16 zero bytes.
        var newMeta = meshRes.ResMeta.Length == AdditionalOffset
            ? (byte[])meshRes.ResMeta.Clone() : new byte[AdditionalOffset];
        if (!canPatchInPlace) {
            edit = new ResReplaceEdit {
                Name = meshRes.Name, ResRid = meshRes.Rid, ResType = meshRes.ResType,
                ResMeta = newMeta,
                Data = rebuilt,
                DisplayName = "mesh: " + meshRes.LeafName
            };
        } else {
            // The whole linked chunk is replaced from logical offset 0 with its full, unchanged
            // length, while the RES payload bytes are passed through as read.
            edit = new ResReplaceEdit {
                Name = meshRes.Name, ResRid = meshRes.Rid, ResType = meshRes.ResType,
                ResMeta = newMeta,
                Data = payload,  // unchanged base RES; the rebuilt geometry goes into the linked chunk
                LinkedChunkId = linkedChunkId, ChunkData = rebuilt,
                ChunkLogicalOffset = 0,
                ChunkLogicalSize = (uint)rebuilt.Length,
                DisplayName = "mesh: " + meshRes.LeafName
            };
        }
        return true;
    }

    private static byte[]? Rebuild(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> chunkBytes,
                                   ImportedMesh mesh, out bool usedChunk, out string note) {
        // Defaults to false so every early failure also reports the inline case.
        usedChunk = false;
        note = "";
        // Header reads slice spans without prior checks in some places. Any resulting out-of-range
        // exception is caught below and turned into a note.
        try {
            if (payload.Length < MinPayload) { note = "RES payload too small for a MeshSet header."; return null; }
            int lodCount = U16(payload, OffLodCount);
            if (lodCount == 0) { note = "MeshSet declares 0 LODs."; return null; }
            // For example, a stored LOD0 offset of 0x90 puts the header at 0xA0, and 0xA0 plus
            // LodHeaderMin must not exceed the payload length.
            long lod0Off = (long)I64(payload, OffLodOffsets) + AdditionalOffset;
            if (lod0Off < 0 || lod0Off + LodHeaderMin > payload.Length) { note = "LOD0 header out of range."; return null; }

            int   secCount   = (int)U32(payload, (int)lod0Off + LodSectionCount);
            // The section table offset is also relative and gets the same +16.
            int   sectionRel = (int)I64(payload, (int)lod0Off + LodSectionTable);
            long  sectionOff = sectionRel + AdditionalOffset;
            // Byte sizes of LOD0's index and vertex buffers. In a chunk the vertex buffer starts
            // at 0 and the index buffer follows directly after it.
            int   idxSize    = (int)U32(payload, (int)lod0Off + LodIndexSize);
            int   vbSize     = (int)U32(payload, (int)lod0Off + LodVertexSize);
            int   idxStride  = U32(payload, (int)lod0Off + LodIndexFormat) == IndexFormatR32Uint ? 4 : 2;
            var   chunkGuid  = new Guid(payload.Slice((int)lod0Off + LodChunkId, 16));

            // The chunk path is taken only when LOD0 names a chunk and bytes were supplied. An
            // empty GUID always means inline geometry.
            usedChunk = chunkGuid != Guid.Empty && chunkBytes.Length > 0;
            int idxBase, vbBase;
            if (usedChunk) {
                vbBase = 0;
                idxBase = vbSize;
            } else if (chunkGuid != Guid.Empty) {
                note = "Geometry chunk was not supplied and no inline geometry is present.";
                return null;
            } else {
                // Inline buffers for all LODs are packed at the payload end, each LOD's index plus
                // vertex size rounded up to 16, with LOD0 first. For example, LODs of 100+200 and
                // 40+50 bytes take 304+96 = 400, so in a 1000-byte payload LOD0's vertices start
                // at 600.
                long tailLen = 0;
                for (int i = 0; i < lodCount; i++) {
                    long lOff = (long)I64(payload, OffLodOffsets + i * 8) + AdditionalOffset;
                    if (lOff < 0 || lOff + LodVertexSize + 4 > payload.Length) {
                        note = "Inline LOD header out of range."; return null;
                    }
                    tailLen += Pad16((int)U32(payload, (int)lOff + LodIndexSize)
                         + (int)U32(payload, (int)lOff + LodVertexSize));
                }
                long bufferOffset = payload.Length - tailLen;
                if (bufferOffset < 0) {
                    note = "Inline geometry block does not fit in the RES payload.";
                    return null;
                }
                // From here on chunkBytes refers to the payload, so every bounds check below
                // covers whichever buffer is actually patched.
                chunkBytes = payload;
                vbBase = (int)bufferOffset;
                idxBase = (int)bufferOffset + vbSize;
            }
            if (idxBase + idxSize > chunkBytes.Length) { note = "Index buffer runs past the geometry bytes."; return null; }

            // ---- parse every decodable LOD0 section (read-only pre-pass) ----
            var plans = new List<SectionPlan>(secCount);
            int totalVertexCount = 0, totalIndexCount = 0;
            int skippedUndecodable = 0, skippedNoTris = 0;
            int halfPos = 0, floatPos = 0;

            // Stops at the first section record that is not fully inside the payload. Later
            // sections are neither planned nor counted.
            for (int s = 0; s < secCount; s++) {
                long secAbs = sectionOff + s * SectionStride;
                if (secAbs + SecMin > payload.Length) break;
                byte primType = payload[(int)secAbs + SecPrimType];
                int  primCount   = (int)U32(payload, (int)secAbs + SecPrimCount);
                int  startIndex = (int)U32(payload, (int)secAbs + SecStartIndex);
                int  vertexOffset = (int)U32(payload, (int)secAbs + SecVertexOffset);
                int  vertexCount   = (int)U32(payload, (int)secAbs + SecVertexCount);
                // Non-triangle-list and empty sections are skipped silently: they are not counted
                // as undecodable and stay untouched.
                if (primType != PrimTriangleList || vertexCount == 0 || primCount == 0) continue;

                long declAbs = secAbs + SecDecl;
                int  elemCount = payload[(int)declAbs + DeclElementCount];
                int  streamCount = payload[(int)declAbs + DeclStreamCount];
                // The stream count must fall between 1 and 16, the number of stride slots in the
                // declaration.
                if (streamCount == 0 || streamCount > AdditionalOffset) { skippedUndecodable++; continue; }

                var strides = new int[streamCount];
                for (int i = 0; i < streamCount; i++)
                    strides[i] = U16(payload, (int)(declAbs + DeclStrides + i * 2));
                // A section's streams lie back to back from its vertexOffset. For example, strides
                // 12 and 8 with 100 vertices put stream 1 at 1200 bytes.
                var streamStart = new int[streamCount];
                for (int i = 1; i < streamCount; i++)
                    streamStart[i] = streamStart[i - 1] + strides[i - 1] * vertexCount;

                int posStream = -1; int posOff = 0; int posFmt = 0;
                int uvFmt     = -1; int uvOff  = 0; int uvStream = 0;
                for (int e = 0; e < elemCount && e < AdditionalOffset; e++) {
                    long el = declAbs + e * 4;
                    int usage = payload[(int)el];
                    // Element bytes are usage, format, byte offset inside the vertex, and stream
                    // index.
                    if (usage == UsagePosition && posStream < 0) {
                        posFmt = payload[(int)el + 1]; posOff = payload[(int)el + 2]; posStream = payload[(int)el + 3];
                    } else if (usage == UsageTexCoord0 && uvFmt < 0) {
                        uvFmt = payload[(int)el + 1]; uvOff = payload[(int)el + 2]; uvStream = payload[(int)el + 3];
                    }
                }
                if (posStream < 0 || posStream >= streamCount) { skippedUndecodable++; continue; }
                int posElem = posFmt switch { FmtFloat3 => 12, FmtFloat4 => 16, FmtHalf4 => 8, _ => 0 };
                if (posElem == 0) { skippedUndecodable++; continue; } // unsupported position type — don't guess

                // don't let patching overrun the geometry bytes: the last vertex's
                // position element must still sit inside them.
                if (vbBase + vertexOffset + streamStart[posStream] + (long)(vertexCount - 1) * strides[posStream]
                    + posOff + posElem > chunkBytes.Length) {
                    skippedUndecodable++; continue;
                }

                // UV bounds are not checked here. The write pass checks each vertex and skips UV
                // writes that would run past the buffer.
                bool haveUv = uvFmt == FmtHalf2 && uvStream < streamCount;

                bool writeTris = false;
                // startIndex counts indices, not bytes, so it is scaled by the index stride.
                long idxAbs = idxBase + (long)startIndex * idxStride;   // triangle list: 3 indices per triangle
                // Every index must fit in the buffer and be below the section's vertex count, i.e.
                // section-local. Otherwise the section's positions are still written, but its
                // index bytes are kept and it adds no triangles to the expected total.
                if (idxAbs >= 0 && (long)primCount * 3 * idxStride + idxAbs <= chunkBytes.Length) {
                    writeTris = true;
                    for (int t = 0; t < primCount * 3 && writeTris; t++) {
                        uint tri = idxStride == 4
                            ? U32(chunkBytes, (int)idxAbs + t * 4)
                            : U16(chunkBytes, (int)idxAbs + t * 2);
                        if (tri >= (uint)vertexCount) writeTris = false;   // not a legit per-section index
                    }
                }
                if (!writeTris) { skippedNoTris++; }

                // BaseV and TriBase are running totals, so sections of 100 and 50 vertices claim
                // mesh vertices 0..99 and 100..149. TriBase is only meaningful when WriteTris is
                // set.
                plans.Add(new SectionPlan(vertexOffset, vertexCount, primCount, startIndex,
                    posFmt, posOff, posStream, haveUv, uvOff, uvStream,
                    strides, streamStart, totalVertexCount, writeTris, writeTris ? totalIndexCount : 0));
                totalVertexCount += vertexCount;
                if (writeTris) totalIndexCount += primCount;
                // These counts only feed the note, and Float4 sections are counted with the float
                // ones.
                if (posFmt == FmtHalf4) halfPos++; else floatPos++;
            }

            if (plans.Count == 0) {
                note = "No decodable LOD0 section (unsupported vertex layout) — this mesh can't be imported."; return null;
            }
            if (mesh.Triangles.Count % 3 != 0) {
                note = $"Imported triangle index list has {mesh.Triangles.Count} entries — not a multiple of 3."; return null;
            }

            // Buffer layout is fixed: the import must match the vertex/triangle
            // counts of the decodable LOD0 sections, because the vertex data is
            // replaced in place and every other attribute is preserved.
            if (mesh.Positions.Count != totalVertexCount || mesh.Triangles.Count != totalIndexCount * 3) {
                note = $"Import needs EXACTLY {totalVertexCount} vertices and {totalIndexCount} triangles " +
                       $"(got {mesh.Positions.Count} / {mesh.Triangles.Count / 3}). FC26 vertex records interleave " +
                       "attributes this importer preserves byte-for-byte (packed normals/tangents, skin weights), so geometry is " +
                       "replaced in place — edit the exported model WITHOUT adding or removing vertices/faces " +
                       "(no vertex splits: keep one UV per vertex).";
                return null;
            }

            // ---- write pass: patch the in-place fields into the model we'll emit ----
            var hasUvs = mesh.Uvs.Count == mesh.Positions.Count &&
                         mesh.Uvs.Any(t => t.Item1 != 0f || t.Item2 != 0f);
            // vbBase and idxBase were computed in the same byte space as this copy, chunk or whole
            // payload. The input spans are never written.
            var model = usedChunk ? chunkBytes.ToArray() : payload.ToArray();
            int sectionsPatched = 0;
            foreach (var p in plans) {
                for (int v = 0; v < p.VertexCount; v++) {
                    var (mx, my, mz) = mesh.Positions[p.BaseV + v];
                    long ab = vbBase + p.VertexOffset + p.StreamStart[p.PosStream] + (long)v * p.StreamStride[p.PosStream] + p.PosOff;
                    // Half4 positions are narrowed to half precision, and the fourth half keeps
                    // its original bits.
                    if (p.PosFmt == FmtHalf4) {
                        W16(model, (int)ab,     BitConverter.HalfToUInt16Bits((Half)mx));
                        W16(model, (int)ab + 2, BitConverter.HalfToUInt16Bits((Half)my));
                        W16(model, (int)ab + 4, BitConverter.HalfToUInt16Bits((Half)mz));
                        // the fourth half component is preserved
                    } else {
                        // Float3 and Float4 slots both get three floats. A Float4 slot keeps its
                        // fourth float.
                        W32(model, (int)ab,     BitConverter.SingleToUInt32Bits(mx));
                        W32(model, (int)ab + 4, BitConverter.SingleToUInt32Bits(my));
                        W32(model, (int)ab + 8, BitConverter.SingleToUInt32Bits(mz));
                    }

                    if (p.HaveUv && hasUvs) {
                        long ub = vbBase + p.VertexOffset + p.StreamStart[p.UvStream] + (long)v * p.StreamStride[p.UvStream] + p.UvOff;
                        if (ub + 4 <= model.Length) {
                            var (mu, mvCoord) = mesh.Uvs[p.BaseV + v];
                            W16(model, (int)ub,     BitConverter.HalfToUInt16Bits((Half)mu));
                            // The V coordinate is flipped: an imported V of 0.25 is stored as
                            // 0.75.
                            W16(model, (int)ub + 2, BitConverter.HalfToUInt16Bits((Half)(1.0f - mvCoord))); // OBJ V -> FC26
                        }
                    }
                }
                if (p.HaveUv && hasUvs) sectionsPatched++;
                if (p.WriteTris) {
                    // Byte position of the section's first index. Triangles are written in import
                    // order, three indices each.
                    long tb = idxBase + (long)p.StartIndex * idxStride;
                    for (int t = 0; t < p.PrimCount; t++) {
                        for (int off = 0; off < 3; off++) {
                            int gv = mesh.Triangles[(p.TriBase + t) * 3 + off];
                            // Global mesh vertex to section-local index: with BaseV 100, vertex
                            // 105 is written as 5.
                            int lv = gv - p.BaseV;
                            // A face that leaves its section fails the whole rebuild. Anything
                            // already written lands only in the discarded copy.
                            if ((uint)lv >= (uint)p.VertexCount) {
                                note = $"Triangle {p.TriBase + t} references vertex {gv}, outside its section's fixed " +
                                       $"range [{p.BaseV}..{p.BaseV + p.VertexCount - 1}]. Sections (materials/draw " +
                                       "calls) own fixed vertex ranges — faces must stay within the section they came from; don't " +
                                       "re-order or re-assign faces across material groups.";
                                return null;
                            }
                            if (idxStride == 4) W32(model, (int)tb, (uint)lv);
                            else                 W16(model, (int)tb, (ushort)lv);
                            tb += idxStride;
                        }
                    }
                }
            }

             // On success the note summarises the buffer patched, the counts, the position
             // formats, whether UVs changed, and which sections were left alone.
             var sb = new StringBuilder();
             sb.Append(usedChunk ? "Rebuilt linked geometry chunk" : "Patched inline RES-tail geometry");
             sb.Append($" in place: LOD0 of {lodCount}, {plans.Count} section(s), {totalVertexCount} vertices, ");
             sb.Append($"{totalIndexCount} triangles, {idxStride * 8}-bit indices, positions ");
             if (floatPos > 0) sb.Append($"Float3×{floatPos} ");
             if (halfPos  > 0) sb.Append($"Half4×{halfPos} ");
             sb.Append(hasUvs
                 ? (sectionsPatched > 0
                     ? $"UV0 updated in {sectionsPatched} section(s). "
                     : "no half2 UV0 slot — UVs unchanged. ")
                 : "no UVs imported — original UVs preserved. ");
             if (skippedUndecodable > 0) sb.Append($"{skippedUndecodable} undecodable section(s) left byte-identical. ");
             if (skippedNoTris    > 0) sb.Append($"{skippedNoTris} section(s) had no exportable faces; their index bytes kept. ");
             sb.Append("All other vertex attributes (normals/tangents/skinning) and all other LODs preserved verbatim; buffer sizes unchanged.");
            note = sb.ToString();
            return model;
        }
        catch (Exception ex) {
            note = "Failed to rebuild MeshSet geometry: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Everything the write pass needs per section, captured during the read-only pass, so the
    /// write pass does no further header parsing.
    /// </summary>
    private sealed record SectionPlan(
        int VertexOffset, int VertexCount, int PrimCount, int StartIndex,
        int PosFmt, int PosOff, int PosStream,
        bool HaveUv, int UvOff, int UvStream,
        int[] StreamStride, int[] StreamStart,
        int BaseV,        // first model vertex of this section (0-based)
        bool WriteTris,   // indices decodable — write this section's triangles
        int TriBase);     // first model triangle of this section

    // ---------------------------------------------------------------------

    private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    /// <summary>
    /// All header and buffer fields are little-endian. Slicing past the end throws, and the catch
    /// in Rebuild turns that into a note.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);
    private static long I64(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt64LittleEndian(b[o..]);
    private static void W32(Span<byte> b, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b[o..], v);
    private static void W16(Span<byte> b, int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(b[o..], v);
    /// <summary>
    /// Rounds up to the next multiple of 16: 300 becomes 304, 16 stays 16 and 0 stays 0.
    /// </summary>
    private static int Pad16(int n) => (n + 15) & ~15;
}
