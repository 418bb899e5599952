using System;
using System.Collections.Generic;
using Obdera.Models.Visualizations.Cube.ShaderResources;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Cube
{
    /// <summary>
    /// A textured unit cube centred on the origin (-0.5..0.5), drawn as a non-indexed triangle
    /// list of 6 faces × 6 vertices.
    /// </summary>
    public class CubeMesh : IDisposable
    {
        private const int vertex_count = 36;

        private Buffer vertexBuffer;

        public CubeMesh(Device device)
        {
            var vertices = new List<CubeVertex>(vertex_count);
            AddFace(vertices, -Vector3.UnitZ, Vector3.UnitY);
            AddFace(vertices, Vector3.UnitZ, Vector3.UnitY);
            AddFace(vertices, -Vector3.UnitX, Vector3.UnitY);
            AddFace(vertices, Vector3.UnitX, Vector3.UnitY);
            AddFace(vertices, Vector3.UnitY, Vector3.UnitZ);
            AddFace(vertices, -Vector3.UnitY, -Vector3.UnitZ);

            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, vertices.ToArray());
        }

        /// <summary>
        /// Adds the face whose outward normal is <paramref name="normal"/>. Seen from outside, up
        /// points along <paramref name="up"/> and the two triangles wind clockwise, the front face
        /// of the default rasterizer state.
        /// </summary>
        private static void AddFace(List<CubeVertex> vertices, Vector3 normal, Vector3 up)
        {
            var right = Vector3.Cross(normal, up) * 0.5f;
            var center = normal * 0.5f;
            up *= 0.5f;

            var topLeft = new CubeVertex(center - right + up, normal, new Vector2(0, 0));
            var topRight = new CubeVertex(center + right + up, normal, new Vector2(1, 0));
            var bottomRight = new CubeVertex(center + right - up, normal, new Vector2(1, 1));
            var bottomLeft = new CubeVertex(center - right - up, normal, new Vector2(0, 1));

            vertices.AddRange(new[] { topLeft, topRight, bottomRight, bottomRight, bottomLeft, topLeft });
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var binding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<CubeVertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, binding);
        }

        /// <summary>
        /// Static, so it draws whatever vertex buffer Apply bound last; Cube draws one cube per
        /// spectrum band this way after binding the mesh once.
        /// </summary>
        public static void Render(DeviceContext deviceContext)
        {
            deviceContext.Draw(vertex_count, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref vertexBuffer);
        }
    }
}
