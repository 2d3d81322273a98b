/*
 * Models an eleven-point cloud, made of a 2-unit cube's eight corners, one point inside it and one
 * point on a face, checks the mesh in filled and wireframe mode, and then remodels with fewer
 * points.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ConvexHullTests
{
    static readonly Vector3[] cloud =
    {
        new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0, 2, 0), new Vector3(2, 2, 0),
        new Vector3(0, 0, 2), new Vector3(2, 0, 2), new Vector3(0, 2, 2), new Vector3(2, 2, 2),
        new Vector3(1, 1, 1), new Vector3(0.5f, 1.5f, 0.2f), new Vector3(1, 1, 0),
    };

    /// <summary>
    /// Rebuilds the scene on every call, so each test starts from new components and a new mesh.
    /// </summary>
    static Mesh Model(int renderMode, out ConvexHull hull)
    {
        Program.BuildScene();
        VisualEnhancement.Instance.BBOXRenderMode = renderMode;
        hull = Program.hullObject.GetComponent<ConvexHull>();
        hull.PointCloudModeling(cloud);
        return Program.hullObject.GetComponent<MeshFilter>().mesh;
    }

    [Fact]
    public void FilledModeGivesTheCubesTwelveOutwardTriangles()
    {
        var mesh = Model(2, out _);
        var v = mesh.vertices;
        var indices = mesh.GetIndices(0);

        Assert.Equal(MeshTopology.Triangles, mesh.GetTopology(0));
        // Each of the six square sides splits into two triangles, giving 12 × 3 = 36 indices, and
        // the face point (1,1,0) adds none.
        Assert.Equal(36, indices.Length);
        // Each coordinate being 0 or 2 shows that only cube corners became vertices.
        Assert.All(v, p => Assert.True(new[] { p.x, p.y, p.z }.All(c => c == 0 || c == 2)));
        var center = new Vector3(1, 1, 1);
        for (int i = 0; i < indices.Length; i += 3)
        {
            Vector3 a = v[indices[i]], b = v[indices[i + 1]], c = v[indices[i + 2]];
            var facing = Vector3.Cross(b - a, c - a);
            // Outward winding means Cross(b − a, c − a) points away from the cube's centre
            // (1,1,1).
            Assert.True(Vector3.Dot(facing, a - center) > 0);
            // The stored normal must face the same way as the winding.
            Assert.True(Vector3.Dot(mesh.normals[indices[i]], facing) > 0);
        }
    }

    [Fact]
    public void WireframeModeDrawsEachTrianglesThreeEdges()
    {
        var mesh = Model(1, out var hull);
        var lines = mesh.GetIndices(0);

        Assert.Equal(MeshTopology.Lines, mesh.GetTopology(0));
        // Each triangle a,b,c becomes three two-index lines, so the line list is twice as long as
        // tris.
        Assert.Equal(2 * hull.tris.Count, lines.Length);
        for (int i = 0, l = 0; i < hull.tris.Count; i += 3, l += 6)
        {
            int a = hull.tris[i], b = hull.tris[i + 1], c = hull.tris[i + 2];
            Assert.Equal(new[] { a, b, b, c, c, a }, lines.Skip(l).Take(6));
        }
    }

    [Fact]
    public void ModelingASmallerCloudAfterwardsReplacesTheMesh()
    {
        Model(2, out var hull);
        hull.PointCloudModeling(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) });
        var mesh = Program.hullObject.GetComponent<MeshFilter>().mesh;

        // A tetrahedron has 4 triangles of 3 vertices each, so 12 vertices mean the cube's
        // vertices are all gone and no vertex is shared.
        Assert.Equal(12, mesh.vertices.Length);
        Assert.Equal(hull.verts, mesh.vertices);
        Assert.Equal(hull.tris, mesh.GetIndices(0));
    }
}
