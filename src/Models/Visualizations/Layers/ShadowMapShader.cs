/*
 * Prepares a depth-only drawing pass by loading one vertex shader, building an input layout from
 * the shared Vertex description and allocating a ShadowPerFrame constant buffer. Apply binds these
 * to the vertex stage and unbinds the pixel shader, so only depth gets written.
 */
namespace Obdera.Models.Visualizations.Layers
{
    using System;
    using Obdera.Common.DXUtils;
    using Obdera.Models.Visualizations.Layers.ConstantBuffers;
    using SharpDX;
    using SharpDX.Direct3D11;
    using Buffer = SharpDX.Direct3D11.Buffer;

    public class ShadowMapShader : IDisposable
    {
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private InputLayout vertexLayout;

        public Buffer PerFrameBuffer
        {
            get
            {
                return this.perFrameBuffer;
            }
        }

        public ShadowMapShader(Device device)
        {                       
            byte[] bytes = Tools.ReadData("Visual-resources/Layers/ShadowMapVertex.fxo");            
            this.vertexShader = new VertexShader(device, bytes);
            // Using Vertex.GetInputElements keeps this layout identical to the one in
            // LayersShader, so the same vertex buffers can be drawn in both passes.
            this.vertexLayout = new InputLayout(device, bytes, Vertex.GetInputElements());                       

            this.perFrameBuffer = new Buffer(
                device,
                Utilities.SizeOf<ShadowPerFrame>(),
                ResourceUsage.Default,
                BindFlags.ConstantBuffer,
                CpuAccessFlags.None,
                ResourceOptionFlags.None,
                0);
        }

        public void Apply(DeviceContext deviceContext)
        {            
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;
            deviceContext.VertexShader.SetConstantBuffer(0, this.perFrameBuffer);           
            deviceContext.VertexShader.Set(this.vertexShader);
            // With no pixel shader bound, the rasterizer still writes depth but produces no color
            // output.
            deviceContext.PixelShader.Set(null);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose nulls each field after releasing it, so repeated Dispose calls do
            // nothing.
            Utilities.Dispose(ref this.perFrameBuffer);
            Utilities.Dispose(ref this.vertexLayout);
            Utilities.Dispose(ref this.vertexShader);
        }
    }
}
