using System;
using SharpDX;

namespace Obdera.Models.Visualizations.Bubbles
{
    /// <summary>
    /// Vertices and indices of a sphere of latitude rings and longitude columns, for one shared
    /// RenderMesh. Each normal is the unit direction from the centre.
    /// </summary>
    public class SphereMesh
    {
        public Vertex[] Vertices { get; }
        public int[] Indices { get; }

        /// <summary>
        /// <paramref name="indexShift"/> is the number of vertices before this sphere's in the
        /// shared buffer; it is added to every index.
        /// </summary>
        public SphereMesh(int vertical, int horizontal, Vector3 center, float radius, int indexShift)
        {
            Vertices = new Vertex[(vertical + 1) * (horizontal + 1)];

            var index = 0;
            for (int i = 0; i <= vertical; i++)
            {
                // Latitude from -pi/2 (ring 0) to +pi/2 (last ring).
                var v = i * MathUtil.Pi / vertical - MathUtil.PiOverTwo;
                var vSin = (float)Math.Sin(v);
                var vCos = (float)Math.Cos(v);

                for (int j = 0; j <= horizontal; j++)
                {
                    var u = j * MathUtil.TwoPi / horizontal;
                    var normal = new Vector3((float)Math.Sin(u) * vCos, vSin, (float)Math.Cos(u) * vCos);
                    Vertices[index++] = new Vertex { Position = center + normal * radius, Normal = normal };
                }
            }

            Indices = Orbits.SphereMesh.CreateIndices(vertical, horizontal, indexShift);
        }
    }
}
