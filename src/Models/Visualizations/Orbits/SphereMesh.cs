using System;
using System.Collections.Generic;
using SharpDX;

namespace Obdera.Models.Visualizations.Orbits
{
    /// <summary>
    /// Vertices and indices of a sphere of latitude rings and longitude columns, for one shared
    /// RenderMesh. The same segment counts always give the same vertex count, so CreateVertices
    /// can refill the vertices of a sphere built before.
    /// </summary>
    public class SphereMesh
    {
        public Vertex[] Vertices { get; }
        public int[] Indices { get; }

        /// <summary>
        /// <paramref name="indexShift"/> is the number of vertices before this sphere's in the
        /// shared buffer; it is added to every index.
        /// </summary>
        public SphereMesh(int vertical, int horizontal, Vector3 center, float radius, float roughness,
            Color diffuse, Color ambient, float reflectance, int indexShift)
        {
            Vertices = new List<Vertex>(CreateVertices(vertical, horizontal, center, radius, roughness, diffuse, ambient, reflectance)).ToArray();
            Indices = CreateIndices(vertical, horizontal, indexShift);
        }

        public static IEnumerable<Vertex> CreateVertices(int vertical, int horizontal, Vector3 center, float radius,
            float roughness, Color diffuse, Color ambient, float reflectance)
        {
            // The roughness travels to the pixel shader in the alpha of the inner colour.
            diffuse.A = (byte)(MathUtil.Clamp(roughness, 0, 1) * 255);

            for (int i = 0; i <= vertical; i++)
            {
                // Latitude from -pi/2 (ring 0) to +pi/2 (last ring).
                var v = i * MathUtil.Pi / vertical - MathUtil.PiOverTwo;
                var vSin = (float)Math.Sin(v);
                var vCos = (float)Math.Cos(v);

                // Column horizontal repeats column 0, so the texture wraps without a seam.
                for (int j = 0; j <= horizontal; j++)
                {
                    var u = j * MathUtil.TwoPi / horizontal;
                    var normal = new Vector3((float)Math.Sin(u) * vCos, vSin, (float)Math.Cos(u) * vCos);

                    yield return new Vertex
                    {
                        Position = center + normal * radius,
                        Normal = normal,
                        TexCoord = new Vector2((float)j / horizontal, 1 - (float)i / vertical),
                        Diffuse = diffuse,
                        Ambient = ambient,
                        Reflectance = reflectance
                    };
                }
            }
        }

        /// <summary>
        /// Two triangles for each cell between neighbouring rings and columns, shifted by indexShift.
        /// </summary>
        internal static int[] CreateIndices(int vertical, int horizontal, int indexShift)
        {
            var indices = new int[vertical * horizontal * 6];
            var perRing = horizontal + 1;
            var k = 0;

            for (int i = 0; i < vertical; i++)
            {
                for (int j = 0; j < horizontal; j++)
                {
                    var bottom = indexShift + i * perRing + j;
                    var top = bottom + perRing;

                    indices[k++] = bottom;
                    indices[k++] = bottom + 1;
                    indices[k++] = top;
                    indices[k++] = bottom + 1;
                    indices[k++] = top + 1;
                    indices[k++] = top;
                }
            }

            return indices;
        }
    }
}
