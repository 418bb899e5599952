using System.IO;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.WIC;
using Windows.ApplicationModel;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Common.DXUtils
{
    /// <summary>
    /// Loads image files into Direct3D textures through WIC.
    /// </summary>
    public static class TextureLoader
    {
        /// <summary>
        /// Decodes the first frame as premultiplied RGBA; a relative path is taken from the install
        /// folder. Throws when the file is missing or is no image.
        /// </summary>
        public static BitmapSource LoadBitmap(ImagingFactory2 factory, string filename)
        {
            using (var decoder = new BitmapDecoder(factory, Path.Combine(Package.Current.InstalledLocation.Path, filename), DecodeOptions.CacheOnDemand))
            using (var frame = decoder.GetFrame(0))
            {
                var converter = new FormatConverter(factory);
                converter.Initialize(frame, SharpDX.WIC.PixelFormat.Format32bppPRGBA);
                return converter;
            }
        }

        /// <summary>
        /// An immutable shader-resource texture with one mip level, filled from the bitmap.
        /// </summary>
        public static Texture2D CreateTexture2DFromBitmap(Device device, BitmapSource bitmapSource)
        {
            int stride = bitmapSource.Size.Width * 4;
            using (var buffer = new DataStream(bitmapSource.Size.Height * stride, true, true))
            {
                bitmapSource.CopyPixels(stride, buffer);
                return new Texture2D(device, new Texture2DDescription
                {
                    Width = bitmapSource.Size.Width,
                    Height = bitmapSource.Size.Height,
                    ArraySize = 1,
                    MipLevels = 1,
                    Format = Format.R8G8B8A8_UNorm,
                    BindFlags = BindFlags.ShaderResource,
                    Usage = ResourceUsage.Immutable,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SampleDescription = new SampleDescription(1, 0)
                }, new DataRectangle(buffer.DataPointer, stride));
            }
        }
    }
}
