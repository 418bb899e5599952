/*
 * Loads the bubble vertex and pixel shaders from compiled files, builds the input layout from the
 * vertex bytecode, and creates one constant buffer sized to PerFrame. Apply binds the layout, the
 * shaders and that buffer to a device context. The buffer has default usage and no CPU access, so
 * it cannot be mapped; its contents come through the context, for example UpdateSubresource.
 * Dispose releases all four objects.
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
    /// Lit bubbles with shadows: PerFrame at slot 0 of both stages, the shadow map at pixel
    /// slot 0 (bound by the caller).
    /// </summary>
    public class BubbleShader : IDisposable
    {
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private InputLayout vertexLayout;

        public Buffer PerFrameBuffer
        {
            get { return perFrameBuffer; }
        }

        public BubbleShader(Device device)
        {
            // One byte array feeds both the shader and the layout, because the layout is checked
            // against the vertex shader's input signature.
            var bytes = Tools.ReadData("Visual-resources/Bubbles/Vertex.fxo");
            vertexShader = new VertexShader(device, bytes);
            vertexLayout = new InputLayout(device, bytes, Vertex.GetInputElements());
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Bubbles/Pixel.fxo");
            // PerFrame's packed size is a multiple of 16 bytes, as Direct3D 11 requires for
            // constant buffers.
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            // Both stages read this buffer at slot 0, so a single upload per frame serves both.
            deviceContext.VertexShader.SetConstantBuffer(0, perFrameBuffer);
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, perFrameBuffer);
            deviceContext.PixelShader.Set(pixelShader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose releases each object and sets the field to null, so a second
            // Dispose call does nothing more.
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
