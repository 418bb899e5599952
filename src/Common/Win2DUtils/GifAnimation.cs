using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.Imaging;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obdera.Common.Win2DUtils
{
    /// <summary>
    /// Represents an animation loaded from a GIF.
    /// </summary>
    public class GifAnimation : IDisposable
    {
        GifFrame[] frames;
        int frameIndex = 0;
        DateTime lastFrameUpdateTime;


        #region Disposable

        // Standard implementation of IDisposable.

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // With no finalizer, only Dispose() reaches here, and it disposes every frame's
            // bitmap.
            if (disposing)
            {
                if (frames != null && frames.Length > 0)
                {
                    foreach (GifFrame frame in frames)
                        frame?.Dispose();
                }
            }
        }

        #endregion // Disposable


        /// <summary>
        /// Represents a GIF frame with a bitmap and a delay.
        /// </summary>
        class GifFrame : IDisposable
        {
            /// <summary>
            /// The image of the frame.
            /// </summary>
            public CanvasBitmap image;

            /// <summary>
            /// The delay before the next image.
            /// </summary>
            public ushort delay;

            /// <summary>
            /// Creates a new GifFrame.
            /// </summary>
            /// <param name="image">The image of the frame.</param>
            /// <param name="delay">The delay to the next image.</param>
            public GifFrame(CanvasBitmap image, ushort delay)
            {
                this.image = image;
                this.delay = delay;
            }



            #region Disposable

            // Standard implementation of IDisposable.

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            public void Dispose(bool disposing)
            {
                if (disposing)
                {
                    image?.Dispose();
                }
            }

            #endregion // Disposable
        }



        /// <summary>
        /// Loads a GIF animation from the file at the given path.
        /// </summary>
        /// <param name="fileName">The path of the file to load.</param>
        public static async Task<GifAnimation> LoadAsync(ICanvasResourceCreator device, string fileName)
        {
            GifFrame[] frames = await LoadFramesAsync(device, fileName).ConfigureAwait(false);
            // A failed load or a GIF with no frames yields null rather than an empty animation.
            if (frames == null || frames.Length == 0)
                return null;

            return new GifAnimation() { frames = frames };
        }

        /// <summary>
        /// Loads a GIF animation from the given file.
        /// </summary>
        /// <param name="file">The file object to load from.</param>
        public static async Task<GifAnimation> LoadAsync(ICanvasResourceCreator device, IStorageFile file)
        {
            GifFrame[] frames = await LoadFramesAsync(device, file).ConfigureAwait(false);
            if (frames == null || frames.Length == 0)
                return null;

            return new GifAnimation() { frames = frames };
        }


        /// <summary>
        /// Gets the current image for this gif, moving on to the next frame once the delay of the current one has passed.
        /// </summary>
        public CanvasBitmap GetCurrentImage()
        {

            if (frames != null && frames.Length > 0)
            {
                // lastFrameUpdateTime starts at its default value, so the first call always
                // advances from frame 0. A frame is shown only once more than its delay has
                // passed.
                if ((DateTime.Now - lastFrameUpdateTime).TotalMilliseconds > frames[frameIndex].delay)
                {
                    frameIndex++;
                    if (frameIndex >= frames.Length)
                        frameIndex = 0;

                    // The timer restarts on each switch, so at most one frame is advanced per
                    // call, however long it has been since the last call.
                    lastFrameUpdateTime = DateTime.Now;
                }

                // The returned bitmap belongs to this animation and is disposed with it.
                return frames[frameIndex].image;
            }

            return null;
        }

        /// <summary>
        /// Opens a GIF from the file at the given path and loads its frames, as well as 
        /// the delay for each frame.
        /// </summary>
        /// <param name="device">The device to use when loading.</param>
        /// <param name="fileName">The path of the file to load from.</param>
        static async Task<GifFrame[]> LoadFramesAsync(ICanvasResourceCreator device, string fileName)
        {
            // Any failure while opening the path, such as a missing file or denied access, yields
            // null.
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(fileName);
                return await LoadFramesAsync(device, file).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens a GIF from the specified storage file and loads it, including the delay for each frame.
        /// </summary>
        /// <param name="device">The device to use when loading.</param>
        /// <param name="file">The storage file to load.</param>
        static async Task<GifFrame[]> LoadFramesAsync(ICanvasResourceCreator device, IStorageFile file)
        {
            IRandomAccessStreamWithContentType stream = null;
            List<GifFrame> frames = new List<GifFrame>();
            try
            {
                stream = await file.OpenReadAsync();

                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.GifDecoderId, stream);

                // The logical screen size is the full picture size; a frame may be smaller and
                // placed at its left and top offsets.
                List<string> keys = new List<string>() { "/logscrdesc/Width", "/logscrdesc/Height" };
                BitmapPropertySet properties = await decoder.BitmapContainerProperties.GetPropertiesAsync(keys);
                ushort width = (ushort)properties["/logscrdesc/Width"].Value;
                ushort height = (ushort)properties["/logscrdesc/Height"].Value;

                // The combiner persists across all frames, so each frame is drawn over the
                // composite left by the ones before it. Its 96 DPI makes its units equal pixels,
                // matching the width and height.
                using (CanvasRenderTarget combiner = new CanvasRenderTarget(device, width, height, 96.0f))
                {
                    for (uint i = 0; i < decoder.FrameCount; i++)
                    {
                        BitmapFrame frame = await decoder.GetFrameAsync(i);
                        keys = new List<string>() { "/grctlext/Delay", "/imgdesc/Left", "/imgdesc/Top", "/grctlext/Disposal" };
                        BitmapPropertySet frameProperties = await frame.BitmapProperties.GetPropertiesAsync(keys);
                        ushort delay = (ushort)frameProperties["/grctlext/Delay"].Value;
                        // GIF delays are stored in hundredths of a second; multiplying by 10 gives
                        // milliseconds, so a stored value of 5 becomes 50 ms.
                        delay *= 10;
                        // A zero delay falls back to 100 ms, so the animation does not advance on
                        // every call.
                        if (delay == 0)
                            delay = 100;
                        ushort left = (ushort)frameProperties["/imgdesc/Left"].Value;
                        ushort top = (ushort)frameProperties["/imgdesc/Top"].Value;
                        byte disposal = (byte)frameProperties["/grctlext/Disposal"].Value;


                        // Bgra8 premultiplied pixels match the B8G8R8A8UIntNormalized format
                        // passed to CreateFromBytes.
                        PixelDataProvider pixels = await frame.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                        byte[] bytes = pixels.DetachPixelData();


                        using (CanvasBitmap part = CanvasBitmap.CreateFromBytes(device, bytes,
                            (int)frame.OrientedPixelWidth, (int)frame.OrientedPixelHeight, Microsoft.Graphics.Canvas.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized))
                        {
                            using (var ds = combiner.CreateDrawingSession())
                            {
                                ds.DrawImage(part, left, top);
                            }

                            // The composite is copied into a new bitmap because the combiner keeps
                            // changing and is disposed when the loop ends.
                            byte[] combinedBytes = combiner.GetPixelBytes();
                            CanvasBitmap bitmap = CanvasBitmap.CreateFromBytes(device, combinedBytes, width, height, Microsoft.Graphics.Canvas.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized);
                            frames.Add(new GifFrame(bitmap, delay));

                            // When this frame's disposal value is 2, its area is cleared to
                            // transparent once it has been shown, before the next frame is drawn.
                            if (disposal == 2)
                                using (var ds = combiner.CreateDrawingSession())
                                {
                                    ds.Blend = CanvasBlend.Copy;
                                    ds.FillRectangle(left, top, frame.OrientedPixelWidth, frame.OrientedPixelHeight, Colors.Transparent);
                                }
                        }
                    }
                }

                return frames.ToArray();
            }
            catch
            {
                // The bitmaps of the frames made before the failure are released.
                foreach (GifFrame frame in frames)
                    frame.Dispose();
                return null;
            }
            finally
            {
                // The stream is released on success and on failure alike.
                stream?.Dispose();
            }
        }
    }
}
