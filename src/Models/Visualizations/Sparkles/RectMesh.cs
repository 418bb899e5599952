/*
 * Builds a fixed quad spanning -1 to 1 in x and y at z 0 and stores it in GPU vertex and index
 * buffers, both created once in the constructor. Apply binds these buffers as a triangle list. The
 * static Render then draws six indices from whatever index buffer is currently bound, so Apply
 * must run first on the same context.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Sparkles
{
    public class RectMesh : IDisposable
    {
        private readonly Buffer vertexBuffer;
        private readonly Buffer indexBuffer;

        /// <summary>
        /// Texture v runs from 0 at the top edge (y = 1) to 1 at the bottom edge, so a texture
        /// appears upright on the quad.
        /// </summary>
        public RectMesh(Device device)
        {
            // Create vertex buffer data
            var vertices = new[]
            {
                new Vertex(new Vector3(-1, 1, 0), new Vector2(0, 0)),           // Position1, TexCoord1
                new Vertex(new Vector3(1, 1, 0), new Vector2(1, 0)),            // Position2, TexCoord2
                new Vertex(new Vector3(1, -1, 0), new Vector2(1, 1)),           // Position3, TexCoord3
                new Vertex(new Vector3(-1, -1, 0), new Vector2(0, 1)),          // Position4, TexCoord4
            };

            // The two triangles are top-left, top-right, bottom-right and then bottom-right,
            // bottom-left, top-left. Both wind clockwise with y up, which is the winding
            // Direct3D's default rasterizer treats as front-facing.
            var indices = new[]
            {
                0, 1, 2,
                2, 3, 0
            };

            // Instantiate the vertex buffer from the list of vertices
            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, vertices);
                
            // Instantiate the index buffer from the list of indices
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indices);
        }

        public void Apply(DeviceContext deviceContext)
        {
            // Prepare All the stages
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
            // The indices are C# ints of 4 bytes each, hence the 32-bit unsigned index format.
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);
        }

        public static void Render(DeviceContext deviceContext)
        {
            // Draw the square
            deviceContext.DrawIndexed(6, 0, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            vertexBuffer?.Dispose();
            indexBuffer?.Dispose();
        }
    }
}
