/*
 * Loads the shadow-pass vertex shader, builds its input layout from the bubble Vertex elements,
 * and creates a constant buffer sized to ShadowPerFrame. Apply binds these and leaves no pixel
 * shader, so drawn triangles only update the bound depth target; ShadowMap.ApplyAndClear calls it
 * after setting that target. Dispose releases the three objects.
 */
using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Bubbles.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Bubbles
{
    /// <summary>
    /// Vertex-only shader of the shadow depth pass, with ShadowPerFrame at vertex slot 0.
    /// </summary>
    public class ShadowMapShader : IDisposable
    {
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private InputLayout vertexLayout;

        public Buffer PerFrameBuffer
        {
            get { return perFrameBuffer; }
        }

        public ShadowMapShader(Device device)
        {
            var bytes = Tools.ReadData("Visual-resources/Bubbles/ShadowMapVertex.fxo");
            vertexShader = new VertexShader(device, bytes);
            // With the same elements as BubbleShader, one vertex buffer can be drawn in both the
            // shadow pass and the lit pass.
            vertexLayout = new InputLayout(device, bytes, Vertex.GetInputElements());
            // Holds one 64-byte matrix; with default usage and no CPU access it is filled through
            // the context, not mapped.
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<ShadowPerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            deviceContext.VertexShader.SetConstantBuffer(0, perFrameBuffer);
            deviceContext.VertexShader.Set(vertexShader);
            // Only depth is written in this pass.
            deviceContext.PixelShader.Set(null);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Each field is released and set to null, so repeated disposal is harmless.
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
