/*
 * Wraps one off-screen color texture with a render target view, a shader resource view and a
 * matching 16-bit depth buffer. Apply binds the color and depth views with a viewport covering the
 * whole texture, Clear resets depth and color, and Resource lets a later pass sample what was
 * drawn. Dispose releases the three views.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.DX
{
    public class SharpRenderTarget : IDisposable
    {
        private RenderTargetView target;
        private ShaderResourceView resource;
        private DepthStencilView zbuffer;

        public int Width { get; }
        public int Height { get; }
        public RenderTargetView Target { get { return target; } }
        public ShaderResourceView Resource { get { return resource; } }
        public DepthStencilView Zbuffer { get { return zbuffer; } }

        /// <summary>
        /// Uses 32-bit BGRA color when no format is given.
        /// </summary>
        public SharpRenderTarget(Device device, int width, int height)
            : this(device, width, height, Format.B8G8R8A8_UNorm)
        {
        }

        public SharpRenderTarget(Device device, int width, int height, Format format)
        {
            this.Height = height;
            this.Width = width;
            // If either size is non-positive both become 1, so a request of 0 x 300 gives a 1 x 1
            // target, and Width and Height then report the clamped size.
            if (Width <= 0 || Height <= 0)
            {
                Width = 1;
                Height = 1;
            }

            Texture2DDescription desc = new Texture2DDescription()
            {
                Format = format,
                Width = Width,
                Height = Height,
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
            };

            // Views created without a description cover the whole texture in its own format; they
            // keep the resource alive after the wrapper is released.
            using (Texture2D texture = new Texture2D(device, desc))
            {
                target = new RenderTargetView(device, texture);
                resource = new ShaderResourceView(device, texture);
            }

            // The depth texture uses the clamped width and height so it matches the color texture,
            // which binding both together requires.
            var zbufferTextureDesc = new Texture2DDescription()
            {
                Format = Format.D16_UNorm,
                ArraySize = 1,
                MipLevels = 1,
                Width = Width,
                Height = Height,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None
            };

            using (var depthBuffer = new Texture2D(device, zbufferTextureDesc))
            {
                zbuffer = new DepthStencilView(device, depthBuffer);
            }
        }

        public void Apply(DeviceContext deviceContext)
        {
            // The viewport is built from the clamped size, so drawing always fills the whole
            // texture.
            deviceContext.Rasterizer.SetViewport(new Viewport(0, 0, Width, Height));
            deviceContext.OutputMerger.SetTargets(zbuffer, target);
        }

        public void Clear(DeviceContext deviceContext, Color4 color)
        {
            // Depth is reset to 1.0, the far value, before the color is cleared.
            deviceContext.ClearDepthStencilView(zbuffer, DepthStencilClearFlags.Depth, 1.0f, 0);
            deviceContext.ClearRenderTargetView(target, color);
        }

        public void Dispose()
        {
            // Utilities.Dispose releases each view and sets the field to null, so calling Dispose
            // again does nothing.
            Utilities.Dispose(ref zbuffer);
            Utilities.Dispose(ref target);
            Utilities.Dispose(ref resource);
        }
    }
}
