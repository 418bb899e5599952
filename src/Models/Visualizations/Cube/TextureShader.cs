using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Cube.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Cube
{
    /// <summary>
    /// The two blur passes over an offscreen texture bound at pixel slot 0: Apply is the
    /// horizontal pass (with exposure), ApplyVerticalBlur the vertical one. Both read
    /// TexturePerFrame at pixel slot 0.
    /// </summary>
    public class TextureShader : IDisposable
    {
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private PixelShader verticalBlurPixelShader;
        private InputLayout vertexLayout;

        public Buffer PerFrameBuffer
        {
            get { return perFrameBuffer; }
        }

        public TextureShader(Device device)
        {
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Cube/TextureVertex.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);
            // Position at 0 and texture coordinate at 12: the first 20 bytes of both the Cube
            // and the Sparkles rectangle vertices, so either quad can be drawn with this layout.
            var inputElements = new[]
            {
                new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0)
            };

            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Cube/TexturePixel.fxo");
            verticalBlurPixelShader = Tools.LoadPixelShader(device, "Visual-resources/Cube/VerticalBlurPixel.fxo");
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<TexturePerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            Apply(deviceContext, pixelShader);
        }

        public void ApplyVerticalBlur(DeviceContext deviceContext)
        {
            Apply(deviceContext, verticalBlurPixelShader);
        }

        private void Apply(DeviceContext deviceContext, PixelShader shader)
        {
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, perFrameBuffer);
            deviceContext.PixelShader.Set(shader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref verticalBlurPixelShader);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
