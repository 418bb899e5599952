/*
 * Keeps a CPU-side vertex array and a dynamic GPU buffer of the same capacity. Callers set
 * VertexCount, Apply copies that many vertices into the buffer and binds it, and Render draws
 * them. Apply must run again before Render whenever the array changes.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Heightmap
{
    /// <summary>
    /// Triangle list without indexes: the first VertexCount vertices are uploaded on every Apply
    /// and drawn by Render.
    /// </summary>
    public class RenderMesh : IDisposable
    {
        private Buffer vertexBuffer;

        public Vertex[] Vertices { get; }
        public int VertexCount { get; set; }

        /// <summary>
        /// The buffer is sized once from vertices.Length and starts filled with the whole array, so
        /// VertexCount cannot usefully go past that length.
        /// </summary>
        public RenderMesh(Device device, Vertex[] vertices)
        {
            Vertices = vertices;
            // Dynamic with CPU write access, so Apply can refill it with WriteDiscard.
            var description = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = Vertex.Stride * vertices.Length
            };
            vertexBuffer = Buffer.Create(device, vertices, description);
        }

        public void Apply(DeviceContext deviceContext)
        {
            DataStream stream;
            // WriteDiscard returns fresh memory, so the earlier contents are gone and only the
            // first VertexCount vertices are valid afterwards.
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(Vertices, 0, VertexCount);
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            stream.Dispose();

            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            deviceContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vertexBuffer, Vertex.Stride, 0));
        }

        public void Render(DeviceContext deviceContext)
        {
            // A VertexCount of 0 draws nothing, and a count that is not a multiple of three leaves
            // the last partial triangle undrawn.
            deviceContext.Draw(VertexCount, 0);
        }

        public void Dispose()
        {
            Utilities.Dispose(ref vertexBuffer);
        }
    }
}
