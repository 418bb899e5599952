/*
 * Loads the nebula liquid vertex and pixel shaders and a LiquidPerFrame constant buffer, with an
 * input layout of position plus texture coordinate. Apply binds the layout and both shaders and
 * gives the constant buffer only to the pixel stage at slot 0. Per-frame values therefore reach
 * the pixel code but not the vertex code. Dispose releases all four objects.
 */
namespace Obdera.Models.Visualizations.Nebula
{
    using System;
    using Obdera.Common.DXUtils;
    using Obdera.Models.Visualizations.Nebula.ConstantBuffers;
    using SharpDX;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    using Buffer = SharpDX.Direct3D11.Buffer;

    public class LiquidShader : IDisposable
    {
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private InputLayout vertexLayout;
        private PixelShader pixelShader;

        public Buffer PerFrameBuffer
        {
            get
            {
                return this.perFrameBuffer;
            }
        }

        public LiquidShader(Device2 device)
        {
            byte[] bytes = Tools.ReadData("Visual-resources/Nebula/LiquidVertex.fxo");
            this.vertexShader = new VertexShader(device, bytes);

            // Position is three floats at byte 0 and the texture coordinate is two floats at byte
            // 12, giving a 20-byte vertex in slot 0. Vertex buffers drawn with this shader must
            // use that stride.
            var elements = new[] 
            {
                new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0),
            };

            this.vertexLayout = new InputLayout(device, bytes, elements);
            this.pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Nebula/LiquidPixel.fxo");

            // Default usage without CPU access means the buffer cannot be mapped, so it is
            // refreshed with UpdateSubresource.
            this.perFrameBuffer = new Buffer(
                device, 
                Utilities.SizeOf<LiquidPerFrame>(),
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
            deviceContext.PixelShader.SetConstantBuffer(0, this.perFrameBuffer);
            deviceContext.PixelShader.Set(this.pixelShader);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref this.perFrameBuffer);
            Utilities.Dispose(ref this.pixelShader);
            Utilities.Dispose(ref this.vertexLayout);
            Utilities.Dispose(ref this.vertexShader);
        }
    }
}
