/*
 * Builds the scattering pass from compiled shader files once, and on each Apply binds the input
 * layout, both shaders and its constant buffer to the context. Apply binds no vertex buffer,
 * texture or sampler, so those are set elsewhere before the draw. Only the pixel stage reads the
 * constant buffer.
 */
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
    /// Light scattering over a full-screen quad: rays from ScreenLightPos through the texture at
    /// pixel slot 0, driven by ScatterConstants at pixel slot 0.
    /// </summary>
    public class ScatterShader : IDisposable
    {
        private Buffer constantBuffer;
        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private InputLayout vertexLayout;

        /// <summary>
        /// Exposed so the caller can fill it with UpdateSubresource, since its Default usage with
        /// no CPU access rules out mapping it.
        /// </summary>
        public Buffer ConstantBuffer
        {
            get { return constantBuffer; }
        }

        public ScatterShader(Device device)
        {
            // The same full-screen vertex shader as the blur passes.
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Cube/TextureVertex.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);
            // Position at offset 0 (12 bytes) and texture coordinate at 12, so the drawn vertices
            // need these two fields first, 20 bytes in all.
            var inputElements = new[]
            {
                new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0)
            };

            // Built against the vertex shader's bytecode, so these semantics must match that
            // shader's input signature.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Cube/ScatterPixel.fxo");
            constantBuffer = new Buffer(device, Utilities.SizeOf<ScatterConstants>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, constantBuffer);
            deviceContext.PixelShader.Set(pixelShader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Utilities.Dispose disposes each field and sets it to null, so a second call finds
        /// nothing left to release.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref constantBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
