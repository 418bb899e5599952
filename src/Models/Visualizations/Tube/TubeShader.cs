/*
 * Builds and owns the Direct3D 11 state for drawing tubes: a vertex shader and pixel shader loaded
 * from compiled files, an input layout checked against the vertex shader's bytecode, and three
 * constant buffers sized from the PerObject, PerFrame and PerMaterial structs. The constructor
 * creates all of it once for a device, and Apply binds it to a device context before the tube
 * geometry is drawn. Callers fill the buffers through the read-only properties. The buffers have
 * Default usage and no CPU access, so they cannot be mapped and must be written with a copy such
 * as UpdateSubresource. Dispose releases every resource.
 */
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Tube.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Tube
{
    public class TubeShader : IDisposable
    {
        #region [P] Properties

        /// <summary>
        /// Constant buffers owned by this object; Apply binds them to shader registers b0, b1 and
        /// b2 in this order.
        /// </summary>
        private Buffer perObjectBuffer;
        private Buffer perFrameBuffer;
        private Buffer perMaterialBuffer;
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

        public Buffer PerMaterialBuffer
        {
            get { return this.perMaterialBuffer; }
        }

        #endregion

        public TubeShader(Device2 device)
        {
            // The bytecode is kept in a local because both the vertex shader and the input layout
            // are created from it.
            var vertexByteCode = Tools.ReadData("Visual-resources/Tube/Vertex.fxo");
            this.vertexShader = new VertexShader(device, vertexByteCode);

            // Describes one interleaved 36-byte vertex in slot 0: position (12 bytes at 0), normal
            // (12 at 12), color packed as four bytes (4 at 24) and texture coordinate (8 at 28);
            // the vertex data bound for drawing must use this exact order and stride.
            var layout = new[]
            {
                new InputElement
                {
                    // Each semantic name must match an input in the vertex shader's signature, or
                    // creating the InputLayout below fails.
                    SemanticName = "SV_Position",
                    SemanticIndex = 0,
                    Format = Format.R32G32B32_Float,
                    Slot = 0,
                    AlignedByteOffset = 0,
                    Classification = InputClassification.PerVertexData,
                    InstanceDataStepRate = 0,
                },
                new InputElement
                {
                    SemanticName = "NORMAL",
                    SemanticIndex = 0,
                    Format = Format.R32G32B32_Float,
                    Slot = 0,
                    AlignedByteOffset = 12,
                    Classification = InputClassification.PerVertexData,
                    InstanceDataStepRate = 0,
                },
                new InputElement
                {
                    SemanticName = "COLOR",
                    SemanticIndex = 0, 
                    Format = Format.R8G8B8A8_UNorm,
                    Slot = 0,
                    AlignedByteOffset = 24,
                    Classification = InputClassification.PerVertexData, 
                    InstanceDataStepRate = 0,
                },
                new InputElement
                {
                    SemanticName = "TEXCOORD", 
                    SemanticIndex = 0,
                    Format = Format.R32G32_Float,
                    Slot = 0,
                    AlignedByteOffset = 28,
                    Classification = InputClassification.PerVertexData,
                    InstanceDataStepRate = 0,
                },
            };
            // Creating the layout from the same bytecode lets Direct3D validate these elements
            // against the shader's declared inputs.
            this.vertexLayout = new InputLayout(device, vertexByteCode, layout);

            this.pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Tube/Pixel.fxo");

            // Direct3D 11 requires a constant buffer's size to be a multiple of 16 bytes, so
            // PerObject, PerFrame and PerMaterial must be laid out to such sizes.
            this.perObjectBuffer = new Buffer(device, Utilities.SizeOf<PerObject>(), ResourceUsage.Default,
                BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

            this.perFrameBuffer = new Buffer(device, Utilities.SizeOf<PerFrame>(), ResourceUsage.Default,
                BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

            this.perMaterialBuffer = new Buffer(device, Utilities.SizeOf<PerMaterial>(), ResourceUsage.Default,
                BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        /// <summary>
        /// Slot numbers here must match the register(bN) declarations in the compiled shaders; the
        /// per-object buffer goes only to the vertex stage, while per-frame and per-material go to
        /// both stages.
        /// </summary>
        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;

            deviceContext.VertexShader.SetConstantBuffer(0, this.perObjectBuffer);
            deviceContext.VertexShader.SetConstantBuffer(1, this.perFrameBuffer);
            deviceContext.VertexShader.SetConstantBuffer(2, this.perMaterialBuffer);
            deviceContext.VertexShader.Set(this.vertexShader);

            deviceContext.PixelShader.SetConstantBuffer(1, this.perFrameBuffer);
            deviceContext.PixelShader.SetConstantBuffer(2, this.perMaterialBuffer);
            deviceContext.PixelShader.Set(this.pixelShader);
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources roughly in reverse order of creation; Utilities.Dispose sets each
        /// field to null, so a second call does nothing, but Apply after disposal would bind nulls.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref this.perMaterialBuffer);
            Utilities.Dispose(ref this.perFrameBuffer);
            Utilities.Dispose(ref this.perObjectBuffer);

            Utilities.Dispose(ref this.pixelShader);

            Utilities.Dispose(ref this.vertexLayout);
            Utilities.Dispose(ref this.vertexShader);
        }

        #endregion
    }
}
