// Stand-in for SharpDX.WIC (Windows Imaging Component): reads the image size and GIF frame data from PNG, JPEG, GIF
// and BMP headers; decoded pixels stay blank.
using System;
using System.Collections.Generic;
using System.IO;

namespace SharpDX.WIC
{
    public enum DecodeOptions
    {
        CacheOnDemand = 0,
    }

    public static class PixelFormat
    {
        public static readonly Guid Format32bppPBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");
    }

    public class ImagingFactory : ComObject
    {
    }

    public class MetadataQueryReader : ComObject
    {
        internal readonly Dictionary<string, object> Items = new Dictionary<string, object>();

        /// <summary>Answers a metadata query such as "/grctlext/Delay"; an unknown one fails as WIC does.</summary>
        public object GetMetadataByName(string name)
        {
            return Items.TryGetValue(name, out var value) ? value : throw new SharpDXException(BitmapDecoder.PropertyNotFound);
        }
    }

    public abstract class BitmapSource : ComObject
    {
        public virtual Size2 Size { get; internal set; }

        /// <summary>Copies the pixels: blank (all zero) here.</summary>
        public void CopyPixels(int stride, DataStream dataStream)
        {
            Utilities.ClearMemory(dataStream.DataPointer, 0, (int)dataStream.Length);
        }
    }

    public class BitmapFrameDecode : BitmapSource
    {
        public MetadataQueryReader MetadataQueryReader { get; } = new MetadataQueryReader();
    }

    public class FormatConverter : BitmapSource
    {
        BitmapSource source;

        public FormatConverter(ImagingFactory factory)
        {
        }

        public override Size2 Size => source.Size;

        public void Initialize(BitmapSource source, Guid dstFormat)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }
    }

    public class BitmapDecoder : ComObject
    {
        internal static readonly ResultDescriptor ComponentNotFound = new ResultDescriptor(unchecked((int)0x88982F50), "SharpDX.WIC", "WINCODEC_ERR_COMPONENTNOTFOUND", "ComponentNotFound", "The component cannot be found.");
        internal static readonly ResultDescriptor PropertyNotFound = new ResultDescriptor(unchecked((int)0x88982F40), "SharpDX.WIC", "WINCODEC_ERR_PROPERTYNOTFOUND", "PropertyNotFound", "The property cannot be found.");

        readonly List<BitmapFrameDecode> frames = new List<BitmapFrameDecode>();

        /// <summary>Reads the stream's header; a stream in no known image format fails as WIC does.</summary>
        public BitmapDecoder(ImagingFactory factory, Stream stream, DecodeOptions options)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            byte[] b = data.ToArray();
            try
            {
                if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                    Add(BigEndian(b, 16, 4), BigEndian(b, 20, 4));
                else if (b.Length > 26 && b[0] == 'B' && b[1] == 'M')
                    Add(BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
                else if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8)
                    ReadJpeg(b);
                else if (b.Length > 12 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
                    ReadGif(b);
            }
            catch (IndexOutOfRangeException)
            {
            }
            if (frames.Count == 0)
                throw new SharpDXException(ComponentNotFound);
        }

        public int FrameCount => frames.Count;

        public BitmapFrameDecode GetFrame(int index)
        {
            return frames[index];
        }

        BitmapFrameDecode Add(int width, int height)
        {
            var frame = new BitmapFrameDecode { Size = new Size2(width, height) };
            frames.Add(frame);
            return frame;
        }

        static int BigEndian(byte[] b, int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | b[at + i];
            return value;
        }

        /// <summary>Finds the start-of-frame marker, which holds the height and then the width.</summary>
        void ReadJpeg(byte[] b)
        {
            for (int at = 2; b[at] == 0xFF; at += 2 + BigEndian(b, at + 2, 2))
            {
                int marker = b[at + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    Add(BigEndian(b, at + 7, 2), BigEndian(b, at + 5, 2));
                    return;
                }
            }
        }

        /// <summary>One frame per image descriptor, with the delay and disposal of the graphic control extension before it.</summary>
        void ReadGif(byte[] b)
        {
            int at = 13 + ((b[10] & 0x80) != 0 ? 3 << ((b[10] & 7) + 1) : 0);
            Dictionary<string, object> control = null;
            while (b[at] != 0x3B)
            {
                if (b[at] == 0x21)
                {
                    if (b[at + 1] == 0xF9)
                        control = new Dictionary<string, object>
                        {
                            ["/grctlext/Disposal"] = (byte)((b[at + 3] >> 2) & 7),
                            ["/grctlext/Delay"] = BitConverter.ToUInt16(b, at + 4),
                        };
                    at = SkipBlocks(b, at + 2);
                }
                else if (b[at] == 0x2C)
                {
                    var items = Add(BitConverter.ToUInt16(b, at + 5), BitConverter.ToUInt16(b, at + 7)).MetadataQueryReader.Items;
                    items["/imgdesc/Left"] = BitConverter.ToUInt16(b, at + 1);
                    items["/imgdesc/Top"] = BitConverter.ToUInt16(b, at + 3);
                    if (control != null)
                        foreach (var item in control)
                            items[item.Key] = item.Value;
                    control = null;
                    at = SkipBlocks(b, at + 11 + ((b[at + 9] & 0x80) != 0 ? 3 << ((b[at + 9] & 7) + 1) : 0));
                }
                else
                    return;
            }
        }

        static int SkipBlocks(byte[] b, int at)
        {
            while (b[at] != 0)
                at += b[at] + 1;
            return at + 1;
        }
    }
}
