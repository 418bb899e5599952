/*
 * Loads the hex vertex and pixel shaders from compiled files, builds an input layout for the hex
 * vertex format, and creates two constant buffers sized to PerObject and PerFrame. Apply binds the
 * layout and both shaders, and puts the per-object buffer at slot 0 and the per-frame buffer at
 * slot 1 of both the vertex and pixel stages. Callers fill the buffers through the exposed
 * properties.
 */
using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Hex.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device2 = SharpDX.Direct3D11.Device2;

namespace Obdera.Models.Visualizations.Hex
{
    public class HexagonShader : IDisposable
    {
        private Buffer perObjectBuffer;
        public Buffer PerObjectBuffer => perObjectBuffer;

        private Buffer perFrameBuffer;
        public Buffer PerFrameBuffer => perFrameBuffer;

        private VertexShader vertexShader;
        private PixelShader pixelShader;

        private InputLayout vertexLayout;

        public HexagonShader(Device2 device)
        {
            // The same bytes feed both the shader and the input layout, because Direct3D checks
            // the layout against the vertex shader's input signature.
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Hex/Vertex.fxo");

            vertexShader = new VertexShader(device, vertexShaderByteCode);

            // Offsets follow packed float fields: position 3 floats at 0, normal 3 at 12, texcoord
            // 2 at 24, tangent 3 at 32 and binormal 3 at 44. That makes a 56-byte vertex, and the
            // bound vertex struct must store its fields in this order.
            var inputElements = new[]
            {
                new InputElement("SV_Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 24, 0),
                new InputElement("TANGENT",0, Format.R32G32B32_Float, 32, 0),
                new InputElement("BINORMAL",0, Format.R32G32B32_Float, 44, 0)
            };

            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);

            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Hex/Pixel.fxo");

            // Default usage with no CPU access means these buffers can't be mapped and are filled
            // with UpdateSubresource. Direct3D 11 also requires constant buffer sizes to be
            // multiples of 16 bytes.
            perObjectBuffer = new Buffer(device, Utilities.SizeOf<PerObject>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        // Called on every render call
        public void Apply(DeviceContext deviceContext)
        {
            // Set input assembler vertex layout
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;

            // Apply vertex shader constants
            deviceContext.VertexShader.SetConstantBuffer(0, perObjectBuffer);
            // The pixel stage gets the same two slots below, so both shaders see the same
            // per-object and per-frame data.
            deviceContext.VertexShader.SetConstantBuffer(1, perFrameBuffer);

            // Set vertex shader
            deviceContext.VertexShader.Set(vertexShader);

            // Apply pixel shader constants
            deviceContext.PixelShader.SetConstantBuffer(0, perObjectBuffer);
            deviceContext.PixelShader.SetConstantBuffer(1, perFrameBuffer);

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
            // Each call disposes a resource and nulls its field, in reverse order of creation.
            Utilities.Dispose(ref perFrameBuffer);
            Utilities.Dispose(ref perObjectBuffer);
            Utilities.Dispose(ref pixelShader);
            Utilities.Dispose(ref vertexLayout);
            Utilities.Dispose(ref vertexShader);
        }
    }
}
