// Part of the stand-in for the Windows Runtime XAML host: the trace that is this machine's screen. The
// renderer stand-ins (Win2D, DirectX) report each swap chain created or resized and each frame presented;
// once a second the host prints the frames each swap chain presented.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Windows.UI.Xaml.Controls
{
    internal sealed class FrameCounter
    {
        private static readonly List<FrameCounter> counters = new List<FrameCounter>();
        private static int lastNumber;
        private static Timer timer;

        private readonly int number = Interlocked.Increment(ref lastNumber);
        private readonly string renderer;
        private long presented;
        private long printed;

        public FrameCounter(string renderer, double width, double height)
        {
            this.renderer = renderer;
            Console.WriteLine($"swap chain {number} ({renderer}): created {width}x{height}");
            lock (counters)
            {
                counters.Add(this);
                timer ??= new Timer(_ => PrintAll(), null, 1000, 1000);
            }
        }

        public long Presented => Interlocked.Read(ref presented);

        public void Resized(double width, double height) =>
            Console.WriteLine($"swap chain {number} ({renderer}): resized {width}x{height}");

        public void Present() => Interlocked.Increment(ref presented);

        public void Close()
        {
            lock (counters) counters.Remove(this);
        }

        private static void PrintAll()
        {
            lock (counters)
            {
                foreach (var counter in counters)
                {
                    var total = counter.Presented;
                    Console.WriteLine($"swap chain {counter.number} ({counter.renderer}): {total - counter.printed} frames");
                    counter.printed = total;
                }
            }
        }
    }
}
