using System;
using Obdera.Models.Visualizations.Cube.ShaderResources;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Cube
{
    /// <summary>
    /// A full-screen quad for the post-processing passes: corners at -1..1 in clip space, texture v
    /// running from 0 at the top to 1 at the bottom.
    /// </summary>
    public class RectMesh : IDisposable
    {
        private Buffer vertexBuffer;
        private Buffer indexBuffer;

        public RectMesh(Device device)
        {
            var vertices = new[]
            {
                new RectVertex(new Vector3(-1, 1, 0), new Vector2(0, 0)),
                new RectVertex(new Vector3(1, 1, 0), new Vector2(1, 0)),
                new RectVertex(new Vector3(1, -1, 0), new Vector2(1, 1)),
                new RectVertex(new Vector3(-1, -1, 0), new Vector2(0, 1))
            };

            // Two clockwise triangles sharing the 0-2 diagonal.
            var indices = new[]
            {
                0, 1, 2,
                2, 3, 0
            };

            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, vertices);
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indices);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var binding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<RectVertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, binding);
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);
        }

        /// <summary>
        /// Static: draws the six indices of whichever quad was bound last, this one or the
        /// Sparkles one, which has the same indices.
        /// </summary>
        public static void Render(DeviceContext deviceContext)
        {
            deviceContext.DrawIndexed(6, 0, 0);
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
