/*
 * Loads the ripple vertex and pixel shaders, builds the input layout from
 * Vertex.GetInputElements(), and creates one constant buffer sized to PerFrame. Apply binds the
 * layout and the shaders and puts that one buffer at slot 0 of both the vertex and pixel stages.
 * It sets no topology, vertex buffer or index buffer; RenderMesh.Apply binds those for Vertex
 * data.
 */
using System;
using System.Numerics;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Ripple.ConstantBuffers;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Ripple
{
    public class RippleShader : IDisposable
    {
        private readonly VertexShader vertexShader;
        private readonly PixelShader pixelShader;

        private readonly InputLayout vertexLayout;

        public Buffer PerFrameBuffer { get; }
        
        public RippleShader(Device device)
        {
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Ripple/Vertex.fxo");

            vertexShader = new VertexShader(device, vertexShaderByteCode);
            // The layout is built from the vertex shader's bytecode, so Vertex.GetInputElements()
            // must agree with that shader's input signature or creation fails.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, Vertex.GetInputElements());
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Ripple/Pixel.fxo");
            
            // Default usage with no CPU access, so the buffer is filled through UpdateSubresource
            // rather than Map. Its size must be a multiple of 16 bytes.
            PerFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        // Called on every render call
        public void Apply(DeviceContext deviceContext)
        {
            // Set input assembler vertex layout
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;

            // Apply vertex shader constants
            deviceContext.VertexShader.SetConstantBuffer(0, PerFrameBuffer);

            // Set vertex shader
            deviceContext.VertexShader.Set(vertexShader);

            // Apply pixel shader constants
            deviceContext.PixelShader.SetConstantBuffer(0, PerFrameBuffer);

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
            PerFrameBuffer?.Dispose();
            pixelShader?.Dispose();
            vertexLayout?.Dispose();
            vertexShader?.Dispose();
        }
    }
}
