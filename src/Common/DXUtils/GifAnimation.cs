/*
 * Decodes a GIF file's frames through WIC into Direct2D bitmaps, then turns them into a looping
 * animation driven by the wall clock. LoadAsync builds the frame array, and returns null when
 * nothing could be decoded. Prepare, called once with a device context, replaces each frame's
 * bitmap with a snapshot of the accumulated canvas so that each frame is a full picture.
 * GetCurrentImage then picks the frame to show from the time that has passed, and Dispose releases
 * the frame bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Windows.Storage;
using Windows.Storage.Streams;

using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;

using DCPixelFormat = SharpDX.Direct2D1.PixelFormat;
using DCAlphaMode = SharpDX.Direct2D1.AlphaMode;
using WICPixelFormat = SharpDX.WIC.PixelFormat;

namespace Obdera.Common.DXUtils
{
    public partial class GifAnimation : IDisposable
    {
        #region 變數宣告

        /// <summary>
        /// Set only by LoadAsync, and then always to a non-empty array; a null or empty array makes
        /// GetCurrentImage return null.
        /// </summary>
        private GifFrame[] frames;

        /// <summary>
        /// Index of the frame that GetCurrentImage returns; it is kept within 0 to frames.Length -
        /// 1.
        /// </summary>
        private int frameIndex;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first GetCurrentImage call sees a huge elapsed time
        /// and moves straight from frame 0 to frame 1, or back to 0 for a single frame.
        /// </summary>
        private DateTime lastFrameUpdateTime;

        /// <summary>
        /// Set to true only after the whole composition loop finishes; if it throws, the flag stays
        /// false and a later Prepare call composes again.
        /// </summary>
        private bool isPrepared = false;

        #endregion

        #region 釋放記憶體

        /// <summary>
        /// 釋放記憶體
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 釋放記憶體
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                // When frames is null the lifted comparison is false, so nothing is touched.
                if (frames?.Length > 0)
                {
                    foreach (GifFrame frame in frames)
                    {
                        frame?.Dispose();
                    }
                }
            }
        }

        #endregion

        #region 讀取GIF影像檔

        /// <summary>
        /// 載入GIF影像檔
        /// </summary>
        /// <param name="context">裝置環境</param>
        /// <param name="fileName">影像完整路徑</param>
        /// <returns>GIF動畫</returns>
        public static async Task<GifAnimation> LoadAsync(DeviceContext context, string fileName)
        {
            GifFrame[] frames = await LoadFramesAsync(context, fileName).ConfigureAwait(false);

            // A failed load and a file with no decodable frames both give null rather than an
            // empty animation, so callers must check for null.
            return (frames != null && frames.Length > 0) ? new GifAnimation() { frames = frames } : null;
        }

        /// <summary>
        /// 載入GIF影像檔
        /// </summary>
        /// <param name="context">裝置環境</param>
        /// <param name="file">影像檔</param>
        /// <returns>GIF動畫</returns>
        public static async Task<GifAnimation> LoadAsync(DeviceContext context, IStorageFile file)
        {
            GifFrame[] frames = await LoadFramesAsync(context, file).ConfigureAwait(false);

            return (frames != null && frames.Length > 0) ? new GifAnimation() { frames = frames } : null;
        }

        #endregion

        #region 取得GIF影像

        public SharpDX.Direct2D1.Bitmap GetCurrentImage()
        {
            if (frames?.Length > 0)
            {
                // Example: the current delay is 100 ms and 120 ms have passed, so the index moves
                // one step. It moves at most one frame per call, and because the timestamp is
                // reset to now, time beyond the delay is not carried over. An elapsed time exactly
                // equal to the delay does not advance.
                if ((DateTime.Now - lastFrameUpdateTime).TotalMilliseconds > frames[frameIndex].delay)
                {
                    frameIndex++;

                    // Wrapping to 0 makes the animation loop forever.
                    if (frameIndex >= frames.Length)
                    {
                        frameIndex = 0;
                    }

                    lastFrameUpdateTime = DateTime.Now;
                }

                return frames[frameIndex].image;
            }

            return null;
        }

        #endregion

        #region 讀取GIF影像檔

        /// <summary>
        /// 讀取GIF影像檔
        /// </summary>
        /// <param name="context">裝置環境</param>
        /// <param name="fileName">影像完整路徑</param>
        /// <returns>GIF影像框列表</returns>
        private static async Task<GifFrame[]> LoadFramesAsync(DeviceContext context, string fileName)
        {
            // Any exception, such as a missing path or denied access, becomes a null result.
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(fileName);

                return await LoadFramesAsync(context, file).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 讀取GIF影像檔
        /// </summary>
        /// <param name="context">裝置環境</param>
        /// <param name="file">影像檔</param>
        /// <returns>GIF影像框列表</returns>
        private static async Task<GifFrame[]> LoadFramesAsync(DeviceContext context, IStorageFile file)
        {
            // Declared outside the try so that the catch can release the bitmaps of frames that
            // were already built.
            List<GifFrame> images = new List<GifFrame>();
            try
            {
                using (Stream stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
                {
                    using (SharpDX.WIC.ImagingFactory factory = new SharpDX.WIC.ImagingFactory())
                    {
                        // CacheOnDemand reads from the stream while frames are decoded, so the
                        // stream has to stay open for the whole loop, which the enclosing using
                        // ensures.
                        using (SharpDX.WIC.BitmapDecoder decoder = new SharpDX.WIC.BitmapDecoder(factory, stream, SharpDX.WIC.DecodeOptions.CacheOnDemand))
                        {
                            // Premultiplied BGRA matches the Format32bppPBGRA conversion below, so
                            // the copied bytes can be used without reordering.
                            BitmapProperties properties = new BitmapProperties() { PixelFormat = new DCPixelFormat(Format.B8G8R8A8_UNorm, DCAlphaMode.Premultiplied) };

                            for (int index = 0; index < decoder.FrameCount; index++)
                            {
                                using (var converter = new SharpDX.WIC.FormatConverter(factory))
                                {
                                    using SharpDX.WIC.BitmapFrameDecode frame = decoder.GetFrame(index);

                                    // The GIF delay is stored in hundredths of a second.
                                    // Multiplying by 10 gives milliseconds, so 5 becomes 50 ms. A
                                    // stored 0 becomes 100 ms.
                                    ushort delay = (ushort)frame.MetadataQueryReader.GetMetadataByName("/grctlext/Delay");

                                    delay *= 10;

                                    if (delay == 0)
                                    {
                                        delay = 100;
                                    }

                                    // The position inside the canvas; Prepare draws the frame at
                                    // this offset.
                                    ushort left = (ushort)frame.MetadataQueryReader.GetMetadataByName("/imgdesc/Left");
                                    ushort top = (ushort)frame.MetadataQueryReader.GetMetadataByName("/imgdesc/Top");

                                    // Prepare acts only on the value 2.
                                    byte disposal = (byte)frame.MetadataQueryReader.GetMetadataByName("/grctlext/Disposal");

                                    converter.Initialize(frame, WICPixelFormat.Format32bppPBGRA);

                                    // Four bytes per pixel: a frame 100 pixels wide has a 400-byte
                                    // row, and the buffer holds Height times that.
                                    int pitch = converter.Size.Width * 4;

                                    using (var dataStream = new DataStream(converter.Size.Height * pitch, true, true))
                                    {
                                        converter.CopyPixels(pitch, dataStream);

                                        // With a null or disposed context the frame is skipped
                                        // silently, so the array can be shorter than FrameCount or
                                        // empty, and an empty array makes LoadAsync return null.
                                        if (context != null && !context.IsDisposed)
                                        {
                                            SharpDX.Direct2D1.Bitmap image = new SharpDX.Direct2D1.Bitmap(context, converter.Size, dataStream, pitch, properties);

                                            images.Add(new GifFrame(image, delay, new Size2(left, top), disposal));
                                        }
                                    }
                                }
                            }

                            return images.ToArray();
                        }
                    }
                }
            }
            catch
            {
                // The bitmaps of the frames decoded before the failure are released.
                foreach (GifFrame image in images)
                {
                    image.Dispose();
                }

                return null;
            }
        }

        #endregion

        /// <summary>
        /// 重新繪製
        /// </summary>
        /// <param name="context">裝置環境</param>
        public void Prepare(DeviceContext context)
        {
            // Exceptions are swallowed, so a failed composition leaves some frames replaced and
            // others still raw.
            try
            {
                if (!isPrepared)
                {
                    if (frames?.Length > 0)
                    {
                        // The canvas size comes from the first frame's pixel size, and any part of
                        // a later frame drawn beyond it is clipped.
                        float width = frames[0].image.PixelSize.Width;
                        float height = frames[0].image.PixelSize.Height;

                        using (BitmapRenderTarget renderTarget = new BitmapRenderTarget(context, CompatibleRenderTargetOptions.None, new Size2F(width, height)))
                        {
                            BitmapProperties properties = new BitmapProperties() { PixelFormat = new DCPixelFormat(Format.B8G8R8A8_UNorm, DCAlphaMode.Premultiplied) };

                            using (SolidColorBrush solidColorBrush = new SolidColorBrush(renderTarget, Color.Black))
                            {
                                // The render target is not cleared between frames, so each frame
                                // is drawn over what earlier frames left; a frame with disposal 2
                                // has its area filled with black once it has been composed,
                                // before the next frame is drawn.
                                for (int frameIndex = 0; frameIndex < frames.Length; frameIndex++)
                                {
                                    // A frame whose bitmap is already disposed is skipped and
                                    // keeps its bitmap; the canvas is left as the earlier frames
                                    // made it.
                                    if (!frames[frameIndex].image.IsDisposed)
                                    {
                                        renderTarget.BeginDraw();

                                        // Example: offset (10, 20) with a 50x30 frame gives a
                                        // rectangle from x 10, y 20 that is 50 wide and 30 high.
                                        // It is computed before the bitmap is replaced, so the
                                        // disposal fill below covers only this frame's own area.
                                        RectangleF area = new RectangleF(frames[frameIndex].offset.Width, frames[frameIndex].offset.Height, frames[frameIndex].image.PixelSize.Width, frames[frameIndex].image.PixelSize.Height);
                                        renderTarget.DrawBitmap(frames[frameIndex].image, area, 1, BitmapInterpolationMode.NearestNeighbor);

                                        renderTarget.EndDraw();

                                        // The partial-size decoded bitmap is released and replaced
                                        // by one the size of the canvas.
                                        frames[frameIndex].image?.Dispose();

                                        frames[frameIndex].image = new SharpDX.Direct2D1.Bitmap(context, new Size2((int)width, (int)height), properties);

                                        // Copies the canvas as it stands after EndDraw, so this
                                        // frame's snapshot includes everything drawn so far.
                                        frames[frameIndex].image.CopyFromRenderTarget(renderTarget);

                                        // The area is filled with opaque black, not made
                                        // transparent.
                                        if (frames[frameIndex].disposal == 2)
                                        {
                                            renderTarget.BeginDraw();
                                            renderTarget.FillRectangle(area, solidColorBrush);
                                            renderTarget.EndDraw();
                                        }
                                    }
                                }
                            }
                        }

                        // Marking the work done keeps later calls from composing already composed
                        // bitmaps again.
                        isPrepared = true;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
