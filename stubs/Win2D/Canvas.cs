// Stand-in renderer for Win2D's Microsoft.Graphics.Canvas: devices, drawing sessions and bitmaps accept the calls,
// keep their sizes and DPI, and draw nothing. Loading reads the image size from the file header.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    public interface ICanvasResourceCreator { }

    public interface ICanvasImage { }

    public sealed class CanvasDevice : ICanvasResourceCreator
    {
        static readonly CanvasDevice shared = new CanvasDevice();

        public static CanvasDevice GetSharedDevice() => shared;
    }

    public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
    {
        internal CanvasDrawingSession() { }

        public void FillRectangle(float x, float y, float w, float h, Color color) { }
        public void DrawImage(ICanvasImage image, float x, float y) { }
        public void DrawImage(CanvasBitmap bitmap, Rect destinationRectangle) { }
        public void Dispose() { }
    }

    public class CanvasBitmap : ICanvasImage, IDisposable
    {
        readonly float dpi;

        internal CanvasBitmap(uint widthInPixels, uint heightInPixels, float dpi)
        {
            SizeInPixels = new BitmapSize { Width = widthInPixels, Height = heightInPixels };
            this.dpi = dpi;
        }

        public BitmapSize SizeInPixels { get; }

        /// <summary>In device-independent pixels (1/96 inch).</summary>
        public Rect Bounds => new Rect(0, 0, SizeInPixels.Width * 96.0 / dpi, SizeInPixels.Height * 96.0 / dpi);

        /// <summary>Blank B8G8R8A8 pixels: nothing is ever drawn.</summary>
        public byte[] GetPixelBytes() => new byte[SizeInPixels.Width * SizeInPixels.Height * 4];

        public void Dispose() { }

        public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, byte[] bytes, int widthInPixels, int heightInPixels, DirectX.DirectXPixelFormat format)
        {
            if (widthInPixels <= 0 || heightInPixels <= 0 || bytes.Length < (long)widthInPixels * heightInPixels * 4)
                throw new ArgumentException("Value does not fall within the expected range.");
            return new CanvasBitmap((uint)widthInPixels, (uint)heightInPixels, 96);
        }

        /// <summary>A relative path is taken from the app's install folder; a missing file throws FileNotFoundException.</summary>
        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, string fileName)
            => Task.Run(() => FromBytes(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, fileName)))).AsAsyncOperation();

        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, IRandomAccessStream stream) => Task.Run(() =>
        {
            var data = new MemoryStream();
            stream.AsStreamForRead().CopyTo(data);
            return FromBytes(data.ToArray());
        }).AsAsyncOperation();

        /// <summary>Reads the pixel size from a PNG, GIF, BMP or JPEG header; anything else fails as WIC does.</summary>
        static CanvasBitmap FromBytes(byte[] d)
        {
            var header = ImageHeader.Read(d);
            if (header == null || header.Width <= 0 || header.Height <= 0)
                throw new Exception("No imaging component suitable to complete this operation was found.") { HResult = unchecked((int)0x88982F50) };
            return new CanvasBitmap((uint)header.Width, (uint)header.Height, 96);
        }
    }

    public sealed class CanvasRenderTarget : CanvasBitmap
    {
        /// <summary>Width and height in device-independent pixels; the pixel size follows from the DPI.</summary>
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
            : base((uint)Math.Round(width * dpi / 96), (uint)Math.Round(height * dpi / 96), dpi) { }

        public CanvasDrawingSession CreateDrawingSession() => new CanvasDrawingSession();
    }
}

namespace Microsoft.Graphics.Canvas.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Microsoft.Graphics.Canvas.Numerics
{
    public struct Vector2
    {
        public float X, Y;
        public static implicit operator Vector2(System.Numerics.Vector2 value) => new Vector2 { X = value.X, Y = value.Y };
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public static implicit operator Vector3(System.Numerics.Vector3 value) => new Vector3 { X = value.X, Y = value.Y, Z = value.Z };
    }
}
