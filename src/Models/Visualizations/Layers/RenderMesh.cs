/*
 * Holds the GPU buffers for one indexed triangle mesh. Indices are uploaded once at construction,
 * while the Vertices array is copied into a dynamic buffer on every Apply, so edits to its
 * elements reach the GPU. Apply must run before Render, which draws IndexRenderCount indices
 * starting from the first.
 */
namespace Obdera.Models.Visualizations.Layers
{
    using System;
    using SharpDX;
    using SharpDX.Direct3D;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    using Buffer = SharpDX.Direct3D11.Buffer;
    using Device = SharpDX.Direct3D11.Device;

    public class RenderMesh : IDisposable
    {
        private readonly Buffer vertexBuffer;
        private readonly Buffer indexBuffer;

        public Vertex[] Vertices { get; }
        public int IndexRenderCount { get; set; }
        public int VertexCount { get; set; }

        public RenderMesh(Device device, Vertex[] vertices, int[] indexes)
        {
            // The int[] indices are uploaded as given and later read as R32_UInt, so each index
            // takes 4 bytes.
            this.indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indexes);
            this.Vertices = vertices;
      
            BufferDescription bd = new BufferDescription();
            bd.BindFlags = BindFlags.VertexBuffer;
            bd.Usage = ResourceUsage.Dynamic;
            bd.CpuAccessFlags = CpuAccessFlags.Write;
            bd.SizeInBytes = 72 * vertices.Length;
           
            // Dynamic usage with CPU write access is what allows the WriteDiscard mapping in
            // UpdateVertexBuffer.
            this.vertexBuffer = Buffer.Create(device, vertices, bd);
        }

        public void Apply(DeviceContext deviceContext)
        {
            UpdateVertexBuffer(deviceContext);
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;          
            var stride = Utilities.SizeOf<Vertex>();          
            var buffer = new VertexBufferBinding(this.vertexBuffer, stride, 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, buffer);                    
            deviceContext.InputAssembler.SetIndexBuffer(this.indexBuffer, Format.R32_UInt, 0);        
        }

        private void UpdateVertexBuffer(DeviceContext deviceContext)
        {
            DataStream dataStream;
            // WriteDiscard returns fresh memory instead of waiting for the GPU to finish with the
            // previous contents, and the whole Vertices array is written each time.
            deviceContext.MapSubresource(
                vertexBuffer,
                MapMode.WriteDiscard,
                MapFlags.None, 
                out dataStream);
            dataStream.WriteRange(Vertices);
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            dataStream.Dispose();           
        }

        public void Render(DeviceContext deviceContext)
        {
            // IndexRenderCount starts at 0, so nothing is drawn until it is set. The base vertex
            // is 0, so index values address Vertices directly.
            deviceContext.DrawIndexed(
                IndexRenderCount,
                0, 
                0);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            this.vertexBuffer?.Dispose();
            this.indexBuffer?.Dispose();
        }
    }
}
