/*
 * Draws a vertex set that can change every frame over a fixed index buffer. The Vertices array is
 * kept by reference, so changes to its elements are uploaded on the next Apply. Apply copies the
 * whole array into a dynamic vertex buffer before binding it. Render draws only IndexRenderCount
 * indices, so fewer primitives than the index buffer holds can be shown.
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
    public class RenderMesh : IDisposable
    {
        private readonly Buffer vertexBuffer;
        private readonly Buffer indexBuffer;
        public Vertex[] Vertices { get; }

        /// <summary>
        /// This count starts at 0, so Render draws nothing until it is set. It must not exceed the
        /// number of indices passed to the constructor.
        /// </summary>
        public int IndexRenderCount { get; set; }

        public RenderMesh(Device device, Vertex[] vertices, int[] indexes)
        {
            // Instantiate the index buffer from the list of indices
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indexes);

            Vertices = vertices;

            // The size of 36 bytes per vertex matches the shader input layouts. Dynamic usage with
            // CPU write access is what permits the WriteDiscard mapping in UpdateVertexBuffer.
            var vertexBufferDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = 36 * vertices.Length
            };

            vertexBuffer = Buffer.Create(device, vertices, vertexBufferDesc);
        }

        public void Apply(DeviceContext deviceContext)
        {
            UpdateVertexBuffer(deviceContext);
            // Prepare All the stages
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);
        }

        /// <summary>
        /// WriteDiscard hands back fresh memory, so the CPU does not wait for the GPU to finish
        /// with the previous contents. The buffer must be unmapped before it is drawn.
        /// </summary>
        private void UpdateVertexBuffer(DeviceContext deviceContext)
        {
            DataStream vertexBufferStream;

            // Get new pointer for updated vertex buffer
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out vertexBufferStream);

            // Insert data to buffer
            vertexBufferStream.WriteRange(Vertices, 0, Vertices.Length);

            // Unlock buffer
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            vertexBufferStream.Dispose();
        }

        public void Render(DeviceContext deviceContext)
        {
            deviceContext.DrawIndexed(IndexRenderCount, 0, 0);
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
