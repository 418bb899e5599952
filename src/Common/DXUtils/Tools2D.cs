/*
 * Loads an image file into a Direct2D bitmap for a given device context, with a path overload that
 * resolves a StorageFile and hands off to the file overload. The file overload decodes the first
 * frame through WIC, converts it to premultiplied 32-bit BGRA, copies the pixels into a buffer and
 * builds the bitmap from it. Both overloads return null instead of throwing on any failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SharpDX.Direct2D1;

namespace Obdera.Common.DXUtils
{
    /// <summary>
    /// A utility class for help for managing DX2d.
    /// </summary>
    public static class Tools2D
    {

        /// <summary>
        /// Loads the bitmap from a file path.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public static async Task<Bitmap> LoadBitmapAsync(DeviceContext context, string fileName)
        {
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(fileName);
                return await LoadBitmapAsync(context, file).ConfigureAwait(false);
            }
            catch
            {
                // A path that cannot be resolved or opened yields null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Loads the bitmap from a storage file.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="file">The file.</param>
        /// <returns></returns>
        public static async Task<Bitmap> LoadBitmapAsync(DeviceContext context, Windows.Storage.IStorageFile file)
        {
            try
            {
                using (var stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
                {
                    using (var wicFactory = new SharpDX.WIC.ImagingFactory())
                    using (var bitmapDecoder = new SharpDX.WIC.BitmapDecoder(wicFactory, stream, SharpDX.WIC.DecodeOptions.CacheOnDemand))
                    using (var converter = new SharpDX.WIC.FormatConverter(wicFactory))
                    {
                        // Only the first frame is used, so multi-frame images load as their first
                        // image; the format matches the Direct2D pixel format set below.
                        converter.Initialize(bitmapDecoder.GetFrame(0), SharpDX.WIC.PixelFormat.Format32bppPBGRA);
                        Bitmap bmp = null;
                        // Four bytes per pixel; e.g. a 100-pixel-wide image gives a 400-byte row
                        // stride and a 100x50 image a 20,000-byte buffer.
                        int stride = converter.Size.Width * 4;
                        using (var buffer = new SharpDX.DataStream(converter.Size.Height * stride, true, true))
                        {
                            converter.CopyPixels(stride, buffer);
                            var bitmapProperties = new BitmapProperties
                            {
                                PixelFormat = new PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                                                                AlphaMode.Premultiplied)
                            };

                            // With no usable context the bitmap stays null and the method returns
                            // null without throwing.
                            if (context != null && !context.IsDisposed)
                                bmp = new Bitmap(context, converter.Size, buffer, stride, bitmapProperties);
                        }
                        return bmp;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
