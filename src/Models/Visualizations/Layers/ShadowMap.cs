/*
 * Creates a depth-only target for shadow rendering whose contents can later be sampled as a
 * texture. One typeless texture is viewed two ways: as a depth-stencil view for writing and as a
 * shader resource view for reading. ApplyAndClear binds the depth view with no color target,
 * resets depth and binds the shadow shader. After that pass, Resource exposes the result to other
 * shaders.
 */
namespace Obdera.Models.Visualizations.Layers
{ 
    using System;
    using SharpDX;
    using SharpDX.Direct3D;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    using Device = SharpDX.Direct3D11.Device;

    public class ShadowMap : IDisposable
    {
        private readonly DepthStencilView zbuffer;
        private readonly Viewport viewport;
       
        public ShaderResourceView Resource { get; }
        public ShadowMapShader Shader { get; }
      
        public ShadowMap(Device device, int width, int height)
        {          
            this.viewport = new Viewport(0, 0, width, height, 0.0f, 1.0f);

            // R24G8_Typeless lets one texture accept both the D24_UNorm_S8_UInt depth view and the
            // R24_UNorm_X8_Typeless shader view below. When sampling, the 24 depth bits can be
            // read and the 8 stencil bits are ignored.
            var description = new Texture2DDescription()
            {
                Width = width, 
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R24G8_Typeless,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None
            };

            // The texture object is released at the end of this block. Each view holds its own
            // reference to it, so the memory stays alive until the views are disposed.
            using (var texture = new Texture2D(device, description))
            {
                var dsViewDescription = new DepthStencilViewDescription
                {
                    Flags = DepthStencilViewFlags.None,
                    Format = Format.D24_UNorm_S8_UInt,
                    Dimension = DepthStencilViewDimension.Texture2D,
                    Texture2D = new DepthStencilViewDescription.Texture2DResource
                    {
                        MipSlice = 0
                    }
                };

                this.zbuffer = new DepthStencilView(device, texture, dsViewDescription);

                var simpleDescription = new ShaderResourceViewDescription
                {
                    Format = Format.R24_UNorm_X8_Typeless,
                    Dimension = ShaderResourceViewDimension.Texture2D,
                    Texture2D = new ShaderResourceViewDescription.Texture2DResource
                    {
                        MipLevels = description.MipLevels,
                        MostDetailedMip = 0,
                    }
                };

                this.Resource = new ShaderResourceView(device, texture, simpleDescription);               
            }

            this.Shader = new ShadowMapShader(device);
        }

        public void ApplyAndClear(DeviceContext deviceContext)
        {
            deviceContext.Rasterizer.SetViewport(this.viewport);
            // Binding only a depth view makes this a depth-only pass. Resource has to be unbound
            // from shader stages while this view is bound for writing.
            deviceContext.OutputMerger.SetTargets(this.zbuffer, (RenderTargetView)null);
            // Depth is cleared to 1.0, the far end of the viewport's 0 to 1 range, so with the
            // default less-than test any drawn surface passes against an empty map.
            deviceContext.ClearDepthStencilView(this.zbuffer, DepthStencilClearFlags.Depth, 1.0f, 0);
            this.Shader.Apply(deviceContext);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            this.Resource?.Dispose();
            this.zbuffer?.Dispose();
            this.Shader?.Dispose();
        }
    }
}
