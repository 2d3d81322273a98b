// Stand-in for the GK convex hull calculator (outside code that no registry serves), written
// from its caller: the real 3D convex hull, built point by point.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GK
{
    public class ConvexHullCalculator
    {
        class Face
        {
            public int a, b, c;
            public Vector3 normal;
            public float offset;
        }

        List<Vector3> points;
        float epsilon;

        /// <summary>
        /// Appends the hull of the points to verts, tris and normals. Triangles are wound so that
        /// Cross(b - a, c - a) points outward; points on or inside the hull make no vertex. With
        /// splitVerts each triangle has three vertices of its own with the triangle's normal, else
        /// the vertices are shared and each normal is the mean of its triangles'.
        /// </summary>
        public void GenerateHull(List<Vector3> points, bool splitVerts, ref List<Vector3> verts, ref List<int> tris, ref List<Vector3> normals)
        {
            if (points.Count < 4) throw new ArgumentException("A hull needs at least four points.");
            this.points = points;
            var faces = StartTetrahedron();

            for (int i = 0; i < points.Count; i++)
            {
                var visible = faces.FindAll(f => Distance(f, points[i]) > epsilon);
                if (visible.Count == 0) continue;
                var edges = new HashSet<long>();
                foreach (var f in visible)
                {
                    edges.Add(Edge(f.a, f.b)); edges.Add(Edge(f.b, f.c)); edges.Add(Edge(f.c, f.a));
                }
                faces.RemoveAll(visible.Contains);
                // An edge of the visible faces whose reverse is not among them lies on the horizon.
                foreach (var edge in edges)
                {
                    int from = (int)(edge >> 32), to = (int)edge;
                    if (!edges.Contains(Edge(to, from))) faces.Add(MakeFace(from, to, i));
                }
            }

            var shared = new Dictionary<int, int>();
            foreach (var f in faces)
            {
                foreach (var p in new[] { f.a, f.b, f.c })
                {
                    if (splitVerts)
                    {
                        tris.Add(verts.Count);
                        verts.Add(points[p]);
                        normals.Add(f.normal);
                        continue;
                    }
                    if (!shared.ContainsKey(p))
                    {
                        shared[p] = verts.Count;
                        verts.Add(points[p]);
                        normals.Add(new Vector3());
                    }
                    tris.Add(shared[p]);
                    normals[shared[p]] += f.normal;
                }
            }
            if (!splitVerts)
                foreach (var v in shared.Values) normals[v] = normals[v].normalized;
        }

        List<Face> StartTetrahedron()
        {
            int lowest = 0;
            for (int i = 1; i < points.Count; i++)
                if (points[i].x < points[lowest].x) lowest = i;
            int far = Farthest(p => (p - points[lowest]).magnitude);
            epsilon = 1e-5f * Math.Max(1f, (points[far] - points[lowest]).magnitude);
            var axis = (points[far] - points[lowest]).normalized;
            int side = Farthest(p => Vector3.Cross(axis, p - points[lowest]).magnitude);
            var bottom = MakeFace(lowest, far, side);
            int apex = Farthest(p => Math.Abs(Distance(bottom, p)));
            // Points in one line or plane make a face without a normal, or an apex on that face.
            if (!(Math.Abs(Distance(bottom, points[apex])) > epsilon))
                throw new ArgumentException("The points lie in one plane and have no hull.");

            if (Distance(bottom, points[apex]) > 0) bottom = MakeFace(lowest, side, far);
            return new List<Face>
            {
                bottom,
                MakeFace(bottom.a, apex, bottom.b),
                MakeFace(bottom.b, apex, bottom.c),
                MakeFace(bottom.c, apex, bottom.a),
            };
        }

        int Farthest(Func<Vector3, float> distance)
        {
            int best = 0;
            for (int i = 1; i < points.Count; i++)
                if (distance(points[i]) > distance(points[best])) best = i;
            return best;
        }

        Face MakeFace(int a, int b, int c)
        {
            var normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]).normalized;
            return new Face { a = a, b = b, c = c, normal = normal, offset = Vector3.Dot(normal, points[a]) };
        }

        static float Distance(Face f, Vector3 p)
        {
            return Vector3.Dot(f.normal, p) - f.offset;
        }

        static long Edge(int from, int to)
        {
            return ((long)from << 32) | (uint)to;
        }
    }
}
