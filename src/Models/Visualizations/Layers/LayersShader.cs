/*
 * Loads the layer vertex and pixel shaders from compiled files, builds an input layout matching
 * the Vertex type, and allocates one PerFrame constant buffer. Apply then binds all of them to a
 * device context before drawing. The same constant buffer feeds both shader stages, and Dispose
 * releases everything the constructor created.
 */
namespace Obdera.Models.Visualizations.Layers
{
    using System;
    using Common.DXUtils;
    using ConstantBuffers;
    using SharpDX;
    using SharpDX.Direct3D11;
    using Buffer = SharpDX.Direct3D11.Buffer;

    public class LayersShader : IDisposable
    {
        public Buffer PerFrameBuffer { get; }
        private readonly VertexShader vertexShader;
        private readonly PixelShader pixelShader;
        private readonly InputLayout vertexLayout;

        public LayersShader(Device device)
        {
            // The vertex bytecode is kept in a variable because Direct3D checks an input layout
            // against the vertex shader's input signature, so both objects are built from the same
            // bytes.
            var sceneBytes = Tools.ReadData("Visual-resources/Layers/Vertex.fxo");
            this.vertexShader = new VertexShader(device, sceneBytes);           
            this.vertexLayout = new InputLayout(device, sceneBytes, Vertex.GetInputElements());
            this.pixelShader = Tools.LoadPixelShader(device, "Visual-resources/Layers/Pixel.fxo");

            // Default usage with no CPU access means this buffer cannot be mapped, so its contents
            // have to be written with UpdateSubresource before drawing.
            this.PerFrameBuffer = new Buffer(
                device, 
                Utilities.SizeOf<PerFrame>(), 
                ResourceUsage.Default,
                BindFlags.ConstantBuffer,
                CpuAccessFlags.None,
                ResourceOptionFlags.None, 
                0);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.InputLayout = this.vertexLayout;
            // Both stages read the buffer from slot 0, so the vertex and pixel code see the same
            // per-frame data in register b0.
            deviceContext.VertexShader.SetConstantBuffer(0, this.PerFrameBuffer);          
            deviceContext.VertexShader.Set(this.vertexShader);
            deviceContext.PixelShader.SetConstantBuffer(0, this.PerFrameBuffer);                     
            deviceContext.PixelShader.Set(this.pixelShader);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            this.PerFrameBuffer?.Dispose();
            this.pixelShader?.Dispose();
            this.vertexLayout?.Dispose();
            this.vertexShader?.Dispose();
        }
    }
}
