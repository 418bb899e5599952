// Stand-in for SharpDX.Direct2D1 (Direct2D devices, contexts, bitmaps and brushes): keeps sizes and formats, draws nothing.
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1
{
    public enum AlphaMode
    {
        Premultiplied = 1,
    }

    [System.Flags]
    public enum BitmapOptions
    {
        Target = 1,
        CannotDraw = 2,
    }

    public enum BitmapInterpolationMode
    {
        NearestNeighbor = 0,
        Linear = 1,
    }

    public enum CompatibleRenderTargetOptions
    {
        None = 0,
    }

    public enum DeviceContextOptions
    {
        None = 0,
    }

    public enum CapStyle
    {
        Round = 2,
    }

    public struct StrokeStyleProperties
    {
        public CapStyle StartCap;
        public CapStyle EndCap;
    }

    public struct PixelFormat
    {
        public DXGI.Format Format;
        public AlphaMode AlphaMode;

        public PixelFormat(DXGI.Format format, AlphaMode alphaMode)
        {
            Format = format;
            AlphaMode = alphaMode;
        }
    }

    public class BitmapProperties
    {
        public PixelFormat PixelFormat;
    }

    public class BitmapProperties1
    {
        public PixelFormat PixelFormat;
        public float DpiX;
        public float DpiY;
        public BitmapOptions BitmapOptions;

        public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
        {
            PixelFormat = pixelFormat;
            DpiX = dpiX;
            DpiY = dpiY;
            BitmapOptions = bitmapOptions;
        }
    }

    public sealed class ResultCode
    {
        public static readonly ResultDescriptor RecreateTarget = new ResultDescriptor(unchecked((int)0x8899000C), "SharpDX.Direct2D1", "D2DERR_RECREATE_TARGET", "RecreateTarget", "The render target must be recreated.");
    }

    public class Device : ComObject
    {
        public Device(DXGI.Device device)
        {
        }
    }

    public class Factory : ComObject
    {
    }

    public abstract class Image : ComObject
    {
        /// <summary>The factory the image's device belongs to.</summary>
        public Factory Factory { get; } = new Factory();
    }

    public class StrokeStyle : ComObject
    {
        public StrokeStyle(Factory factory, StrokeStyleProperties properties)
        {
        }
    }

    public class Bitmap : Image
    {
        /// <summary>
        /// The pixel data and pitch are ignored, so the bitmap keeps only its size and format,
        /// whereas Direct2D copies the stream into the bitmap.
        /// </summary>
        public Bitmap(RenderTarget renderTarget, Size2 size, DataStream dataStream, int pitch, BitmapProperties bitmapProperties)
            : this(renderTarget, size, bitmapProperties)
        {
        }

        public Bitmap(RenderTarget renderTarget, Size2 size, BitmapProperties bitmapProperties)
            : this(size, bitmapProperties.PixelFormat)
        {
        }

        internal Bitmap(Size2 size, PixelFormat pixelFormat)
        {
            PixelSize = size;
            PixelFormat = pixelFormat;
        }

        public Size2 PixelSize { get; }

        public PixelFormat PixelFormat { get; }

        /// <summary>
        /// Copies nothing, unlike Direct2D, which copies the render target's pixels into the
        /// bitmap.
        /// </summary>
        public void CopyFromRenderTarget(RenderTarget renderTarget)
        {
        }
    }

    public class Bitmap1 : Bitmap
    {
        /// <summary>A bitmap over the surface: the size of the texture behind it, the format of the properties.</summary>
        public Bitmap1(DeviceContext context, DXGI.Surface surface, BitmapProperties1 bitmapProperties)
            : base(new Size2(surface.Texture?.Description.Width ?? 0, surface.Texture?.Description.Height ?? 0), bitmapProperties.PixelFormat)
        {
        }
    }

    public abstract class Brush : ComObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(RenderTarget renderTarget, RawColor4 color)
        {
        }
    }

    public abstract class RenderTarget : ComObject
    {
        public void BeginDraw()
        {
        }

        /// <summary>
        /// Draws nothing and never fails, unlike SharpDX, whose EndDraw throws a SharpDXException
        /// such as D2DERR_RECREATE_TARGET when drawing failed; the drawing calls below likewise do
        /// nothing.
        /// </summary>
        public void EndDraw()
        {
        }

        public void DrawBitmap(Bitmap bitmap, RawRectangleF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode)
        {
        }

        public void FillRectangle(RawRectangleF rect, Brush brush)
        {
        }

        public void DrawLine(RawVector2 point0, RawVector2 point1, Brush brush, float strokeWidth, StrokeStyle strokeStyle)
        {
        }
    }

    public class BitmapRenderTarget : RenderTarget
    {
        public BitmapRenderTarget(RenderTarget renderTarget, CompatibleRenderTargetOptions options, Size2F desiredSize)
        {
        }
    }

    public class DeviceContext : RenderTarget
    {
        public DeviceContext(Device device, DeviceContextOptions options)
        {
        }

        public Image Target { get; set; }
    }
}
