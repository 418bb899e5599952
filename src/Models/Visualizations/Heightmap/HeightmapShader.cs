/*
 * Loads the heightmap shaders and builds their input layout once, and Apply installs them with one
 * shared constant buffer. The caller fills PerFrameBuffer and binds the vertices. Dispose releases
 * the buffer and the shader objects together.
 */
using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Heightmap.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Heightmap
{
    /// <summary>
    /// Owns the heightmap vertex and pixel shaders, their input layout and the per-frame constant
    /// buffer that both stages read from slot 0.
    /// </summary>
    public class HeightmapShader : IDisposable
    {
        private readonly VertexShader vertexShader;
        private readonly PixelShader pixelShader;
        private readonly InputLayout vertexLayout;

        public Buffer PerFrameBuffer { get; }

        public HeightmapShader(Device device)
        {
            byte[] vertexShaderByteCode = Tools.ReadData("Visual-resources/Heightmap/Vertex.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);
            // The layout is checked against the vertex shader's bytecode, so the elements Vertex
            // returns must match that shader's inputs.
            vertexLayout = new InputLayout(device, vertexShaderByteCode, Vertex.GetInputElements());
            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Heightmap/Pixel.fxo");

            // Filled through UpdateSubresource; PerFrame is two matrices, 128 bytes.
            PerFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        /// <summary>
        /// Call this before each draw, because anything else drawn on the context can replace the
        /// layout, the shaders or the slot 0 buffers.
        /// </summary>
        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            // The same buffer goes to slot 0 of both stages, so both shaders must declare the same
            // layout for it.
            deviceContext.VertexShader.SetConstantBuffer(0, PerFrameBuffer);
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, PerFrameBuffer);
            deviceContext.PixelShader.Set(pixelShader);
        }

        public void Dispose()
        {
            PerFrameBuffer?.Dispose();
            pixelShader?.Dispose();
            vertexLayout?.Dispose();
            vertexShader?.Dispose();
        }
    }
}
