// Stand-in for the Windows Runtime: Windows.Foundation value types and async operations, and the
// projection's task helpers. Async operations are plain .NET tasks underneath.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public struct Point
    {
        public double X, Y;
        public Point(double x, double y) { X = x; Y = y; }
    }

    public struct Size
    {
        public double Width, Height;
        public Size(double width, double height) { Width = width; Height = height; }
    }

    public struct Rect
    {
        public double X, Y, Width, Height;
        /// <summary>
        /// Negative widths and heights are kept as given; the Windows Runtime projection's Rect
        /// throws ArgumentOutOfRangeException for them.
        /// </summary>
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
    }

    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncInfo { AsyncStatus Status { get; } }

    public interface IAsyncAction : IAsyncInfo { }

    public interface IAsyncOperation<TResult> : IAsyncInfo { TResult GetResults(); }

    internal sealed class TaskAsyncAction : IAsyncAction
    {
        internal readonly Task Task;
        internal TaskAsyncAction(Task task) { Task = task; }
        public AsyncStatus Status => Task.IsCompletedSuccessfully ? AsyncStatus.Completed : Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Started;
    }

    internal sealed class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal TaskAsyncOperation(Task<TResult> task) { Task = task; }
        public AsyncStatus Status => Task.IsCompletedSuccessfully ? AsyncStatus.Completed : Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Started;
        public TResult GetResults() => Task.GetAwaiter().GetResult();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Works only on actions and operations made by AsAsyncAction or AsAsyncOperation, which
        /// hand back their own task; any other implementation fails the cast.
        /// </summary>
        public static Task AsTask(this IAsyncAction source) => ((TaskAsyncAction)source).Task;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((TaskAsyncOperation<TResult>)source).Task;
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
        public static IAsyncAction AsAsyncAction(this Task source) => new TaskAsyncAction(source);
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new TaskAsyncOperation<TResult>(source);
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Holds the namespace that the projection's buffer helpers live in.</summary>
    public static class WindowsRuntimeBufferExtensions { }
}
