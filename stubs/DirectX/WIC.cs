// Stand-in for SharpDX.WIC (Windows Imaging Component): the image size and GIF frame data come from the PNG, JPEG,
// GIF and BMP headers (read by the Windows stand-in's ImageHeader); decoded pixels stay blank.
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
        public static readonly Guid Format32bppPRGBA = new Guid("3cc4a650-a527-4d37-a916-3142c7ebedba");
    }

    public class ImagingFactory : ComObject
    {
    }

    public class ImagingFactory2 : ImagingFactory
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
        internal static readonly ResultDescriptor FileNotFound = new ResultDescriptor(unchecked((int)0x80070002), "General", "ERROR_FILE_NOT_FOUND", "FileNotFound", "The system cannot find the file specified.");
        internal static readonly ResultDescriptor PropertyNotFound = new ResultDescriptor(unchecked((int)0x88982F40), "SharpDX.WIC", "WINCODEC_ERR_PROPERTYNOTFOUND", "PropertyNotFound", "The property cannot be found.");

        readonly List<BitmapFrameDecode> frames = new List<BitmapFrameDecode>();

        /// <summary>Reads the stream's header; a stream in no known image format fails as WIC does.</summary>
        public BitmapDecoder(ImagingFactory factory, Stream stream, DecodeOptions options)
            : this(ReadAll(stream))
        {
        }

        /// <summary>Reads the file's header (a relative name is taken from the current folder); a missing file fails as WIC does.</summary>
        public BitmapDecoder(ImagingFactory factory, string filename, DecodeOptions options)
            : this(File.Exists(filename) ? File.ReadAllBytes(filename) : throw new SharpDXException(FileNotFound))
        {
        }

        private static byte[] ReadAll(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            return data.ToArray();
        }

        private BitmapDecoder(byte[] data)
        {
            var header = Windows.Graphics.Imaging.ImageHeader.Read(data);
            if (header != null)
                foreach (var frame in header.Frames)
                {
                    var decoded = new BitmapFrameDecode { Size = new Size2(frame.Width, frame.Height) };
                    foreach (var item in frame.Properties)
                        decoded.MetadataQueryReader.Items[item.Key] = item.Value;
                    frames.Add(decoded);
                }
            if (frames.Count == 0)
                throw new SharpDXException(ComponentNotFound);
        }

        public int FrameCount => frames.Count;

        public BitmapFrameDecode GetFrame(int index)
        {
            return frames[index];
        }
    }
}
