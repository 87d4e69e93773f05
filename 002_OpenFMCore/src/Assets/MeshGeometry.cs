namespace OpenFM.Core.Assets;

/// <summary>A single model-space vertex, in the file's coordinate space (no unit compensation applied).</summary>
public readonly record struct MeshVertex(float X, float Y, float Z);

/// <summary>
/// Decoded geometry for a mesh-set part (<c>RES</c> payload + its geometry chunk), exported to OBJ.
/// </summary>
public sealed class MeshGeometry
{
    /// <summary>RES part name (path within the platform file).</summary>
    public string? Name { get; set; }

    /// <summary>Inner resource type id.</summary>
    public uint ResType { get; set; }

    /// <summary>LOD count declared by the payload.</summary>
    public int LodCount { get; set; }

    /// <summary>Section count on LOD0.</summary>
    public int SectionCount { get; set; }

    /// <summary>Geometry chunk id declared inline in the LOD0 block (zero ⇒ geometry is inline).</summary>
    public Guid GeometryChunkId { get; set; }

    /// <summary>Vertex positions, LOD0, in the file's native units. Empty when decoding produced nothing.</summary>
    public List<MeshVertex> Positions { get; } = new();

    /// <summary>
    /// Vertex UVs (UV0 from the declaration), parallel to <see cref="Positions"/> when <see cref="HasUvs"/>.
    /// V is already flipped for OBJ.
    /// </summary>
    public List<(float u, float v)> Uvs { get; } = new();

    /// <summary>LOD0 triangles as 0-based vertex indices.</summary>
    public List<(int a, int b, int c)> Triangles { get; } = new();

    /// <summary>True when <see cref="Uvs"/> carries real data (any element non-zero).</summary>
    public bool HasUvs { get; set; }

    /// <summary>True when UVs exist but their format is not decodable, so their <see cref="Uvs"/> entries are zero.</summary>
    public bool HasUnmappedUv { get; set; }

    /// <summary>Free-text caveats for the UI status line (e.g. out-of-range indices, unknown vertex formats).</summary>
    public string Notes { get; set; } = "";

    /// <summary>Whichever buffer the geometry was decoded from.</summary>
    public string GeometrySource { get; set; } = "";

    /// <summary>Number of vertices.</summary>
    public int VertexCount => Positions.Count;

    /// <summary>Number of triangles.</summary>
    public int TriangleCount => Triangles.Count;
}
