using Obdera.Common.DXUtils;
using SharpDX.Direct3D11;
using System;
using SharpDX;
using SharpDX.DXGI;

namespace Obdera.Models.DX.Skybox
{
    public class SkyboxShader : IDisposable
    {
        #region Constant Buffers

        /// <summary>
        /// Sized from SkyboxPerObject. Direct3D 11 rejects a constant buffer whose size is not a
        /// multiple of 16 bytes.
        /// </summary>
        private SharpDX.Direct3D11.Buffer perObjectBuffer;

        #endregion

        //Shaders 
        VertexShader vertexShader;
        PixelShader pixelShader;
        InputLayout vertexLayout;

        /// <summary>
        /// Created with default usage and no CPU access, so callers must fill it through
        /// UpdateSubresource. Apply binds it only to vertex shader slot 0.
        /// </summary>
        public SharpDX.Direct3D11.Buffer PerObjectBuffer
        {
            get { return this.perObjectBuffer; }
        }

        /// <summary>
        /// Creates a new Skybox Shader
        /// </summary>
        /// <param name="device">The DirectX 11 device</param>
        public SkyboxShader(SharpDX.Direct3D11.Device device)
        {
            //Load the Vertex shader
            var vertexShaderByteCode = Tools.ReadData("Shaders/Skybox/Vertex.fxo");
            // The same byte code is reused below so the input layout is validated against this
            // shader's input signature.
            this.vertexShader = new VertexShader(device, vertexShaderByteCode);

            //Setup the vertex input signature
            var elems = new[] { new InputElement("POSITION", 
                                                0, Format.R32G32B32_Float, 
                                                0, 0 ) };

            //Use the vertex byte array and input signature to construct a layout
            this.vertexLayout = new InputLayout(device, vertexShaderByteCode, elems);

            //Create the Pixel shader
            this.pixelShader = Tools.LoadPixelShader(device, "Shaders/Skybox/Pixel.fxo");

            //Create constant buffers
            this.perObjectBuffer = new SharpDX.Direct3D11.Buffer(device, Utilities.SizeOf<SkyboxPerObject>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        /// <summary>
        /// Applies the skybox shader to the pipeline
        /// </summary>
        /// <param name="deviceContext">The DirectX 11 context</param>
        public void Apply(DeviceContext deviceContext)
        {
            //Set the vertex layout
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;

            //Apply per-object changes to the vertex shader then
            //Set the vertex and pixel shader
            deviceContext.VertexShader.SetConstantBuffer(0, this.perObjectBuffer);
            // No vertex buffer or topology is set here, so the caller must bind them before
            // drawing.
            deviceContext.VertexShader.Set(this.vertexShader);
            deviceContext.PixelShader.Set(this.pixelShader);
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose nulls each field after disposing it, so a second Dispose call
            // releases nothing twice.
            Utilities.Dispose(ref this.perObjectBuffer);
            Utilities.Dispose(ref this.pixelShader);
            Utilities.Dispose(ref this.vertexLayout);
            Utilities.Dispose(ref this.vertexShader);
        }

        #endregion
    }
}
