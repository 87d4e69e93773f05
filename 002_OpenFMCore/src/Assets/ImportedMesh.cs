using System.Collections.Generic;

namespace OpenFM.Core.Assets;

/// <summary>
/// A snapshot of an imported mesh: parallel position/UV arrays plus a triangle index list
/// (indices into the arrays).
/// </summary>
public sealed record ImportedMesh(
    IReadOnlyList<(float X, float Y, float Z)> Positions,
    IReadOnlyList<(float U, float V)> Uvs,
    IReadOnlyList<int> Triangles);
