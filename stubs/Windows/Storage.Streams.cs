// Stand-in for Windows.Storage.Streams: the random-access stream interfaces, backed here by a .NET Stream.
using System;
using System.IO;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }

    public interface IRandomAccessStream : IInputStream { }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }

    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;

        internal FileRandomAccessStream(Stream stream) { Stream = stream; }

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    using System.Threading.Tasks;
    using global::Windows.Storage;
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile) =>
            Task.Run(() => (Stream)File.OpenRead(windowsRuntimeFile.Path));
    }

    /// <summary>
    /// Only streams opened by this host's FileRandomAccessStream work with AsStreamForRead here;
    /// any other IInputStream throws InvalidCastException, whereas the library adapts any Windows
    /// Runtime stream.
    /// </summary>
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>The .NET stream under a stream this host opened.</summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => ((FileRandomAccessStream)windowsRuntimeStream).Stream;
    }
}
