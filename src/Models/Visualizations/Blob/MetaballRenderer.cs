using System;
using System.Numerics;

namespace Obdera.Models.Visualizations.Blob
{
    /// <summary>
    /// Builds the surface where the metaballs' field equals 1 as a triangle list, by marching
    /// tetrahedra over a grid that spans -1..1 on each axis. Normals follow the field's gradient.
    /// </summary>
    public class MetaballRenderer
    {
        private const float threshold = 1f;
        private const float extent = 1f;

        // Corners of a grid cell, and the six tetrahedra that split it along the 0-6 diagonal.
        private static readonly int[][] corners =
        {
            new[] { 0, 0, 0 }, new[] { 1, 0, 0 }, new[] { 1, 1, 0 }, new[] { 0, 1, 0 },
            new[] { 0, 0, 1 }, new[] { 1, 0, 1 }, new[] { 1, 1, 1 }, new[] { 0, 1, 1 }
        };
        private static readonly int[][] tetrahedra =
        {
            new[] { 0, 5, 1, 6 }, new[] { 0, 1, 2, 6 }, new[] { 0, 2, 3, 6 },
            new[] { 0, 3, 7, 6 }, new[] { 0, 7, 4, 6 }, new[] { 0, 4, 5, 6 }
        };

        private readonly int resolution;
        private readonly float cellSize;
        private readonly float[,,] field;

        public Metaball[] Metaballs { get; set; }

        /// <summary>
        /// Fixed capacity; Compute stops adding triangles when it is full.
        /// </summary>
        public Vertex[] Vertices { get; }

        public int VertexCount { get; private set; }

        public MetaballRenderer(int gridResolution)
        {
            resolution = gridResolution;
            cellSize = 2 * extent / gridResolution;
            field = new float[gridResolution + 1, gridResolution + 1, gridResolution + 1];
            Vertices = new Vertex[gridResolution * gridResolution * gridResolution * 6];
        }

        public void Compute()
        {
            for (int x = 0; x <= resolution; x++)
                for (int y = 0; y <= resolution; y++)
                    for (int z = 0; z <= resolution; z++)
                        field[x, y, z] = FieldAt(GridPoint(x, y, z));

            VertexCount = 0;
            var points = new Vector3[4];
            var values = new float[4];
            for (int x = 0; x < resolution; x++)
                for (int y = 0; y < resolution; y++)
                    for (int z = 0; z < resolution; z++)
                        foreach (var tetrahedron in tetrahedra)
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                var c = corners[tetrahedron[i]];
                                points[i] = GridPoint(x + c[0], y + c[1], z + c[2]);
                                values[i] = field[x + c[0], y + c[1], z + c[2]];
                            }

                            Polygonise(points, values);
                        }
        }

        private Vector3 GridPoint(int x, int y, int z)
        {
            return new Vector3(x * cellSize - extent, y * cellSize - extent, z * cellSize - extent);
        }

        private float FieldAt(Vector3 point)
        {
            float sum = 0;
            foreach (var ball in Metaballs)
            {
                // A tiny floor on the distance keeps the sum finite at a centre.
                sum += ball.Radius * ball.Radius / Math.Max(Vector3.DistanceSquared(point, ball.Center), 1e-6f);
            }

            return sum;
        }

        /// <summary>
        /// Points outward, where the field falls: minus its gradient, -2 r² (p - c) / d⁴ summed.
        /// </summary>
        private Vector3 NormalAt(Vector3 point)
        {
            var gradient = Vector3.Zero;
            foreach (var ball in Metaballs)
            {
                var d = point - ball.Center;
                var d2 = Math.Max(d.LengthSquared(), 1e-6f);
                gradient += -2 * ball.Radius * ball.Radius / (d2 * d2) * d;
            }

            return gradient == Vector3.Zero ? Vector3.UnitY : Vector3.Normalize(-gradient);
        }

        /// <summary>
        /// One tetrahedron gives no triangle, one (one corner apart from the rest) or two (two and
        /// two).
        /// </summary>
        private void Polygonise(Vector3[] points, float[] values)
        {
            int inside = 0;
            for (int i = 0; i < 4; i++)
                if (values[i] >= threshold) inside |= 1 << i;

            if (inside == 0 || inside == 15) return;

            int count = 0;
            for (int i = 0; i < 4; i++)
                if ((inside & (1 << i)) != 0) count++;

            if (count == 1 || count == 3)
            {
                // The lone corner is the one whose side differs from the other three.
                int lone = 0;
                for (int i = 0; i < 4; i++)
                    if (((inside >> i) & 1) == (count == 1 ? 1 : 0)) lone = i;

                var a = Cross(points, values, lone, (lone + 1) % 4);
                var b = Cross(points, values, lone, (lone + 2) % 4);
                var c = Cross(points, values, lone, (lone + 3) % 4);
                AddTriangle(a, b, c);
            }
            else
            {
                // Two corners on each side: the four crossed edges make a quad.
                int p = -1, q = -1, r = -1, s = -1;
                for (int i = 0; i < 4; i++)
                {
                    if ((inside & (1 << i)) != 0)
                    {
                        if (p < 0) p = i; else q = i;
                    }
                    else
                    {
                        if (r < 0) r = i; else s = i;
                    }
                }

                var pr = Cross(points, values, p, r);
                var ps = Cross(points, values, p, s);
                var qs = Cross(points, values, q, s);
                var qr = Cross(points, values, q, r);
                AddTriangle(pr, ps, qs);
                AddTriangle(pr, qs, qr);
            }
        }

        private static Vector3 Cross(Vector3[] points, float[] values, int i, int j)
        {
            float t = (threshold - values[i]) / (values[j] - values[i]);
            return points[i] + t * (points[j] - points[i]);
        }

        /// <summary>
        /// Orders the corners clockwise seen from outside, the front face of the default
        /// rasterizer state.
        /// </summary>
        private void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            if (VertexCount > Vertices.Length - 3) return;

            Vector3 na = NormalAt(a), nb = NormalAt(b), nc = NormalAt(c);
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), na + nb + nc) < 0)
            {
                (b, c) = (c, b);
                (nb, nc) = (nc, nb);
            }

            Vertices[VertexCount++] = new Vertex(ToDX(a), ToDX(na));
            Vertices[VertexCount++] = new Vertex(ToDX(b), ToDX(nb));
            Vertices[VertexCount++] = new Vertex(ToDX(c), ToDX(nc));
        }

        private static SharpDX.Vector3 ToDX(Vector3 v)
        {
            return new SharpDX.Vector3(v.X, v.Y, v.Z);
        }
    }
}
