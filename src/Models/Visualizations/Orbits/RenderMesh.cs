/*
 * Holds one orbit mesh as a triangle list. The index buffer is fixed at construction, while the
 * vertex buffer is dynamic and gets a full copy of Vertices on every Apply. Callers can therefore
 * change elements of the Vertices array between frames, though not its length. A draw needs Apply
 * first to bind the buffers and upload the data, then Render to issue the indexed draw.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Obdera.Models.Visualizations.Orbits
{
    public class RenderMesh : IDisposable
    {
        private readonly Buffer vertexBuffer;
        private readonly Buffer indexBuffer;
        private readonly int[] indices;

        public Vertex[] Vertices { get; }

        public RenderMesh(Device device, Vertex[] vertices, int[] indices)
        {
            this.indices = indices;
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, this.indices);
            Vertices = vertices;

            // The size is 44 bytes per vertex, matching the OrbitsShader layout. Apply writes
            // Vertices.Length times SizeOf<Vertex>() bytes into this buffer, so Vertex must stay
            // 44 bytes.
            var bufferDescription = new BufferDescription()
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = 44* vertices.Length,
            };

            vertexBuffer = Buffer.Create(device, vertices, bufferDescription);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var binding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, binding);
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);

            // Update the vertex buffer
            DataStream stream;
            // WriteDiscard hands back fresh memory, so the whole array is rewritten on every call
            // rather than only the elements that changed.
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(Vertices, 0, Vertices.Length);
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            stream.Dispose();
        }


        public void Render(DeviceContext deviceContext)
        {
            // The draw covers every index passed to the constructor, starting at index 0 with no
            // base-vertex offset.
            deviceContext.DrawIndexed(indices.Length, 0, 0);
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
