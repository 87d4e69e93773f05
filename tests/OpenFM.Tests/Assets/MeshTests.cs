using OpenFM.Core.Assets;

namespace OpenFM.Tests.Assets;

public class MeshTests
{
    [Fact]
    public void ObjExportParsesBackAndFbxAsciiImports()
    {
        var geo = new MeshGeometry { Name = "quad", HasUvs = true };
        geo.Positions.AddRange([new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0.5f)]);
        geo.Uvs.AddRange([(0f, 0f), (1f, 0f), (1f, 1f), (0f, 1f)]);
        geo.Triangles.AddRange([(0, 1, 2), (0, 2, 3)]);

        var mesh = MeshImport.ParseObj(MeshResource.ToObj(geo));
        Assert.Equal(((0f, 1f, 0.5f), (0f, 1f)), (mesh.Positions[3], mesh.Uvs[3]));
        Assert.Equal([0, 1, 2, 0, 2, 3], mesh.Triangles);

        // A quad face is fan-triangulated; a vertex reused with a second UV is split.
        var split = MeshImport.ParseObj("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 1\nf 1/1 2/1 3/1 4/1\nf 1/2 3/1 4/1\n");
        Assert.Equal(5, split.Positions.Count);
        Assert.Equal(9, split.Triangles.Count);
        // A vertex declared after a split copy keeps its own OBJ number.
        var later = MeshImport.ParseObj("v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nvt 1 1\nf 1/1 2/1 3/1\nf 1/2 2/1 3/1\nv 5 5 5\nf 2 3 4\n");
        Assert.Equal((5f, 5f, 5f), later.Positions[later.Triangles[^1]]);

        const string fbx = "Geometry: 1, \"Geometry::q\", \"Mesh\" {\n Vertices: *9 {\n  a: 0,0,0,1,0,0,0,1,0\n }\n" +
                           " PolygonVertexIndex: *3 {\n  a: 0,1,-3\n }\n}\n";
        Assert.True(MeshImport.TryParseFbxAscii(fbx, out var fromFbx, out var note), note);
        Assert.Equal((3, 3), (fromFbx.Positions.Count, fromFbx.Triangles.Count));
    }

    [Fact]
    public void UnparsableMeshFilesAreRefused()
    {
        Assert.Throws<FormatException>(() => MeshImport.ParseObj("v 1 2\n"));
        Assert.Throws<FormatException>(() => MeshImport.ParseObj("v 0 0 0\nv 1 x 0\n"));
        Assert.Throws<FormatException>(() => MeshImport.ParseObj("v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 9\n"));
        Assert.False(MeshImport.TryParseFbxAscii("Kaydara FBX Binary  \0...", out _, out var note));
        Assert.Contains("BINARY", note);
        Assert.False(MeshImport.TryParseFbxAscii("Geometry: { Vertices: *9 { a: 0,0,0,1,0,0,0,1,0 } PolygonVertexIndex: *3 { a: 0,1,-9 } }", out _, out note));
        Assert.Contains("out of range", note);
    }
}
