/*
 * Holds one mesh's GPU buffers: a fixed index buffer and a dynamic vertex buffer that is refilled
 * from the Vertices array on every Apply. Vertices is the array the caller passed, so edits made
 * to it between frames reach the GPU at the next Apply. Apply must come before Render, which draws
 * indexCount indices with whatever shader and layout the caller has bound. Dispose releases both
 * buffers.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Obdera.Models.Visualizations.Bubbles
{
    public class RenderMesh : IDisposable
    {
        private Buffer vertexBuffer;
        private Buffer indexBuffer;
        private readonly int indexCount;

        public Vertex[] Vertices { get; }

        public RenderMesh(Device device, Vertex[] vertices, int[] indices)
        {
            // The indices are 32-bit ints, matching the R32_UInt format Apply binds.
            indexCount = indices.Length;
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indices);
            Vertices = vertices;

            // Dynamic usage with CPU write access lets Apply map the buffer each frame; its size
            // is the vertex size times the vertex count.
            var bufferDescription = new BufferDescription()
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = Utilities.SizeOf<Vertex>() * vertices.Length,
            };

            vertexBuffer = Buffer.Create(device, vertices, bufferDescription);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var binding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, binding);
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);

            DataStream stream;
            // WriteDiscard returns fresh memory whose old contents are undefined, so the whole
            // array is written every time.
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(Vertices, 0, Vertices.Length);
            // The buffer must be unmapped before the draw in Render can read it.
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            stream.Dispose();
        }

        public void Render(DeviceContext deviceContext)
        {
            deviceContext.DrawIndexed(indexCount, 0, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref vertexBuffer);
            Utilities.Dispose(ref indexBuffer);
        }
    }
}
