/*
 * Runs a minimal Visualization2D whose timer draws a white square and presents it, then checks
 * through the panel's presented-frame count that the loop follows Start, Pause, Resume and Stop,
 * and that SizeChanged resizes in place. It also builds CustomBackground objects from
 * Settings.Current for a missing picture, a present picture and a folder, drawing each onto an
 * off-screen target. Eventually waits up to about 2 s for a condition, and Settled waits for a
 * counter to stop moving. Each test instance points STUB_APPDATA at a fresh temp folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Obdera.Common;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// The 2D frame loop of Visualization2D and the custom background behind the 2D visualizations.
    /// </summary>
    [Collection("env")]
    public class Drawing2DTests
    {
        /// <summary>
        /// These bytes are written to the backgrounds folder as b.png and a.gif.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==");
        static readonly byte[] Gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAICRAEAOw==");

        public Drawing2DTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STUB_APPDATA", folder);
        }

        class TestVisualization : Visualization2D
        {
            public int Ticks;

            /// <summary>
            /// Exposes the protected swap chain so the tests can check its device and size.
            /// </summary>
            public new CanvasSwapChain SwapChain => base.SwapChain;

            public override void Start(float width, float height)
            {
                base.Start(width, height);
                // Starting the timer here is what makes TimerTick run.
                StartTimer();
            }

            protected override async Task TimerTick()
            {
                // Incremented atomically, since the test reads Ticks while the timer may be
                // ticking.
                Interlocked.Increment(ref Ticks);
                await QueueDraw();
            }

            /// <summary>
            /// Draw runs on the UI dispatcher inside HandleDeviceLost; the returned task lets a
            /// tick wait for its frame.
            /// </summary>
            public Task QueueDraw() => UI.RunAsync(() => HandleDeviceLost(Draw));

            void Draw()
            {
                using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
                    ds.FillRectangle(0, 0, 10, 10, Colors.White);
                // Each present here is what the test watches through the panel's Frames.Presented.
                SwapChain.Present(0);
            }
        }

        static async Task<bool> Eventually(Func<bool> condition)
        {
            // Polls up to 200 times, 10 ms apart, which is about 2 s, then checks once more so a
            // late success still counts.
            for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
            return condition();
        }

        /// <summary>The count once the loop has settled (a tick under way may still end): unchanged over 100 ms.</summary>
        static async Task<long> Settled(Func<long> count)
        {
            // The first 200 ms lets a tick that is already under way finish.
            await Task.Delay(200);
            long before = count();
            await Task.Delay(100);
            Assert.Equal(before, count());
            return before;
        }

        [Fact]
        public async Task FrameLoopTicksDrawsAndFollowsPauseResumeStop()
        {
            var vis = new TestVisualization();
            vis.Start(200, 300);
            var frames = ((SwapChainPanel)vis.SwapChainPanel).Frames;
            // Three presented frames and three ticks show the loop both ticks and draws.
            Assert.True(await Eventually(() => frames.Presented >= 3));
            Assert.True(vis.Ticks >= 3);

            vis.Pause();
            long paused = await Settled(() => frames.Presented);
            vis.Resume();
            // After Resume, more than two frames must be added to the paused count.
            Assert.True(await Eventually(() => frames.Presented > paused + 2));

            vis.Stop();
            long stopped = await Settled(() => frames.Presented);
            // Once stopped, neither Resume nor a directly queued draw may present another frame.
            vis.Resume();
            await vis.QueueDraw();
            Assert.Equal(stopped, await Settled(() => frames.Presented));
        }

        [Fact]
        public void SizeChangedResizesOnTheSameDevice()
        {
            var vis = new TestVisualization();
            vis.Start(200, 300);
            var device = vis.SwapChain.Device;
            var swapChain = vis.SwapChain;

            // Resizing must keep the same device and the same swap chain object, only changing its
            // size.
            vis.SizeChanged(480, 800);

            Assert.Same(device, vis.SwapChain.Device);
            Assert.Same(swapChain, vis.SwapChain);
            Assert.Equal(480, vis.SwapChain.Size.Width);
            Assert.Equal(800, vis.SwapChain.Size.Height);
            vis.Stop();
        }

        [Fact]
        public async Task CustomBackgroundLoadsAPictureOrAFolderAndSkipsAMissingFile()
        {
            var folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, "backgrounds");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "a.gif"), Gif);
            File.WriteAllBytes(Path.Combine(folder, "b.png"), Png);
            var settings = Settings.Current;
            var device = new CanvasDevice();
            var target = new CanvasRenderTarget(device, 100, 100, 96);
            try
            {
                // The type and file are set before IsCustomBackground is switched on.
                settings.BackgroundType = BackgroundType.Picture;
                settings.BackgroundFileName = Path.Combine(folder, "missing.png");
                settings.IsCustomBackground = true;
                // A missing file leaves the background inactive even after 300 ms.
                var missing = new CustomBackground(device);
                await Task.Delay(300);
                Assert.False(missing.IsActive);
                missing.Close();

                settings.BackgroundFileName = Path.Combine(folder, "b.png");
                var picture = new CustomBackground(device);
                // TryDraw is called on a 100×100 render target at 96 DPI; the test only requires
                // that it runs without throwing.
                Assert.True(await Eventually(() => picture.IsActive));
                using (var ds = target.CreateDrawingSession())
                    picture.TryDraw(ds, 100, 100);
                picture.Close();

                // The rotator shows the folder's first image, the GIF.
                settings.BackgroundFolderPath = folder;
                settings.BackgroundType = BackgroundType.Folder;
                var rotated = new CustomBackground(device);
                // In folder mode the background waits on BackgroundRotator.Current, so both its
                // chosen file and IsActive are polled.
                Assert.True(await Eventually(() => BackgroundRotator.Current.CurrentFile != null && rotated.IsActive));
                using (var ds = target.CreateDrawingSession())
                    rotated.TryDraw(ds, 100, 100);
                rotated.Close();
            }
            finally
            {
                // Settings.Current is shared with other tests, so custom backgrounds are switched
                // off even when an assertion fails.
                settings.IsCustomBackground = false;
            }
        }
    }
}
