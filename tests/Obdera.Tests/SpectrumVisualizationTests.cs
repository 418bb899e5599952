/*
 * Runs visualizations on the UI dispatcher with captured sound and params, then reads their
 * private fields and methods by reflection to check what they computed: decibel levels from a
 * quiet 24-bit tone, bar and wave layout after Resume, and which logo Eclipse holds after a GIF, a
 * PNG and the GIF again. Ui blocks the test thread until the action has run on the UI dispatcher,
 * so Start, Pause, Resume and Stop happen there and in order. Each visualization that was started
 * is stopped in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obdera.Common;
using Obdera.CoreAudio.Common;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// Visualizations that hear sound and draw it: what they read from a capture, and how they follow their params.
    /// </summary>
    [Collection("env")]
    public class SpectrumVisualizationTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N"));

        public SpectrumVisualizationTests()
        {
            Environment.SetEnvironmentVariable("STUB_APPDATA", folder);
            // Settings.Current is shared across tests, so Multiplier is set to 1 each time before
            // any level is checked.
            Settings.Current.Multiplier = 1f;
        }

        /// <summary>
        /// Blocks until the action has run on the UI dispatcher; an assert failing there comes back
        /// wrapped by Wait in an AggregateException.
        /// </summary>
        private static void Ui(Action action) => UI.RunAsync(() => action()).Wait();

        /// <summary>
        /// A wrong name makes GetField return null, and the call then throws.
        /// </summary>
        private static object Field(object visualization, string name) =>
            visualization.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(visualization);

        /// <summary>A 440 Hz tone 60 dB under full scale, as 24-bit PCM, the same on each channel.</summary>
        private static AudioBufferCapturedEventArgs Quiet24Bit(int channels)
        {
            // 4410 frames, 0.1 s at 44100 Hz, of 3 bytes per channel.
            var bytes = new byte[4410 * 3 * channels];
            for (int n = 0; n < 4410; n++)
                for (int c = 0; c < channels; c++)
                {
                    // 0.001 of the 24-bit full scale 8388608 is −60 dB, a peak near 8389.
                    int value = (int)Math.Round(0.001 * Math.Sin(2 * Math.PI * 440 * n / 44100) * 8388608);
                    // The low three bytes of the little-endian int are copied, keeping the sign in
                    // the third; channels interleave, so sample n of channel c lands at (n ×
                    // channels + c) × 3.
                    Array.Copy(BitConverter.GetBytes(value), 0, bytes, (n * channels + c) * 3, 3);
                }
            return new AudioBufferCapturedEventArgs(bytes, bytes.Length);
        }

        private static WaveFormat Format24Bit(short channels) => new WaveFormat { BitsPerSample = 24, Channels = channels, SampleRate = 44100 };

        // Decibel

        [Fact]
        public void Decibel_DrawsFrames_AndAQuiet24BitToneReadsQuietOnOneMeterAndOnEachChannel()
        {
            // The params object is built only for its effect; the meter is expected to pick these
            // values up when it starts.
            new DecibelParams { IsMultiChannel = true, ChannelCount = 0 };
            var meter = new DecibelVisualization();
            meter.ProcessData(Quiet24Bit(2), Format24Bit(2));
            Ui(() => meter.Start(480, 800));
            try
            {
                // Three presents within 5 s show the frame loop is running.
                Assert.True(SpinWait.SpinUntil(() => meter.SwapChainPanel.Frames.Presented >= 3, 5000));
                // About 22 dB, as the same tone in 16 bits; negative samples read as near full scale give about 82.
                Assert.All((double[])Field(meter, "decibels"), level => Assert.InRange(level, 15, 30));

                // Switched to one meter; after Resume, decibel turns positive once a frame has
                // measured.
                new DecibelParams { IsMultiChannel = false };
                Ui(() => meter.Resume());
                Assert.True(SpinWait.SpinUntil(() => (double)Field(meter, "decibel") > 0, 3000));
                Assert.InRange((double)Field(meter, "decibel"), 15, 30);
            }
            finally
            {
                Ui(() => meter.Stop());
            }
        }

        // Panel

        [Fact]
        public void Panel_AQuiet24BitToneMovesTheNeedleLittle()
        {
            var panel = new PanelVisualization();
            panel.ProcessData(Quiet24Bit(1), Format24Bit(1));
            // CountDecibel is private and takes no arguments; it runs right after ProcessData,
            // without Start.
            var level = (double)typeof(PanelVisualization).GetMethod("CountDecibel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, null);
            Assert.InRange(level, 20, 30);
        }

        // Bars

        [Fact]
        public void Bars_AChangedCountIsLaidOutAcrossTheWidthOnResume()
        {
            // Set before construction, so Start lays out 24 bars first.
            new BarsParams { Count = 24 };
            var bars = new BarsVisualization();
            Ui(() => bars.Start(480, 800));
            try
            {
                // The count changes while paused; the layout fields are read only after Resume has
                // applied it.
                Ui(() => bars.Pause());
                new BarsParams { Count = 64 };
                Ui(() => bars.Resume());
                // 65 slots of 480 / 65 px; each bar fits in its slot.
                Assert.Equal(480f / 65, (float)Field(bars, "Step"), 4);
                Assert.InRange((float)Field(bars, "LineWidth"), 1, 480f / 65);
                Assert.Equal(1, (int)Field(bars, "LoopStep"));
            }
            finally
            {
                Ui(() => bars.Stop());
            }
        }

        // Wave

        [Fact]
        public void Wave_MirroringChosenOnTheParamsPageLaysTheBarsOnHalfTheWidth()
        {
            new WaveParams { IsMirrored = false };
            var wave = new WaveVisualization();
            Ui(() => wave.Start(480, 800));
            try
            {
                // Unmirrored, 707 steps span the full 480 px width.
                Assert.Equal(480f / 707, (float)Field(wave, "step"), 5);
                Ui(() => wave.Pause());
                new WaveParams { IsMirrored = true };
                Ui(() => wave.Resume());
                // Mirrored, the same 707 steps span half of it, 240 px.
                Assert.Equal(240f / 707, (float)Field(wave, "step"), 5);
            }
            finally
            {
                Ui(() => wave.Stop());
            }
        }

        // Eclipse

        [Fact]
        public void Eclipse_AGifLogoChosenAgainAfterAPictureAnimatesAgain()
        {
            // The folder is only named in the field, so it is created before the logos are
            // written.
            Directory.CreateDirectory(folder);
            var gif = Path.Combine(folder, "logo.gif");
            var png = Path.Combine(folder, "logo.png");
            // Logo files of the two kinds the test switches between, written from inline data.
            File.WriteAllBytes(gif, Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAICRAEAOw=="));
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg=="));
            new EclipseParams { IsCustomLogo = true, LogoFileName = gif };
            var eclipse = new EclipseVisualization();
            Ui(() => eclipse.Start(480, 800));
            try
            {
                // gifLogo may be filled only after Start returns, hence the wait.
                Assert.True(SpinWait.SpinUntil(() => Field(eclipse, "gifLogo") != null, 3000));

                new EclipseParams { LogoFileName = png };
                Ui(() => eclipse.Resume());
                // Choosing the PNG clears gifLogo and fills customLogo.
                Assert.True(SpinWait.SpinUntil(() => Field(eclipse, "gifLogo") == null && Field(eclipse, "customLogo") != null, 3000));

                new EclipseParams { LogoFileName = gif };
                Ui(() => eclipse.Resume());
                // Choosing the GIF again brings gifLogo back instead of keeping the picture.
                Assert.True(SpinWait.SpinUntil(() => Field(eclipse, "gifLogo") != null, 3000));
            }
            finally
            {
                Ui(() => eclipse.Stop());
            }
        }
    }
}
