// Stand-in for the Windows Runtime: Windows.Graphics.Imaging, the GIF decoder only. The GIF blocks are read for
// real (logical screen, frame count, sizes, offsets, delays, disposal); pixel data comes back blank (transparent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public struct BitmapSize
    {
        public uint Width, Height;
    }

    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0 }

    public enum ExifOrientationMode { RespectExifOrientation = 1 }

    public enum ColorManagementMode { DoNotColorManage = 0 }

    public sealed class BitmapTransform { }

    public sealed class BitmapTypedValue
    {
        internal BitmapTypedValue(object value) { Value = value; }
        public object Value { get; }
    }

    public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue> { }

    public sealed class BitmapPropertiesView
    {
        readonly Dictionary<string, object> values;
        internal BitmapPropertiesView(Dictionary<string, object> values) { this.values = values; }

        /// <summary>Keys the image does not hold are left out of the result, as WIC does.</summary>
        public IAsyncOperation<BitmapPropertySet> GetPropertiesAsync(IEnumerable<string> propertiesToRetrieve)
        {
            var set = new BitmapPropertySet();
            foreach (var key in propertiesToRetrieve)
                if (values.TryGetValue(key, out var value)) set[key] = new BitmapTypedValue(value);
            return Task.FromResult(set).AsAsyncOperation();
        }
    }

    public sealed class PixelDataProvider
    {
        readonly byte[] data;
        internal PixelDataProvider(byte[] data) { this.data = data; }
        public byte[] DetachPixelData() => data;
    }

    public sealed class BitmapFrame
    {
        internal BitmapFrame(uint width, uint height, Dictionary<string, object> properties)
        {
            OrientedPixelWidth = width;
            OrientedPixelHeight = height;
            BitmapProperties = new BitmapPropertiesView(properties);
        }

        public uint OrientedPixelWidth { get; }
        public uint OrientedPixelHeight { get; }
        public BitmapPropertiesView BitmapProperties { get; }

        /// <summary>Blank pixels, 4 bytes each (no image is decoded).</summary>
        public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
            => Task.FromResult(new PixelDataProvider(new byte[OrientedPixelWidth * OrientedPixelHeight * 4])).AsAsyncOperation();
    }

    public sealed class BitmapDecoder
    {
        readonly List<BitmapFrame> frames = new List<BitmapFrame>();

        public static Guid GifDecoderId { get; } = new Guid("381dda3c-9ce9-4834-a23e-1f98f8fc52be");

        public BitmapPropertiesView BitmapContainerProperties { get; private set; }
        public uint FrameCount => (uint)frames.Count;

        public IAsyncOperation<BitmapFrame> GetFrameAsync(uint frameIndex) => Task.Run(() => frames[(int)frameIndex]).AsAsyncOperation();

        /// <summary>Reads the whole stream; anything but a well-formed GIF fails as WIC does (WINCODEC_ERR_BADHEADER).</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(Guid decoderId, IRandomAccessStream stream) => Task.Run(() =>
        {
            var data = new MemoryStream();
            stream.AsStreamForRead().CopyTo(data);
            var d = data.ToArray();
            if (decoderId != GifDecoderId || d.Length < 13 || Encoding.ASCII.GetString(d, 0, 6) is not ("GIF87a" or "GIF89a"))
                throw BadImage();
            try { return new BitmapDecoder(d); }
            catch (IndexOutOfRangeException) { throw BadImage(); }
        }).AsAsyncOperation();

        static Exception BadImage() => new Exception("The image header is unrecognized.") { HResult = unchecked((int)0x88982F61) };

        BitmapDecoder(byte[] d)
        {
            int U16(int at) => d[at] | d[at + 1] << 8;
            int ColorTable(byte packed) => (packed & 0x80) != 0 ? 3 << ((packed & 7) + 1) : 0;
            BitmapContainerProperties = new BitmapPropertiesView(new Dictionary<string, object>
            {
                ["/logscrdesc/Width"] = (ushort)U16(6),
                ["/logscrdesc/Height"] = (ushort)U16(8),
            });
            int pos = 13 + ColorTable(d[10]);
            Dictionary<string, object> control = null;
            while (true)
            {
                byte block = d[pos++];
                if (block == 0x3B) break;
                if (block == 0x21)
                {
                    // Graphic control extension: applies to the next image only.
                    if (d[pos++] == 0xF9)
                        control = new Dictionary<string, object>
                        {
                            ["/grctlext/Disposal"] = (byte)((d[pos + 1] >> 2) & 7),
                            ["/grctlext/Delay"] = (ushort)U16(pos + 2),
                        };
                }
                else if (block == 0x2C)
                {
                    var properties = control ?? new Dictionary<string, object>();
                    properties["/imgdesc/Left"] = (ushort)U16(pos);
                    properties["/imgdesc/Top"] = (ushort)U16(pos + 2);
                    frames.Add(new BitmapFrame((uint)U16(pos + 4), (uint)U16(pos + 6), properties));
                    control = null;
                    pos += 10 + ColorTable(d[pos + 8]);
                }
                else throw BadImage();
                // Skip the data sub-blocks.
                for (int n; (n = d[pos++]) != 0; ) pos += n;
            }
        }
    }
}
