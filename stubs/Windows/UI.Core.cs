// Stand-in for the Windows Runtime UI thread: Windows.UI.Core (CoreWindow and its CoreDispatcher loop) and
// Windows.ApplicationModel.Core (CoreApplication.MainView, which reaches that dispatcher from any thread).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }

    public sealed class VisibilityChangedEventArgs
    {
        public bool Visible { get; internal set; }
    }

    public sealed class CoreWindow
    {
        internal CoreWindow() { }
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    /// <summary>Runs handlers in order on the UI thread; where no loop runs (tests) it runs them at once, one at a
    /// time as the one UI thread would.</summary>
    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly object inline = new object();
        private Thread thread;

        internal CoreDispatcher() { }

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            if (thread == null)
            {
                lock (inline) agileCallback();
                return Task.CompletedTask.AsAsyncAction();
            }
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() => { agileCallback(); done.SetResult(); });
            return done.Task.AsAsyncAction();
        }

        /// <summary>Makes this thread the UI thread and runs the loop, starting with first; never returns.</summary>
        internal void Run(Action first)
        {
            thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new Context(queue));
            queue.Add(first);
            foreach (var action in queue.GetConsumingEnumerable()) action();
        }

        /// <summary>Lets awaits on the UI thread resume there, as on the device.</summary>
        private sealed class Context : SynchronizationContext
        {
            private readonly BlockingCollection<Action> queue;
            public Context(BlockingCollection<Action> queue) { this.queue = queue; }
            public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }

    public sealed class CoreApplicationView
    {
        internal CoreApplicationView() { }
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }
}
