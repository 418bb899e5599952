using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Bubbles
{
    /// <summary>
    /// Depth-only render target of the shadow pass; the depth it holds is read through Resource.
    /// </summary>
    public class ShadowMap : IDisposable
    {
        private DepthStencilView zbuffer;
        private readonly Viewport viewport;

        public ShaderResourceView Resource { get; private set; }
        public ShadowMapShader Shader { get; private set; }

        public ShadowMap(Device device, int width, int height)
        {
            viewport = new Viewport(0, 0, width, height, 0.0f, 1.0f);

            // Typeless, so the texture can be both the depth target and a shader input.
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

            using (var texture = new Texture2D(device, description))
            {
                zbuffer = new DepthStencilView(device, texture, new DepthStencilViewDescription
                {
                    Flags = DepthStencilViewFlags.None,
                    Format = Format.D24_UNorm_S8_UInt,
                    Dimension = DepthStencilViewDimension.Texture2D,
                    Texture2D = new DepthStencilViewDescription.Texture2DResource { MipSlice = 0 }
                });

                Resource = new ShaderResourceView(device, texture, new ShaderResourceViewDescription
                {
                    Format = Format.R24_UNorm_X8_Typeless,
                    Dimension = ShaderResourceViewDimension.Texture2D,
                    Texture2D = new ShaderResourceViewDescription.Texture2DResource { MipLevels = 1, MostDetailedMip = 0 }
                });
            }

            Shader = new ShadowMapShader(device);
        }

        /// <summary>
        /// Binds the depth target alone with its viewport, clears it and applies the shadow
        /// shader. Resource must not be bound for reading until the targets change.
        /// </summary>
        public void ApplyAndClear(DeviceContext deviceContext)
        {
            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetTargets(zbuffer, (RenderTargetView)null);
            deviceContext.ClearDepthStencilView(zbuffer, DepthStencilClearFlags.Depth, 1.0f, 0);
            Shader.Apply(deviceContext);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Resource?.Dispose();
            zbuffer?.Dispose();
            Shader?.Dispose();
        }
    }
}
