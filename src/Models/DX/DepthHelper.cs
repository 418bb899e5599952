/*
 * Creates a depth-stencil view sized to a given texture, with the multisampling and view type
 * matched to the swap chain's sample description.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.DX
{
    public static class DepthHelper
    {
        public static DepthStencilView CreateDepthStencilView(Device device, SwapChainDescription swapChainDesc, Texture2DDescription textureDesc)
        {
            // A sample count above 1 or any quality above 0 counts as multisampled; for example a
            // count of 4 selects Texture2DMultisampled, while count 1 with quality 0 selects a
            // plain Texture2D view.
            var depthStencilDesc = new DepthStencilViewDescription()
            {
                Dimension =
                    (swapChainDesc.SampleDescription.Count > 1 ||
                    swapChainDesc.SampleDescription.Quality > 0) ?
                    DepthStencilViewDimension.Texture2DMultisampled :
                    DepthStencilViewDimension.Texture2D
            };

            // The depth texture copies the swap chain's sample description, so it matches the view
            // type chosen above; width and height come from the supplied texture, with 24-bit
            // depth and 8-bit stencil.
            var depthStencilTextureDesc = new Texture2DDescription()
            {
                Format = Format.D24_UNorm_S8_UInt,
                ArraySize = 1,
                MipLevels = 1,
                Width = textureDesc.Width,
                Height = textureDesc.Height,
                SampleDescription = swapChainDesc.SampleDescription,
                BindFlags = BindFlags.DepthStencil,
            };

            // The texture wrapper is released after the view is made; the returned view keeps its
            // own reference to it.
            using (var depthBuffer = new Texture2D(device, depthStencilTextureDesc))
            {
                return new DepthStencilView(device, depthBuffer, depthStencilDesc);
            }
        }
    }
}
