/*
 * Holds the single-pass particle pipeline state, made up of a vertex shader, its input layout and
 * one pixel shader, all loaded from compiled files at construction. Apply binds the per-frame
 * constant buffer only to vertex-shader slot 0. Per-frame values therefore reach the vertex stage,
 * and this class gives the pixel shader no constant buffer.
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
    public class ParticleShader : IDisposable
    {
        private readonly VertexShader vertexShader;
        private readonly PixelShader pixelShader;
        private readonly InputLayout vertexLayout;

        public Buffer PerFrameBuffer { get; }

        public ParticleShader(Device device)
        {
            // Load precompiled vertex and pixel shaders

            var vertexShaderByteCode = Tools.ReadData("Visual-resources/Sparkles/Vertex.fxo");
            vertexShader = new VertexShader(device, vertexShaderByteCode);

            // Matches the lens flare layout of 36 bytes per vertex, so the same vertex buffers fit
            // both pipelines.
            var inputElements = new[]
            {
                new InputElement("Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0),
                new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 20, 0)
            };
            vertexLayout = new InputLayout(device, vertexShaderByteCode, inputElements);

            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Sparkles/Pixel.fxo");

            // The buffer is sized from the PerFrame struct and uses Default usage without CPU
            // access, so it is filled with UpdateSubresource rather than by mapping.
            PerFrameBuffer = new Buffer(device, Utilities.SizeOf<ConstantBuffers.PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            // Prepare the whole pipeline for rendering
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            deviceContext.VertexShader.SetConstantBuffer(0, PerFrameBuffer);
            deviceContext.VertexShader.Set(vertexShader);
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
