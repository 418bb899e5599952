/*
 * Sets up the pillar rendering pipeline: compiled vertex and pixel shaders, an input layout for a
 * 24-byte position-plus-normal vertex, and two constant buffers. Apply binds the per-object buffer
 * to slot 0 of both stages and the per-frame buffer only to slot 1 of the pixel stage. Both
 * buffers use Default usage without CPU access, so callers fill them through the exposed
 * properties, not by mapping. Dispose releases everything and clears the fields.
 */
using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Pillars.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using Device2 = SharpDX.Direct3D11.Device2;

namespace Obdera.Models.Visualizations.Pillars
{
    public class CylinderShader : IDisposable
    {
        private Buffer perObjectBuffer;
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private InputLayout vertexLayout;
        private PixelShader pixelShader;


        public Buffer PerObjectBuffer { get { return perObjectBuffer; } }

        public Buffer PerFrameBuffer { get { return perFrameBuffer; } }

        public CylinderShader(Device2 device)
        {
            var vertexByte = Tools.ReadData("Visual-resources/Pillars/Vertex.fxo");
            vertexShader = new VertexShader(device, vertexByte);

            // Input layout from Vertex shader signature
            var vertexDesc = new[]
            {
                new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0) 
            };

            // The layout is validated against the vertex shader bytecode, so its element names and
            // formats must match the shader's input signature.
            vertexLayout = new InputLayout(device, vertexByte, vertexDesc);

            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Pillars/CubeMapPixel.fxo");

            perObjectBuffer = new Buffer(device, Utilities.SizeOf<PerObject>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            // Setup the pipeline
            deviceContext.InputAssembler.InputLayout = vertexLayout;

            // The vertex stage sees only per-object data. The per-frame data is bound only to
            // pixel-shader slot 1, so the shaders must declare their registers in the same order.
            deviceContext.VertexShader.SetConstantBuffer(0, perObjectBuffer);
            deviceContext.VertexShader.Set(vertexShader);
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
            // Utilities.Dispose disposes each non-null field and sets it to null, so a second
            // Dispose call does nothing.
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref perObjectBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
