/*
 * Builds the pipeline for the cubes: a vertex shader and its input layout from one bytecode file,
 * a pixel shader, and two constant buffers, one holding PerObject data and one holding PerFrame
 * data. Apply binds all of them but not the texture, which the caller sets at pixel slot 0.
 * Keeping the data in two buffers lets the per-object one be rewritten between draws while the
 * per-frame one stays bound unchanged. Both buffers have default usage without CPU access, so they
 * are filled through the context rather than mapped. Dispose releases all five objects.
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
    /// Lit, textured shader of the cubes: PerObject at slot 0 of both stages, PerFrame at pixel
    /// slot 1, the texture at pixel slot 0.
    /// </summary>
    public class CubeShader : IDisposable
    {
        private Buffer perObjectBuffer;
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private InputLayout vertexLayout;

        public Buffer PerObjectBuffer
        {
            get { return perObjectBuffer; }
        }

        public Buffer PerFrameBuffer
        {
            get { return perFrameBuffer; }
        }

        public CubeShader(Device device)
        {
            // These bytes serve both the shader and the layout check against its input signature.
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Cube/Vertex.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);
            // The offsets follow CubeVertex: position, normal, texture coordinate, 32 bytes.
            var inputElements = new[]
            {
                new InputElement("Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 24, 0)
            };

            // Creating the layout fails if these elements do not match the vertex shader's
            // declared inputs.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Cube/Pixel.fxo");
            // Filled by UpdateSubresource; the struct sizes are multiples of 16 bytes.
            perObjectBuffer = new Buffer(device, Utilities.SizeOf<PerObject>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            // Sized to the 208-byte PerFrame struct.
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = vertexLayout;

            // The vertex stage sees only the per-object buffer; PerFrame is bound for the pixel
            // stage alone, at slot 1.
            deviceContext.VertexShader.SetConstantBuffer(0, perObjectBuffer);
            deviceContext.VertexShader.Set(vertexShader);

            // The pixel stage reads the same per-object buffer at slot 0, so one upload per cube
            // reaches both stages.
            deviceContext.PixelShader.SetConstantBuffer(0, perObjectBuffer);
            deviceContext.PixelShader.SetConstantBuffer(1, perFrameBuffer);
            deviceContext.PixelShader.Set(pixelShader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose nulls each field after releasing it, so calling Dispose again does
            // nothing.
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref perObjectBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
