/*
 * Loads the compiled orbit vertex and pixel shaders from disk and builds an input layout for a
 * 44-byte vertex: position, normal, texture coordinate, two packed colours and a point size. It
 * also creates one constant buffer sized for PerFrame. Apply binds the layout, both shaders and
 * that single buffer, which both stages read at slot 0. Because the buffer uses Default usage with
 * no CPU access, it cannot be mapped, so its contents are written from outside this class through
 * PerFrameBuffer.
 */
using System;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Bubbles.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;

namespace Obdera.Models.Visualizations.Orbits
{
    public class OrbitsShader : IDisposable
    {
        private readonly VertexShader vertexShader;
        private readonly PixelShader pixelShader;
        private readonly InputLayout vertexLayout;
        public Buffer PerFrameBuffer { get; }

        public OrbitsShader(Device device)
        {
            // The same bytecode feeds both the shader and the InputLayout, because Direct3D checks
            // the layout against the shader's input signature.
            var vertexByte = Tools.ReadData("Visual-resources/Orbits/Vertex.fxo");

            // Create shaders
            vertexShader = new VertexShader(device, vertexByte);

            // Layout from VertexShader input signature
            var vertexDesc = new[]
            {
                new InputElement("Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 24, 0),
                new InputElement("COLOR", 0, Format.R8G8B8A8_UNorm, 32, 0), // First inner
                new InputElement("COLOR", 1, Format.R8G8B8A8_UNorm, 36, 0), // Second outer
                new InputElement("PSIZE", 0, Format.R32_Float, 40, 0),
            };

            // The offsets 0, 12, 24, 32, 36 and 40 plus the final 4-byte float give a 44-byte
            // stride, the same size RenderMesh uses for its vertex buffer.
            vertexLayout = new InputLayout(device, vertexByte, vertexDesc);

            pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Orbits/Pixel.fxo");
            PerFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            // Setup the pipeline
            deviceContext.InputAssembler.InputLayout = vertexLayout;
            // Both stages read the one per-frame buffer from slot 0.
            deviceContext.VertexShader.SetConstantBuffer(0, PerFrameBuffer);
            deviceContext.VertexShader.Set(vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, PerFrameBuffer);
            deviceContext.PixelShader.Set(pixelShader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }

        /// <summary>
        /// The disposing flag is ignored, and resources are released in the reverse of their
        /// creation order.
        /// </summary>
        private void Dispose(bool disposing)
        {
            PerFrameBuffer?.Dispose();
            pixelShader?.Dispose();
            vertexLayout?.Dispose();
            vertexShader?.Dispose();
        }
    }
}
