// Stand-in renderer for Win2D's Microsoft.Graphics.Canvas: devices, swap chains, drawing sessions, bitmaps and
// command lists accept the calls, keep their sizes and DPI, and draw nothing. A swap chain reports to the host
// trace: created, resized and each frame presented. Loading reads the image size from the file header.
using System;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;

namespace Microsoft.Graphics.Canvas
{
    public interface ICanvasResourceCreator
    {
        CanvasDevice Device { get; }
    }

    public interface ICanvasImage { }

    public enum CanvasBlend { SourceOver = 0, Copy = 1, Add = 2 }

    public enum CanvasImageInterpolation { NearestNeighbor = 0, Linear = 1 }

    public enum CanvasComposite { Add = 12 }

    public enum CanvasEdgeBehavior { Wrap = 2 }

    public enum CanvasAntialiasing { Antialiased = 0, Aliased = 1 }

    public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
    {
        static readonly CanvasDevice shared = new CanvasDevice();

        public CanvasDevice() { }

        /// <summary>
        /// forceSoftwareRenderer is ignored here; in Win2D, true makes a software (WARP) device
        /// instead of a hardware one.
        /// </summary>
        public CanvasDevice(bool forceSoftwareRenderer) { }

        public static CanvasDevice GetSharedDevice() => shared;

        CanvasDevice ICanvasResourceCreator.Device => this;

        /// <summary>True for the HRESULTs of a removed or reset device.</summary>
        public bool IsDeviceLost(int hresult) =>
            hresult == unchecked((int)0x887A0005) || hresult == unchecked((int)0x887A0007) || hresult == unchecked((int)0x887A0020);

        public void Dispose() { }
    }

    /// <summary>Sizes in device-independent pixels; presented frames are counted by the host trace.</summary>
    public sealed class CanvasSwapChain : ICanvasResourceCreator, IDisposable
    {
        internal readonly FrameCounter Frames;
        bool disposed;

        /// <summary>
        /// The dpi argument is not kept, so this swap chain has no Dpi and no pixel size apart from
        /// Size, unlike Win2D's swap chain, which keeps both.
        /// </summary>
        public CanvasSwapChain(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
        {
            CheckSize(width, height);
            Device = resourceCreator.Device;
            Size = new Size(width, height);
            Frames = new FrameCounter("Win2D", width, height);
        }

        public CanvasDevice Device { get; }
        public Size Size { get; private set; }

        public CanvasDrawingSession CreateDrawingSession(Color clearColor)
        {
            CheckDisposed();
            return new CanvasDrawingSession(Device);
        }

        public void Present() => Present(1);

        /// <summary>
        /// syncInterval is not passed on; in Win2D it sets how many vertical blanks Present waits
        /// for, with 0 not waiting at all.
        /// </summary>
        public void Present(int syncInterval)
        {
            CheckDisposed();
            Frames.Present();
        }

        public void ResizeBuffers(float newWidth, float newHeight)
        {
            CheckDisposed();
            CheckSize(newWidth, newHeight);
            Size = new Size(newWidth, newHeight);
            Frames.Resized(newWidth, newHeight);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Frames.Close();
        }

        void CheckDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(CanvasSwapChain));
        }

        static void CheckSize(float width, float height)
        {
            if (!(width > 0 && height > 0))
                throw new ArgumentException("The swap chain size must be greater than zero.");
        }
    }

    public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
    {
        readonly Action closed;

        internal CanvasDrawingSession(CanvasDevice device, Action closed = null)
        {
            Device = device;
            this.closed = closed;
        }

        public CanvasDevice Device { get; }
        public CanvasBlend Blend { get; set; }
        public CanvasAntialiasing Antialiasing { get; set; }

        public void Clear(Color color) { }

        public void DrawImage(ICanvasImage image) => CheckClosed(image);
        public void DrawImage(ICanvasImage image, float x, float y) => CheckClosed(image);
        public void DrawImage(CanvasBitmap bitmap, Rect destinationRectangle) { }
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle) => CheckClosed(image);
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity) => CheckClosed(image);
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation) => CheckClosed(image);
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation, CanvasComposite composite) => CheckClosed(image);
        public void DrawImage(CanvasBitmap bitmap, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation, Matrix4x4 perspective) { }
        public void DrawImage(CanvasBitmap bitmap, float x, float y, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation, Matrix4x4 perspective) { }

        public void FillRectangle(float x, float y, float w, float h, Color color) { }
        public void FillRectangle(float x, float y, float w, float h, ICanvasBrush brush) { }
        public void FillRectangle(float x, float y, float w, float h, ICanvasBrush brush, ICanvasBrush opacityBrush) { }
        public void FillRectangle(Rect rect, Color color) { }

        public void DrawRectangle(Rect rect, Color color) { }
        public void DrawRectangle(Rect rect, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
        public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth) { }

        public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }

        public void FillCircle(float centerX, float centerY, float radius, Color color) { }
        public void FillCircle(float centerX, float centerY, float radius, ICanvasBrush brush) { }
        public void FillCircle(Vector2 centerPoint, float radius, Color color) { }

        public void FillEllipse(Vector2 centerPoint, float radiusX, float radiusY, Color color) { }

        public void DrawCircle(Vector2 centerPoint, float radius, Color color) { }
        public void DrawCircle(Vector2 centerPoint, float radius, Color color, float strokeWidth) { }
        public void DrawCircle(float centerX, float centerY, float radius, Color color, float strokeWidth) { }

        public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) { }
        public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
        public void DrawLine(float x0, float y0, float x1, float y1, ICanvasBrush brush, float strokeWidth) { }
        public void DrawLine(Vector2 point0, Vector2 point1, Color color) { }
        public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth) { }
        public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }

        public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth) { }

        public void FillGeometry(CanvasGeometry geometry, Color color) { }
        public void FillGeometry(CanvasGeometry geometry, ICanvasBrush brush) { }
        public void FillGeometry(CanvasGeometry geometry, Vector2 offset, Color color) { }

        public void DrawText(string text, Vector2 point, Color color) { }
        public void DrawText(string text, float x, float y, Color color, CanvasTextFormat format) { }

        /// <summary>
        /// Only ends a command list's recording; drawing through a session after Dispose is not
        /// refused here, whereas Win2D throws ObjectDisposedException.
        /// </summary>
        public void Dispose() => closed?.Invoke();

        /// <summary>As Win2D, refuses a command list, or an effect reading one, while the list's drawing session is open.</summary>
        static void CheckClosed(ICanvasImage image)
        {
            if (image is CanvasCommandList list && list.IsOpen)
                throw new InvalidOperationException("A command list cannot be drawn while its drawing session is open.");
            foreach (var property in image?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
                if (typeof(ICanvasImage).IsAssignableFrom(property.PropertyType)) CheckClosed((ICanvasImage)property.GetValue(image));
        }
    }

    public class CanvasBitmap : ICanvasImage, IDisposable
    {
        readonly float dpi;

        internal CanvasBitmap(CanvasDevice device, uint widthInPixels, uint heightInPixels, float dpi)
        {
            Device = device;
            SizeInPixels = new BitmapSize { Width = widthInPixels, Height = heightInPixels };
            this.dpi = dpi;
        }

        public CanvasDevice Device { get; }

        public BitmapSize SizeInPixels { get; }

        /// <summary>In device-independent pixels (1/96 inch).</summary>
        public Rect Bounds => new Rect(0, 0, SizeInPixels.Width * 96.0 / dpi, SizeInPixels.Height * 96.0 / dpi);

        /// <summary>Blank B8G8R8A8 pixels: nothing is ever drawn.</summary>
        public byte[] GetPixelBytes() => new byte[SizeInPixels.Width * SizeInPixels.Height * 4];

        public void Dispose() { }

        public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, byte[] bytes, int widthInPixels, int heightInPixels, DirectX.DirectXPixelFormat format)
        {
            CheckPixels(bytes.Length / 4, widthInPixels, heightInPixels);
            return new CanvasBitmap(resourceCreator.Device, (uint)widthInPixels, (uint)heightInPixels, 96);
        }

        public static CanvasBitmap CreateFromColors(ICanvasResourceCreator resourceCreator, Color[] colors, int width, int height)
            => CreateFromColors(resourceCreator, colors, width, height, 96);

        public static CanvasBitmap CreateFromColors(ICanvasResourceCreator resourceCreator, Color[] colors, int width, int height, float dpi)
        {
            CheckPixels(colors.Length, width, height);
            return new CanvasBitmap(resourceCreator.Device, (uint)width, (uint)height, dpi);
        }

        static void CheckPixels(long count, int width, int height)
        {
            if (width <= 0 || height <= 0 || count < (long)width * height)
                throw new ArgumentException("Value does not fall within the expected range.");
        }

        /// <summary>An ms-appx:/// path is taken from the app's install folder.</summary>
        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, Uri uri)
            => LoadAsync(resourceCreator, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));

        /// <summary>A relative path is taken from the app's install folder; a missing file throws FileNotFoundException.</summary>
        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, string fileName)
            => Task.Run(() => FromBytes(resourceCreator.Device, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, fileName)))).AsAsyncOperation();

        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, IRandomAccessStream stream) => Task.Run(() =>
        {
            var data = new MemoryStream();
            stream.AsStreamForRead().CopyTo(data);
            return FromBytes(resourceCreator.Device, data.ToArray());
        }).AsAsyncOperation();

        /// <summary>Reads the pixel size from a PNG, GIF, BMP, JPEG or DDS header; anything else fails as WIC does.</summary>
        static CanvasBitmap FromBytes(CanvasDevice device, byte[] d)
        {
            var header = ImageHeader.Read(d);
            int width = header?.Width ?? 0, height = header?.Height ?? 0;
            if (header == null && d.Length >= 128 && d[0] == 'D' && d[1] == 'D' && d[2] == 'S' && d[3] == ' ')
            {
                height = BitConverter.ToInt32(d, 12);
                width = BitConverter.ToInt32(d, 16);
            }
            if (width <= 0 || height <= 0)
                throw new Exception("No imaging component suitable to complete this operation was found.") { HResult = unchecked((int)0x88982F50) };
            return new CanvasBitmap(device, (uint)width, (uint)height, 96);
        }
    }

    public sealed class CanvasRenderTarget : CanvasBitmap
    {
        /// <summary>Width and height in device-independent pixels; the pixel size follows from the DPI.</summary>
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
            : base(resourceCreator.Device, (uint)Math.Round(width * dpi / 96), (uint)Math.Round(height * dpi / 96), dpi) { }

        public CanvasDrawingSession CreateDrawingSession() => new CanvasDrawingSession(Device);
    }

    public sealed class CanvasCommandList : ICanvasImage, IDisposable
    {
        readonly CanvasDevice device;

        public CanvasCommandList(ICanvasResourceCreator resourceCreator)
        {
            device = resourceCreator.Device;
        }

        internal bool IsOpen { get; private set; }

        /// <summary>
        /// Each call opens a new session on the same list; Win2D lets a command list be drawn into
        /// by one drawing session only and throws on a second call.
        /// </summary>
        public CanvasDrawingSession CreateDrawingSession()
        {
            IsOpen = true;
            return new CanvasDrawingSession(device, () => IsOpen = false);
        }

        public void Dispose() { }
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
