/*
 * Builds and owns the Direct3D 11 state for drawing the tunnel: a vertex shader and pixel shader
 * loaded from compiled files, an input layout checked against the vertex shader's bytecode, and
 * two constant buffers sized from the PerObject and PerFrame structs. The constructor creates all
 * of it for a device, and Apply binds it before TunnelMesh.Render draws. The buffers use Default
 * usage with no CPU access, so callers must write them with a copy such as UpdateSubresource
 * rather than by mapping. Dispose releases everything.
 */
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Tunnel.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Tunnel
{
    public class TunnelShader : IDisposable
    {
        #region [P] Properties

        private Buffer perObjectBuffer;
        private Buffer perFrameBuffer;
        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private InputLayout vertexLayout;

        public Buffer PerObjectBuffer
        {
            get { return this.perObjectBuffer; }
        }

        public Buffer PerFrameBuffer
        {
            get { return this.perFrameBuffer; }
        }

        #endregion

        public TunnelShader(Device2 device)
        {
            // The bytecode is needed twice, for the vertex shader and for validating the input
            // layout.
            var vertexByteCode = Tools.ReadData("Visual-resources/Tunnel/Vertex.fxo");
            this.vertexShader = new VertexShader(device, vertexByteCode);

            // Describes one 20-byte vertex: position (12 bytes at 0) then texture coordinate (8 at
            // 12), matching the position-and-texcoord vertices that TunnelMesh writes.
            var layout = new[]
            {
                new InputElement
                {
                    // Must match the input semantic the tunnel vertex shader declares, or
                    // InputLayout creation fails.
                    SemanticName = "POSITION",
                    SemanticIndex = 0,
                    Format = Format.R32G32B32_Float,
                    Slot = 0,
                    AlignedByteOffset = 0,
                    Classification = InputClassification.PerVertexData,
                    InstanceDataStepRate = 0,
                },
                new InputElement
                {
                    SemanticName = "TEXCOORD",
                    SemanticIndex = 0,
                    Format = Format.R32G32_Float,
                    Slot = 0,
                    AlignedByteOffset = 12,
                    Classification = InputClassification.PerVertexData,
                    InstanceDataStepRate = 0,
                },
            };
            this.vertexLayout = new InputLayout(device, vertexByteCode, layout);

            this.pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Tunnel/Pixel.fxo");

            // Constant buffer sizes must be multiples of 16 bytes, so PerObject and PerFrame must
            // be laid out to such sizes.
            this.perObjectBuffer = new Buffer(device, Utilities.SizeOf<PerObject>(), ResourceUsage.Default,
                BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

            this.perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default,
                BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        /// <summary>
        /// The per-object buffer is bound to both stages at register b0, while the per-frame buffer
        /// goes only to the pixel stage at b1.
        /// </summary>
        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;

            deviceContext.VertexShader.SetConstantBuffer(0, this.perObjectBuffer);
            deviceContext.VertexShader.Set(this.vertexShader);

            deviceContext.PixelShader.SetConstantBuffer(0, this.perObjectBuffer);
            deviceContext.PixelShader.SetConstantBuffer(1, this.perFrameBuffer);

            deviceContext.PixelShader.Set(this.pixelShader);
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Utilities.Dispose nulls each field after releasing it, so repeated disposal is harmless.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref this.perFrameBuffer);
            Utilities.Dispose(ref this.perObjectBuffer);

            Utilities.Dispose(ref this.pixelShader);

            Utilities.Dispose(ref this.vertexLayout);
            Utilities.Dispose(ref this.vertexShader);
        }

        #endregion
    }
}
