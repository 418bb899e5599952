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
            var header = ImageHeader.Read(d);
            return header.Complete ? new BitmapDecoder(header) : throw BadImage();
        }).AsAsyncOperation();

        static Exception BadImage() => new Exception("The image header is unrecognized.") { HResult = unchecked((int)0x88982F61) };

        BitmapDecoder(ImageHeader header)
        {
            BitmapContainerProperties = new BitmapPropertiesView(new Dictionary<string, object>
            {
                ["/logscrdesc/Width"] = (ushort)header.Width,
                ["/logscrdesc/Height"] = (ushort)header.Height,
            });
            foreach (var frame in header.Frames)
                frames.Add(new BitmapFrame((uint)frame.Width, (uint)frame.Height, frame.Properties));
        }
    }

    /// <summary>
    /// What an image file's header tells, shared by the imaging stand-ins (this one, Win2D's and WIC's): the pixel
    /// size (for a GIF, the logical screen) and the frames, with the GIF metadata that WIC reports. No pixel is decoded.
    /// </summary>
    internal sealed class ImageHeader
    {
        internal int Width, Height;
        internal readonly List<(int Width, int Height, Dictionary<string, object> Properties)> Frames = new List<(int, int, Dictionary<string, object>)>();
        /// <summary>False when the file ends early or holds a block GIF does not have; the frames read so far stay.</summary>
        internal bool Complete;

        /// <summary>Null when the bytes are none of PNG, GIF, BMP or JPEG.</summary>
        internal static ImageHeader Read(byte[] d)
        {
            int BE(int at) => d[at] << 8 | d[at + 1];
            int LE(int at) => d[at] | d[at + 1] << 8;
            var header = new ImageHeader();
            try
            {
                if (d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
                    header.Add(BE(16) << 16 | BE(18), BE(20) << 16 | BE(22));
                else if (d[0] == 'B' && d[1] == 'M')
                    header.Add(LE(18) | LE(20) << 16, Math.Abs(LE(22) | LE(24) << 16));
                else if (d[0] == 0xFF && d[1] == 0xD8)
                {
                    // Walk the JPEG segments up to the start-of-frame marker (C0-CF, less C4, C8, CC), which holds
                    // the height, then the width.
                    for (int pos = 2; d[pos] == 0xFF; pos += 2 + BE(pos + 2))
                    {
                        int marker = d[pos + 1];
                        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        {
                            header.Add(BE(pos + 7), BE(pos + 5));
                            break;
                        }
                    }
                }
                else if (d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
                {
                    header.ReadGif(d, LE);
                    return header;
                }
                else return null;
                header.Complete = true;
            }
            catch (IndexOutOfRangeException) { }
            return header;
        }

        void Add(int width, int height)
        {
            (Width, Height) = (width, height);
            Frames.Add((width, height, new Dictionary<string, object>()));
        }

        /// <summary>One frame per image descriptor, with the delay and disposal of the graphic control extension before it.</summary>
        void ReadGif(byte[] d, Func<int, int> LE)
        {
            int ColorTable(byte packed) => (packed & 0x80) != 0 ? 3 << ((packed & 7) + 1) : 0;
            (Width, Height) = (LE(6), LE(8));
            int pos = 13 + ColorTable(d[10]);
            Dictionary<string, object> control = null;
            for (byte block; (block = d[pos++]) != 0x3B; )
            {
                if (block == 0x21)
                {
                    // Graphic control extension: applies to the next image only.
                    if (d[pos++] == 0xF9)
                        control = new Dictionary<string, object>
                        {
                            ["/grctlext/Disposal"] = (byte)((d[pos + 1] >> 2) & 7),
                            ["/grctlext/Delay"] = (ushort)LE(pos + 2),
                        };
                }
                else if (block == 0x2C)
                {
                    var properties = control ?? new Dictionary<string, object>();
                    properties["/imgdesc/Left"] = (ushort)LE(pos);
                    properties["/imgdesc/Top"] = (ushort)LE(pos + 2);
                    Frames.Add((LE(pos + 4), LE(pos + 6), properties));
                    control = null;
                    pos += 10 + ColorTable(d[pos + 8]);
                }
                else return;
                // Skip the data sub-blocks.
                for (int n; (n = d[pos++]) != 0; ) pos += n;
            }
            Complete = true;
        }
    }
}
