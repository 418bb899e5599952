using Obdera.Common;
using Obdera.Common.Win2DUtils;
using Microsoft.Graphics.Canvas;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace Obdera.Models
{
    /// <summary>
    /// Custom background of the player
    /// </summary>
    public class CustomBackground
    {
        readonly Settings settings;
        readonly CanvasDevice device;
        CanvasBitmap image;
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
        public CustomBackground(CanvasDevice device)
        {
            settings = Settings.Current;
            this.device = device;
            rotator = BackgroundRotator.Current;
            rotator.ImageChanged += Rotator_ImageChanged;
            // Loading runs on a thread-pool task so the constructor returns at once; IsActive
            // stays false until the image arrives.
            new Task(() => UpdateCustomBackground().ConfigureAwait(false)).Start();
            settings.CustomBackgroundChanged += Settings_CustomBackgroundChanged;
        }

        /// <summary>
        /// Close the background and stop receiving events
        /// </summary>
        public void Close()
        {
            // Unsubscribing lets this instance be collected; the loaded image and animation are
            // released.
            settings.CustomBackgroundChanged -= Settings_CustomBackgroundChanged;
            rotator.ImageChanged -= Rotator_ImageChanged;
            lock (drawLock)
            {
                gifImage?.Dispose();
                gifImage = null;
                image?.Dispose();
                image = null;
            }
        }

        /// <summary>
        /// Does nothing when custom backgrounds are turned off, so the previously loaded image is
        /// kept and IsActive alone hides it.
        /// </summary>
        async Task UpdateCustomBackground()
        {
            if (settings.IsCustomBackground)
            {
                // Load image
                IStorageFile file = null;
                // A missing or unreadable file is swallowed, leaving file null, so the previous
                // background stays on screen.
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
                        var gifImage = await GifAnimation.LoadAsync(device, file).ConfigureAwait(false);
                        // The old animation is replaced and disposed under the draw lock, so
                        // that a concurrent Draw uses either the old animation before it is
                        // disposed or the new one.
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
                        // A non-GIF file replaces any animation; clearing the field first lets
                        // Draw fall back to the still image.
                        lock (drawLock)
                        {
                            var gifImage = this.gifImage;
                            this.gifImage = null;
                            gifImage?.Dispose();
                        }
                    }

                    // Here gifImage is the field, not the local declared above, so a normal image
                    // is loaded only when no GIF is held; after loading a GIF the old still image
                    // stays in place but is not drawn.
                    if (gifImage == null)
                    {
                        // Normal image; the one it replaces is disposed
                        var image = await Utilities.LoadImageFileAsync(device, file).ConfigureAwait(false);
                        lock (drawLock)
                        {
                            this.image?.Dispose();
                            this.image = image;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the background in the specified drawing session
        /// </summary>
        /// <param name="ds">Drawing session in which draw</param>
        /// <param name="width">Visible area width to adapt the background size</param>
        /// <param name="height">Visible area height to adapt the background size</param>
        public void Draw(CanvasDrawingSession ds, float width, float height)
        {
            lock (drawLock)
            {
                // An animation takes priority over the still image.
                var image = gifImage != null ? gifImage.GetCurrentImage() : this.image;
                if (image != null)
                {
                    // Scales the image to fit the visible area while keeping its aspect ratio.
                    Rect rect = Utilities.CalculateProportionalImageRect(width, height, image.Bounds);
                    ds.DrawImage(image, rect);
                }
            }
        }

        /// <summary>
        /// Draws the background in the specified drawing session only if it is available
        /// </summary>
        /// <param name="ds">Drawing session in which draw</param>
        /// <param name="width">Visible area width to adapt the background size</param>
        /// <param name="height">Visible area height to adapt the background size</param>
        public void TryDraw(CanvasDrawingSession ds, float width, float height)
        {
            if (IsActive)
                Draw(ds, width, height);
        }

        void Settings_CustomBackgroundChanged(object sender, EventArgs e)
        {
            // Only picture-mode changes reload here; folder mode reloads when the rotator reports
            // a new image.
            if (settings.BackgroundType == BackgroundType.Picture)
                new Task(() => UpdateCustomBackground().ConfigureAwait(false)).Start();
        }

        void Rotator_ImageChanged(object sender, EventArgs e)
        {
            // Rotation events are ignored unless the background comes from a folder.
            if (settings.BackgroundType == BackgroundType.Folder)
                new Task(() => UpdateCustomBackground().ConfigureAwait(false)).Start();
        }
    }
}
