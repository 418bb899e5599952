/*
 * Sets up Direct3D 11 state for a two-pass lens flare in which both passes share one vertex shader
 * and input layout and differ only in their pixel shader. Each pass binds the per-frame constant
 * buffer to pixel-shader slot 0, so the buffer's contents at draw time feed that pass. Neither
 * Apply method binds vertices or draws, so a mesh must be bound and drawn after each one.
 */
using System;
using Obdera.Common.DXUtils;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Sparkles
{
    public class LensFlareShader : IDisposable
    {
        private readonly VertexShader vertexShader;
        private readonly PixelShader pixelShader1;
        private readonly PixelShader pixelShader2;
        private readonly InputLayout vertexLayout;

        public Buffer PerFrameBuffer { get; }

        public LensFlareShader(Device device)
        {
            // Load precompiled vertex and pixel shaders

            var vertexShaderByteCode = Tools.ReadData("Visual-resources/Sparkles/LensFlareVS.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);

            // The offsets describe a packed 36-byte vertex: 12 bytes of position at 0, 8 bytes of
            // texture coordinates at 12 and 16 bytes of color at 20. Any vertex buffer drawn with
            // this layout must use the same arrangement.
            var elements = new[]
            {
                new InputElement("Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0),
                new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 20, 0)
            };
            // Direct3D checks these elements against the vertex shader's input signature here, so
            // a mismatch fails at construction.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, elements);

            pixelShader1 = Tools.LoadPixelShader(device, "Visual-resources/Sparkles/LensFlarePS1.fxo");
            pixelShader2 = Tools.LoadPixelShader(device, "Visual-resources/Sparkles/LensFlarePS2.fxo");
            
            // A Default-usage buffer with no CPU access cannot be mapped, so its contents are
            // replaced with UpdateSubresource.
            PerFrameBuffer = new Buffer(device, Utilities.SizeOf<ConstantBuffers.LensFlarePerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void ApplyPass1(DeviceContext deviceContext)
        {
            // Prepare the whole pipeline for rendering

            deviceContext.InputAssembler.InputLayout = vertexLayout;
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, PerFrameBuffer);

            deviceContext.PixelShader.Set(pixelShader1);
        }

        public void ApplyPass2(DeviceContext deviceContext)
        {
            // Prepare the whole pipeline for rendering

            deviceContext.InputAssembler.InputLayout = vertexLayout;
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, PerFrameBuffer);

            deviceContext.PixelShader.Set(pixelShader2);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            PerFrameBuffer?.Dispose();
            pixelShader1?.Dispose();
            pixelShader2?.Dispose();
            vertexLayout?.Dispose();
            vertexShader?.Dispose();
        }
    }
}
