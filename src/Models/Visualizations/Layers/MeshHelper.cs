namespace Obdera.Models.Visualizations.Layers
{
    using System;
    using SharpDX;

    public static class MeshHelper
    {
        // Each face: its outward normal and two axes across it whose cross product points inward,
        // so the corners -u-v, -u+v, +u+v, +u-v run clockwise seen from outside.
        private static readonly Vector3[][] faces =
        {
            new[] { Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ },
            new[] { -Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX },
            new[] { Vector3.UnitX, Vector3.UnitZ, Vector3.UnitY },
            new[] { -Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ },
            new[] { Vector3.UnitZ, Vector3.UnitY, Vector3.UnitX },
            new[] { -Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY }
        };

        /// <summary>
        /// Adds the element's box: 24 vertices and 36 indexes of the mesh's fixed quad pattern.
        /// The box grows in height with its band value and in width with the shared scale; the
        /// light mesh's box glows in proportion to the value.
        /// </summary>
        public static void AddBox(RenderMesh mesh, Element ele, bool isLight, float value, double scale)
        {
            float halfWidth = 0.5f + (float)Math.Min(scale, 1) * 0.25f;
            float halfHeight = 0.05f + Math.Min(value, 4) * 0.5f;
            var halfSize = new Vector3(halfWidth, halfHeight, halfWidth);
            var center = ele.Position + new Vector3(0, halfHeight, 0);

            var diffuse = isLight ? ele.Color * Math.Min(value, 1) : ele.Color;
            var ambient = isLight ? Color4.Black : ele.Color * 0.3f;
            var specular = isLight ? Color4.Black : new Color4(0.5f, 0.5f, 0.5f, 16f);

            foreach (var face in faces)
            {
                var n = face[0] * halfSize;
                var u = face[1] * halfSize;
                var v = face[2] * halfSize;
                foreach (var corner in new[] { -u - v, -u + v, u + v, u - v })
                {
                    mesh.Vertices[mesh.VertexCount++] = new Vertex
                    {
                        Position = center + n + corner,
                        Normal = face[0],
                        Diffuse = diffuse,
                        Ambient = ambient,
                        Specular = specular
                    };
                }
            }

            mesh.IndexRenderCount += 36;
        }
    }
}
