/*
 * Keeps a CPU-side vertex array alongside a fixed index buffer and a dynamic vertex buffer. Each
 * Apply copies the whole array into the vertex buffer, then binds both buffers with a
 * triangle-list topology, and Render draws the first IndexRenderCount indices. Changes made to the
 * array's elements between frames therefore reach the GPU on the next Apply.
 */
using System;
using Obdera.Common.DXUtils;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.IO;
using SharpDX;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Ripple
{
    public class RenderMesh : IDisposable
    {
        private readonly Buffer vertexBuffer;
        private readonly Buffer indexBuffer;

        public Vertex[] Vertices { get; }
        public int IndexRenderCount { get; set; }
        public int VertexCount { get; set; }

        public RenderMesh(Device device, Vertex[] vertices, int[] indexes)
        {
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indexes);
            // The caller's array is kept by reference. Vertices can't be reassigned, so its length
            // always matches the buffer size computed below.
            Vertices = vertices;

            var vertexBufferDescription = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = 7 * sizeof(float) * vertices.Length
            };

            vertexBuffer = Buffer.Create(device, vertices, vertexBufferDescription);
        }

        // Called on every render call
        public void Apply(DeviceContext deviceContext)
        {
            UpdateVertexBuffer(deviceContext);
            
            // Set primitive topology of meshes to draw
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            
            // Set current vertex buffer
            var vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
            
            // Set current index buffer
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, SharpDX.DXGI.Format.R32_UInt, 0);
        }

        private void UpdateVertexBuffer(DeviceContext deviceContext)
        {
            DataStream stream;
            // WriteDiscard hands back fresh memory with undefined contents, so the whole array is
            // rewritten each time, not only the vertices that changed.
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(Vertices, 0, Vertices.Length);
            // The buffer must be unmapped before the GPU can draw from it.
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            stream.Dispose();
        }      
        
        public void Render(DeviceContext deviceContext)
        {
            // Starts at index 0 with base vertex 0. IndexRenderCount must not exceed the number of
            // indices given to the constructor, and while it is 0 nothing is drawn.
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
