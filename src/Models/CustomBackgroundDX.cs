using Obdera.Common.DXUtils;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace Obdera.Models
{
    /// <summary>
    /// Custom background of the player
    /// </summary>
    public class CustomBackgroundDX : IDisposable
    {
        readonly Settings settings;
        SharpDX.Direct2D1.DeviceContext d2dContext;
        Bitmap image;
        Image target;
        bool isDisposed;
        GifAnimation gifImage;
        readonly BackgroundRotator rotator;
        // Held while drawing and while an image is replaced, so Draw never uses a disposed one.
        readonly object drawLock = new object();

        /// <summary>
        /// Gets if a custom background is defined and available
        /// </summary>
        public bool IsActive { get { return settings.IsCustomBackground && (image != null || gifImage != null); } }

        /// <summary>
        /// Creates a new custom background
        /// </summary>
        public CustomBackgroundDX(SharpDX.Direct3D11.Device d3dDevice, Texture2D backBuffer)
        {
            settings = Settings.Current;
            // The Direct2D device is only needed to create the context; the context keeps its own
            // reference, so both wrappers can be released at once.
            using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
            using (var device = new SharpDX.Direct2D1.Device(dxgiDevice))
                d2dContext = new SharpDX.Direct2D1.DeviceContext(device, SharpDX.Direct2D1.DeviceContextOptions.None);
            UpdateResources(backBuffer);
            rotator = BackgroundRotator.Current;
            rotator.ImageChanged += Rotator_ImageChanged;
            // Loading starts only after the context and render target exist, because the image is
            // created on d2dContext.
            new Task(() => UpdateCustomBackground().ConfigureAwait(false)).Start();
            settings.CustomBackgroundChanged += Settings_CustomBackgroundChanged;
        }

        async Task UpdateCustomBackground()
        {
            if (settings.IsCustomBackground)
            {
                // Load image
                IStorageFile file = null;
                if (settings.BackgroundType == BackgroundType.Picture && !string.IsNullOrEmpty(settings.BackgroundFileName))
                {
                    try
                    {
                        file = await StorageFile.GetFileFromPathAsync(settings.BackgroundFileName);
                    }
                    catch { }
                }
                else if (settings.BackgroundType == BackgroundType.Folder)
                    file = rotator?.CurrentFile;
                if (file != null)
                {
                    if (file.Path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        // GIF image
                        var gifImage = await GifAnimation.LoadAsync(d2dContext, file).ConfigureAwait(false);
                        // The swap is made under the draw lock so that Draw on another thread
                        // never uses an animation that is already disposed.
                        lock (drawLock)
                        {
                            var oldGifImage = this.gifImage;
                            this.gifImage = null;
                            oldGifImage?.Dispose();
                            this.gifImage = gifImage;
                        }
                    }
                    else
                    {
                        lock (drawLock)
                        {
                            var gifImage = this.gifImage;
                            this.gifImage = null;
                            gifImage?.Dispose();
                        }
                    }

                    // This checks the field, not the local above: a still bitmap is loaded only
                    // when no animation ended up assigned.
                    if (gifImage == null)
                    {
                        // Normal image; the one it replaces is disposed
                        var image = await Tools2D.LoadBitmapAsync(d2dContext, file).ConfigureAwait(false);
                        lock (drawLock)
                        {
                            this.image?.Dispose();
                            this.image = image;
                        }
                    }
                    // A load can finish after Dispose has run; whatever it produced is released
                    // here so it is not kept after the object is closed.
                    if (isDisposed)
                    {
                        // Check disposing in case it got closed while loading
                        Utilities.Dispose(ref image);
                        gifImage?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the resources of the component
        /// </summary>
        /// <param name="backBuffer">Back buffer of the swap chain needed to redraw</param>
        public void UpdateResources(SharpDX.Direct3D11.Resource backBuffer)
        {
            // Must be called again whenever the swap chain's back buffer is recreated, for example
            // on resize; the old target is released first.
            Utilities.Dispose(ref target);
            // The target is the back buffer itself, at 96 DPI so one unit equals one pixel;
            // CannotDraw marks it as a render target only, not a drawing source.
            var bitmapProperties = new BitmapProperties1(new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied), 96, 96,
                BitmapOptions.Target | BitmapOptions.CannotDraw);

            using (var surface = backBuffer.QueryInterface<SharpDX.DXGI.Surface>())
            {
                target = new Bitmap1(d2dContext, surface, bitmapProperties);
                d2dContext.Target = target;
            }
        }

        /// <summary>
        /// Draws the content of the scene in Direct2D
        /// </summary>
        /// <param name="width">Visible area width to adapt the background size</param>
        /// <param name="height">Visible area height to adapt the background size</param>
        /// <param name="isDark">Specifies if it should draw a black veil in the background</param>
        public void Draw(float width, float height, bool isDark = false)
        {
            try
            {
                d2dContext.BeginDraw();

                lock (drawLock)
                {
                    // Draw content
                    gifImage?.Prepare(d2dContext);
                    var image = gifImage != null ? gifImage.GetCurrentImage() : this.image;
                    if (image != null)
                    {
                        RectangleF rect = Tools.CalculateProportionalImageRect(width, height, image.PixelSize);
                        d2dContext.DrawBitmap(image, rect, 1, BitmapInterpolationMode.Linear);
                        if (isDark)
                        {
                            // A 50% black fill over exactly the image rectangle darkens the image
                            // without covering the letterbox area around it.
                            using (var brush = new SolidColorBrush(d2dContext, new Color4(0f, 0f, 0f, 0.5f)))
                                d2dContext.FillRectangle(rect, brush);
                        }
                    }
                }

                d2dContext.EndDraw();
            }
            catch (SharpDXException ex)
            {
                // A lost device or target only skips this frame, while any other Direct2D error
                // propagates.
                if (ex.ResultCode != SharpDX.Direct2D1.ResultCode.RecreateTarget && ex.ResultCode != SharpDX.DXGI.ResultCode.DeviceRemoved && ex.ResultCode != SharpDX.DXGI.ResultCode.DeviceReset)
                    throw;
            }
        }

        /// <summary>
        /// Draws the background only if it is available
        /// </summary>
        /// <param name="width">Visible area width to adapt the background size</param>
        /// <param name="height">Visible area height to adapt the background size</param>
        /// <param name="isDark">Specifies if it should draw a black veil in the background</param>
        public void TryDraw(float width, float height, bool isDark = false)
        {
            if (IsActive)
                Draw(width, height, isDark);
        }

        /// <summary>
        /// Only picture-mode settings changes trigger a reload; folder mode follows the rotator
        /// instead.
        /// </summary>
        void Settings_CustomBackgroundChanged(object sender, EventArgs e)
        {
            if (settings.BackgroundType == BackgroundType.Picture)
                new Task(() => UpdateCustomBackground().ConfigureAwait(false)).Start();
        }

        void Rotator_ImageChanged(object sender, EventArgs e)
        {
            if (settings.BackgroundType == BackgroundType.Folder)
                new Task(() => UpdateCustomBackground().ConfigureAwait(false)).Start();
        }

        /// <summary>
        /// Releases all the resources of this object
        /// </summary>
        public void Dispose()
        {
            // Set before releasing resources so an in-flight UpdateCustomBackground disposes what
            // it loads afterwards.
            isDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the managed and unmanaged resources used by this object
        /// </summary>
        /// <param name="disposing">Specifies if managed resources should be released</param>
        protected virtual void Dispose(bool disposing)
        {
            // Device resources are released even when disposing is false; event handlers are
            // detached only on explicit disposal.
            gifImage?.Dispose();
            Utilities.Dispose(ref image);
            Utilities.Dispose(ref target);
            Utilities.Dispose(ref d2dContext);
            if (disposing)
            {
                settings.CustomBackgroundChanged -= Settings_CustomBackgroundChanged;
                rotator.ImageChanged -= Rotator_ImageChanged;
            }
        }
    }
}
