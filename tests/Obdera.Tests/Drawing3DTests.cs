/*
 * Exercises a Visualization3D subclass on a real Direct3D device: the frame loop that draws and
 * presents until stopped, resizing that replaces the back buffer and its view but keeps the
 * device, a Direct2D picture background that must be handed the new back buffer, and loading a
 * numbered texture pack. Each test instance gets its own app-data folder through STUB_APPDATA.
 * Dispose clears the background settings and stops the visualization so nothing carries over to
 * the next test. TestVisualization puts Start, SizeChanged, Stop and its own Draw behind one lock,
 * so a timer-driven draw never meets half-built or half-released resources.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Obdera.Common;
using Obdera.Models;
using Obdera.Models.DX;
using Obdera.Models.Visualizations;
using SharpDX;
using SharpDX.Direct3D11;
using Windows.ApplicationModel;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// The Direct3D frame loop of Visualization3D, the Direct2D custom background and texture packs.
    /// </summary>
    [Collection("env")]
    public class Drawing3DTests : IDisposable
    {
        private readonly TestVisualization vis = new TestVisualization();

        public Drawing3DTests()
        {
            // A fresh folder for each test instance; the variable is process-wide, which is why
            // the class sits in the "env" collection, whose tests xUnit runs one at a time.
            Environment.SetEnvironmentVariable("STUB_APPDATA", Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N")));
        }

        public void Dispose()
        {
            // Settings.Current outlives the test, so the picture background set by the
            // custom-background test is switched off before the next test reads it.
            Settings.Current.IsCustomBackground = false;
            Settings.Current.BackgroundFileName = "";
            // In the frame-loop test this is a second Stop, after the one inside the test.
            vis.Stop();
        }

        [Fact]
        public async Task FrameLoop_DrawsAndPresentsAtEachSizeUntilStopped()
        {
            vis.Start(320, 240);
            var device = vis.Device;
            var firstBackBuffer = vis.BackBuffer;
            var firstView = vis.View;

            Assert.NotNull(vis.Context);
            // The render target view is built on the back buffer itself, and the buffer takes the
            // size passed to Start.
            Assert.Same(firstBackBuffer, firstView.Resource);
            Assert.Equal((320, 240), (firstBackBuffer.Description.Width, firstBackBuffer.Description.Height));
            // Waits up to 3 s for timer-driven draws; every present goes through Draw, so Draws
            // reaches at least 3 as well.
            Assert.True(SpinWait.SpinUntil(() => Frames.Presented >= 3, 3000));
            Assert.True(vis.Draws >= 3);

            // 100.5 is not a whole pixel; the new buffer ends up 101 high, not 100.
            vis.SizeChanged(200, 100.5f);

            Assert.Same(device, vis.Device);
            Assert.True(firstView.IsDisposed && firstBackBuffer.IsDisposed);
            Assert.Equal((200, 101), (vis.BackBuffer.Description.Width, vis.BackBuffer.Description.Height));
            Assert.Same(vis.BackBuffer, vis.View.Resource);
            Assert.True(SpinWait.SpinUntil(() => Frames.Presented >= 3, 3000));

            // Taken before Stop so the released view and the counter can still be checked after
            // it.
            var view = vis.View;
            var frames = Frames;
            vis.Stop();
            var draws = vis.Draws;
            var presented = frames.Presented;
            // A draw queued after Stop finds deviceContext null and returns, so neither count
            // moves.
            await vis.QueueDraw();

            Assert.Null(vis.Context);
            Assert.True(view.IsDisposed && device.IsDisposed);
            Assert.Equal(draws, vis.Draws);
            Assert.Equal(presented, frames.Presented);
        }

        [Fact]
        public void CustomBackground_LoadsThePictureAndDrawsItAfterAResize()
        {
            Settings.Current.BackgroundType = BackgroundType.Picture;
            // The picture comes from the installed package, beside the Hex textures.
            Settings.Current.BackgroundFileName = Path.Combine(Package.Current.InstalledLocation.Path, "Visual-resources", "Hex", "tex1.jpg");
            Settings.Current.IsCustomBackground = true;
            vis.Start(320, 240);

            using (var background = new CustomBackgroundDX(vis.Device, vis.BackBuffer))
            {
                // IsActive may turn true only later, so the test waits up to 3 s before drawing.
                Assert.True(SpinWait.SpinUntil(() => background.IsActive, 3000));
                background.Draw(320, 240, true);

                vis.SizeChanged(100, 200);
                // SizeChanged released the back buffer the background was built on, so it must be
                // given the new one before drawing at 100 × 200.
                background.UpdateResources(vis.BackBuffer);
                background.TryDraw(100, 200);
                Assert.True(background.IsActive);
            }
        }

        [Fact]
        public void TexturePack_LoadsTheNumberedFilesAndFailsOnAMissingOne()
        {
            vis.Start(64, 64);

            // Count 2 loads the pattern's numbered files on the visualization's device; each
            // texture is 1 px wide.
            using (var pack = new TexturePack(vis.Device, 2, "Visual-resources/Hex/tex{0}.jpg"))
            {
                Assert.All(pack.Views, view => Assert.Equal(1, ((Texture2D)view.Resource).Description.Width));
            }

            // With 3 the pattern names a file that is not there, and the constructor throws rather
            // than returning a partial pack.
            Assert.Throws<SharpDXException>(() => new TexturePack(vis.Device, 3, "Visual-resources/Hex/tex{0}.jpg"));
        }

        private FrameCounter Frames => ((SwapChainPanel)vis.SwapChainPanel).Frames;

        /// <summary>Start, SizeChanged, Stop and Draw take turns, as they do on the UI thread.</summary>
        private class TestVisualization : Visualization3D
        {
            /// <summary>
            /// Shared by Start, SizeChanged, Stop and Draw: Draw runs on the UI dispatcher from
            /// timer ticks while the test thread calls the others.
            /// </summary>
            private readonly object ui = new object();
            /// <summary>
            /// Incremented only under the lock, once per draw that reached the clear.
            /// </summary>
            public int Draws;

            public Device2 Device => device;
            public SharpDX.Direct3D11.DeviceContext Context => deviceContext;
            public Texture2D BackBuffer => backBufferTexture;
            public RenderTargetView View => renderTargetView;

            public override void Start(float width, float height)
            {
                lock (ui)
                {
                    base.Start(width, height);
                    // The timer starts inside the lock, so a first tick's Draw waits until Start
                    // has set up the device and target.
                    StartTimer();
                }
            }

            public override void SizeChanged(float width, float height)
            {
                lock (ui) base.SizeChanged(width, height);
            }

            public override void Stop()
            {
                lock (ui) base.Stop();
            }

            /// <summary>
            /// Queues the same Draw a tick would, letting the test draw after Stop.
            /// </summary>
            public Task QueueDraw() => UI.RunAsync(Draw);

            protected override async Task TimerTick()
            {
                await UI.RunAsync(Draw);
            }

            private void Draw()
            {
                lock (ui)
                {
                    // deviceContext is null after Stop, so a tick already queued when the loop
                    // stopped does nothing.
                    if (deviceContext == null) return;
                    // The target is bound on every draw because SizeChanged replaces
                    // renderTargetView.
                    deviceContext.OutputMerger.SetTargets(renderTargetView);
                    deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
                    Draws++;
                    TryPresent();
                }
            }
        }
    }
}
