/*
 * Sets up a post-processing pass with a vertex shader, a position-plus-texture-coordinate input
 * layout, a pixel shader and one constant buffer sized for ScatterConstants. Apply binds the
 * layout and both shaders, but it gives the buffer to the pixel stage only, so the vertex stage
 * gets no constant buffer from here. Dispose frees the four objects.
 */
namespace Obdera.Models.Visualizations.Layers
{
    using System;
    using Obdera.Common.DXUtils;
    using Obdera.Models.Visualizations.Layers.ConstantBuffers;
    using SharpDX;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    using Buffer = SharpDX.Direct3D11.Buffer;

    public class PostProcessShader : IDisposable
    {
        private Buffer constantBuffer;
        private VertexShader vertexShader;
        private InputLayout vertexLayout;
        private PixelShader pixelShader;

        public Buffer ConstantBuffer
        {
            get
            {
                return this.constantBuffer;
            }
        }

        public PostProcessShader(Device2 device)
        {
            byte[] bytes = Tools.ReadData("Visual-resources/Layers/PostProcessVertex.fxo");
            this.vertexShader = new VertexShader(device, bytes);

            // Each vertex is three 32-bit floats of position at byte 0, then two floats of texture
            // coordinate at byte 12 (3 × 4 bytes). A matching vertex buffer therefore has a
            // 20-byte stride, with both elements in input slot 0.
            var elements = new[] 
            {
                new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0),
            };

            this.vertexLayout = new InputLayout(device, bytes, elements);
            this.pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Layers/PostProcessPixel.fxo");

            // The buffer is not CPU-mappable, so the scatter values must be written into it with
            // UpdateSubresource.
            this.constantBuffer = new Buffer(
                device, 
                Utilities.SizeOf<ScatterConstants>(),
                ResourceUsage.Default,
                BindFlags.ConstantBuffer,
                CpuAccessFlags.None,
                ResourceOptionFlags.None, 
                0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;
            deviceContext.VertexShader.Set(this.vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, this.constantBuffer);
            deviceContext.PixelShader.Set(this.pixelShader);
        }


        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose releases each object and sets the field to null, so a second
            // Dispose call does nothing.
            Utilities.Dispose(ref this.constantBuffer);
            Utilities.Dispose(ref this.pixelShader);
            Utilities.Dispose(ref this.vertexLayout);
            Utilities.Dispose(ref this.vertexShader);
        }
    }
}
