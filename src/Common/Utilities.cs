/*
 * Gathers static helpers for resource strings, Win2D text measuring and image loading, shader
 * argument packing, hex color parsing, random numbers and image fitting math. The methods stand
 * alone, except that GetResourceStringOrDefault builds on GetResourceString, the two image loaders
 * share one pattern, and RandomBetween and ShuffleArray draw from one shared Random instance.
 */
using System;
using Windows.UI;
using System.IO;
using System.Linq;
using System.Numerics;
using Windows.UI.Xaml;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.UI.ViewManagement;
using System.Threading.Tasks;
using System.Reflection;
using Windows.Storage;

namespace Obdera.Common
{
    public static class Utilities
    {
        /// <summary>
        /// Null or empty keys come back unchanged, without creating a loader.
        /// </summary>
        public static string GetResourceString(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return resource;
            return (new Windows.ApplicationModel.Resources.ResourceLoader()).GetString(resource);
        }

        /// <summary>
        /// When lookup yields nothing, the key itself is returned, so an unknown key still shows
        /// readable text.
        /// </summary>
        public static string GetResourceStringOrDefault(this string resource)
        {
            var output = GetResourceString(resource);
            return string.IsNullOrEmpty(output) ? resource : output;
        }

        public static double CalculateTextLineWidth(string text, int fontSize, string fontFamily, int padding)
        {
            if (text == null || fontFamily == null || fontSize <= 0) return padding;

            var device = CanvasDevice.GetSharedDevice();
            // The 1x1 image source at 96 DPI exists only to supply a drawing session, which the
            // text layout uses as its resource creator.
            var source = new CanvasImageSource(device, 1, 1, 96);
            using (var drawingSession = source.CreateDrawingSession(Colors.Black))
            using (var textFormat = new Microsoft.Graphics.Canvas.Text.CanvasTextFormat())
            {
                textFormat.FontSize = fontSize;
                // No wrapping with a zero-size layout keeps the text on one line, so DrawBounds
                // gives its full ink width.
                textFormat.WordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap;
                textFormat.FontFamily = fontFamily;
                using (var textLayout = new Microsoft.Graphics.Canvas.Text.CanvasTextLayout(drawingSession, text, textFormat, 0.0f, 0.0f))
                {
                    var textBounds = textLayout.DrawBounds;
                    return textBounds.Width + padding;
                }
            }
        }

        public static object GetVector2ForShader(float x, float y)
        {
            return (Microsoft.Graphics.Canvas.Numerics.Vector2)new Vector2(x, y);
        }

        public static object GetColorForShader(this Color color)
        {
            // Each byte is scaled to 0..1 and alpha is dropped, so R=255 becomes 1.0 and R=51
            // becomes 0.2.
            return (Microsoft.Graphics.Canvas.Numerics.Vector3)new Vector3(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f);
        }

        public static Visibility InverseVisibility(Visibility value)
        {
            return value == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Expects the form #AARRGGBB: the first character is skipped and each following pair is
        /// read as hex, so #FF102030 gives alpha 255, red 16, green 32 and blue 48.
        /// </summary>
        public static Color GetColorFromString(string colorHex)
        {
            byte a = Convert.ToByte(colorHex.Substring(1, 2), 16);
            byte r = Convert.ToByte(colorHex.Substring(3, 2), 16);
            byte g = Convert.ToByte(colorHex.Substring(5, 2), 16);
            byte b = Convert.ToByte(colorHex.Substring(7, 2), 16);
            return Color.FromArgb(a, r, g, b);
        }

        public static float RandomBetween(float min, float max)
        {
            // NextDouble lies in [0, 1), so the result lies in [min, max); with min 2, max 6 and a
            // draw of 0.5, it returns 4.
            return min + (float)Random.NextDouble() * (max - min);
        }

        public static void SetPreferredMinWindowSize(double width, double height)
        {
            var view = ApplicationView.GetForCurrentView();
            // The method is found by reflection and called only when the current view exposes it;
            // otherwise nothing happens.
            var method = view.GetType().GetRuntimeMethod("SetPreferredMinSize", new Type[] { typeof(Windows.Foundation.Size) });
            if (method != null) method.Invoke(view, new object[] { new Windows.Foundation.Size(width, height) });
        }

        public static DevicePlatform GetPlatform()
        {
            return DevicePlatform.Phone;
        }

        public static Color AlphaColor(Color color, byte alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        public static async Task<CanvasBitmap> LoadImageFileAsync(ICanvasResourceCreator device, string fileName)
        {
            // Any failure, from a missing file to an undecodable image, yields null instead of an
            // exception, so callers must check for null.
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(fileName);
                using (var stream = await file.OpenReadAsync())
                return await CanvasBitmap.LoadAsync(device, stream);
            }
            catch { return null; }
        }

        public static async Task<CanvasBitmap> LoadImageFileAsync(ICanvasResourceCreator device, IStorageFile file)
        {
            try
            {
                using (var stream = await file.OpenReadAsync())
                return await CanvasBitmap.LoadAsync(device, stream);
            }
            catch { return null; }
        }

        public static Windows.Foundation.Rect CalculateProportionalImageRect(float destWidth, float destHeight, Windows.Foundation.Rect sourceBounds)
        {
            var sourceWidth = ((float)sourceBounds.Width);
            var sourceHeight = ((float)sourceBounds.Height);

            // Taking the larger ratio makes the image cover the whole destination and crops the
            // overflow, and the negative offsets center it: a 100x100 source in a 200x100
            // destination scales by 2 to 200x200 at x 0, y -50.
            var widthRatio = destWidth / sourceWidth;
            var heightRatio = destHeight / sourceHeight;

            var scaleFactor = Math.Max(widthRatio, heightRatio);

            var newWidth = sourceWidth * scaleFactor;
            var newHeight = sourceHeight * scaleFactor;

            var newX = -(newWidth - destWidth) / 2;
            var newY = -(newHeight - destHeight) / 2;

            return new Windows.Foundation.Rect(newX, newY, newWidth, newHeight);
        }

        public static int NextPowerOfTwo(int x)
        {
            // Floor of log2 plus one gives the power above x, so 5 gives 8 and an exact power such
            // as 8 gives 16.
            Double logbase2 = Math.Floor(Math.Log(x, 2)) + 1;
            return (int)Math.Pow(2, logbase2);
        }

        public async static Task<byte[]> ReadAllBytesAsync(string fileName)
        {
            var file = await StorageFile.GetFileFromPathAsync(fileName);
            using (var source = await file.OpenStreamForReadAsync().ConfigureAwait(false))
            {
                // The buffer is sized from the stream length up front, and ConfigureAwait(false)
                // lets the later steps resume off the caller's context.
                var output = new byte[source.Length];
                // Reads until the whole length has arrived, as one read call may return fewer bytes.
                await source.ReadExactlyAsync(output, 0, output.Length).ConfigureAwait(false);
                return output;
            }
        }

        public static int[] ShuffleArray(int[] array)
        {
            // Sorting by a fresh random key for each element builds a new shuffled array and
            // leaves the input untouched.
            return array.OrderBy(x => Random.Next()).ToArray();
        }

        public static Random Random { get; } = new Random();
    }
}
