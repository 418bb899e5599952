/*
 * Loads the post-process vertex and pixel shaders, an input layout of position plus texture
 * coordinate, and one constant buffer sized to ScatterConstants. Apply binds the layout and the
 * shaders and gives the constant buffer to the pixel stage only, at slot 0. It sets no topology,
 * vertex buffer or vertex-stage constants, so the caller must bind geometry before drawing.
 */
using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Ripple.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device2 = SharpDX.Direct3D11.Device2;

namespace Obdera.Models.Visualizations.Ripple
{
    public class PostProcessShader : IDisposable
    {
        private Buffer constantBuffer;
        public Buffer ConstantBuffer => constantBuffer;

        private VertexShader vertexShader;
        private InputLayout vertexLayout;
        private PixelShader pixelShader;

        public PostProcessShader(Device2 device)
        {
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Ripple/PostProcessVertex.fxo");

            vertexShader = new VertexShader(device, vertexShaderByteCode);

            // Position is three floats at byte 0 and the texture coordinate two floats at byte 12,
            // giving a 20-byte vertex in slot 0.
            var inputElements = new[]
            {
                new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0)
            };

            // Built from the vertex shader's own bytecode, so a layout that disagrees with its
            // input signature fails here.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);

            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Ripple/PostProcessPixel.fxo");

            // Default usage without CPU access, so the buffer is filled through UpdateSubresource
            // rather than Map. Its size must be a multiple of 16 bytes for Direct3D 11 to create
            // it.
            constantBuffer = new Buffer(device, Utilities.SizeOf<ScatterConstants>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        // Called on every render call
        public void Apply(DeviceContext deviceContext)
        {
            // Set input assembler vertex layout
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;

            // Set vertex shader
            deviceContext.VertexShader.Set(vertexShader);

            // Apply pixel shader constants
            deviceContext.PixelShader.SetConstantBuffer(0, constantBuffer);

            // Set pixel shader
            deviceContext.PixelShader.Set(pixelShader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref constantBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
