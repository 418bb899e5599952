/*
 * Loads the blob's compiled vertex and pixel shaders, builds the matching vertex input layout and
 * two constant buffers, and binds them to a device context for drawing. The constructor creates
 * every resource on one device, Apply sets them on a context before a draw, and Dispose releases
 * them. Callers fill the two buffers through the exposed properties.
 */
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Blob.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device2 = SharpDX.Direct3D11.Device2;

namespace Obdera.Models.Visualizations.Blob
{
    public class BlobShader : IDisposable
    {
        private Buffer perObjectBuffer;
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private InputLayout vertexLayout;

        public Buffer PerObjectBuffer
        {
            get
            {
                return perObjectBuffer;
            }
        }

        public Buffer PerFrameBuffer
        {
            get
            {
                return perFrameBuffer;
            }
        }

        public BlobShader(Device2 device)
        {
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Blob/Vertex.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);
            // Each vertex is two float3 values from input slot 0: position at byte offset 0 and
            // normal at offset 12 (3 × 4 bytes), so a vertex spans 24 bytes.
            var inputElements = new[]
            {
                new InputElement("Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 3 * (sizeof(float)), 0)
            };

            // The layout is checked against the vertex shader's input signature, which is why the
            // same bytecode is passed here.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Blob/Pixel.fxo");
            // The buffer is sized from the PerObject struct. Default usage with no CPU access
            // means it cannot be mapped and must be filled by a GPU-side update instead.
            perObjectBuffer = new Buffer(device, Utilities.SizeOf<PerObject>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            // Setup the input assembler.

            deviceContext.InputAssembler.InputLayout = vertexLayout;

            // Setup the vertex shader

            deviceContext.VertexShader.SetConstantBuffer(0, perObjectBuffer);
            deviceContext.VertexShader.Set(vertexShader);

            // Setup the pixel shader

            deviceContext.PixelShader.SetConstantBuffer(0, perObjectBuffer);
            // The pixel shader reads per-object data at slot 0 and per-frame data at slot 1. The
            // vertex shader is bound only to the per-object buffer.
            deviceContext.PixelShader.SetConstantBuffer(1, perFrameBuffer);
            deviceContext.PixelShader.Set(pixelShader);
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose nulls each field after releasing it, so calling Dispose twice does
            // no harm.
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref perObjectBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }

        #endregion
    }
}
