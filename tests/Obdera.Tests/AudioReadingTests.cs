/*
 * Feeds hand-built 16-bit, 24-bit and float buffers through a small VisualizationBase subclass and
 * checks the samples it reads back, its resampling and the FFT helper. Each test instance points
 * STUB_APPDATA at a fresh temp folder and sets Settings.Current.Multiplier to 2, so every expected
 * sample value is doubled. The "env" collection makes xUnit run these tests one at a time
 * alongside the other env tests, because they share environment variables and the settings object.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Obdera.Common;
using Obdera.CoreAudio.Common;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// How visualizations read captured buffers and turn them into spectra.
    /// </summary>
    [Collection("env")]
    public class AudioReadingTests
    {
        private class Probe : VisualizationBase
        {
            /// <summary>
            /// Makes the protected readers public so the tests can call them after Feed.
            /// </summary>
            public Complex[] Read(int count) => ReadSamples(count);
            public Complex[] ReadResampled(int count, int rate) => ReadResampledSamples(count, rate);
            protected override Task TimerTick() => Task.CompletedTask;
        }

        public AudioReadingTests()
        {
            Environment.SetEnvironmentVariable("STUB_APPDATA", Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N")));
            Settings.Current.Multiplier = 2f;
        }

        /// <summary>
        /// Wraps the whole buffer as one captured chunk, with BytesRecorded equal to its length,
        /// and hands it and the given format to ProcessData before any read.
        /// </summary>
        private static Probe Feed(byte[] buffer, short bits, short channels, int rate)
        {
            var probe = new Probe();
            probe.ProcessData(new AudioBufferCapturedEventArgs(buffer, buffer.Length), new WaveFormat { BitsPerSample = bits, Channels = channels, SampleRate = rate });
            return probe;
        }

        [Fact]
        public void SamplesOfEachDepthAreAveragedAndScaled()
        {
            // Stereo frames: left 0.5, right 0; averaged to 0.25 and doubled by the multiplier.
            // The 24-bit frames hold left 0.5 and right -0.25.
            var pcm16 = Enumerable.Repeat(new byte[] { 0x00, 0x40, 0x00, 0x00 }, 4).SelectMany(b => b).ToArray();
            // Little-endian 0x400000 is half of 2^23, and 0xE00000 read as signed is -0x200000, a
            // quarter; their average 0.125 doubles to 0.25.
            var pcm24 = Enumerable.Repeat(new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0xE0 }, 4).SelectMany(b => b).ToArray();
            // The float frames hold left 0.25 and right 0.75, which average to 0.5 and double to
            // 1.
            var float32 = Enumerable.Repeat(BitConverter.GetBytes(0.25f).Concat(BitConverter.GetBytes(0.75f)), 4).SelectMany(b => b).ToArray();

            Assert.Equal(new Complex[] { 0.5, 0.5, 0.5, 0, 0 }, Feed(pcm16, 16, 2, 44100).Read(5));
            Assert.Equal(new Complex[] { 0.25, 0.25, 0.25, 0 }, Feed(pcm24, 24, 2, 44100).Read(4));
            Assert.Equal(new Complex[] { 1, 1, 1 }, Feed(float32, 32, 2, 48000).Read(3));
            // A probe that has never been fed returns null rather than an array of zeros.
            Assert.Null(new Probe().Read(4));
        }

        [Fact]
        public void ResamplingPicksTheNearestEarlierFrame()
        {
            var mono = Enumerable.Range(0, 8).SelectMany(i => BitConverter.GetBytes(i / 10f)).ToArray();

            var resampled = Feed(mono, 32, 1, 48000).ReadResampled(6, 32000);

            // Frames 0, 1, 3, 4, 6 at 1.5 source frames a step, times 0.6 and the multiplier;
            // the rest stays zero once the buffer runs out.
            var expected = new[] { 0, 1, 3, 4, 6, 0 }.Select(i => i / 10f * 0.6f * 2f).ToArray();
            Assert.Equal(expected, resampled.Select(c => (float)c.Real).ToArray(), new FloatComparer());
            // At the buffer's own rate of 32000, resampling must give exactly what a plain read
            // gives.
            Assert.Equal(Feed(mono, 32, 1, 32000).Read(6), Feed(mono, 32, 1, 32000).ReadResampled(6, 32000));
        }

        [Fact]
        public void FftOfAPureTonePeaksAtItsBin()
        {
            var fft = new FFT(256);
            // Ten whole cycles over 256 points put the tone's energy on bin 10.
            var tone = Enumerable.Range(0, 256).Select(n => new Complex(Math.Sin(2 * Math.PI * 10 * n / 256), 0)).ToArray();

            var spectrum = fft.fft(tone);

            // Only bins 0 to 127 are searched, since for a real input the upper half mirrors the
            // lower.
            var peak = Enumerable.Range(0, 128).OrderByDescending(i => spectrum[i].Magnitude).First();
            Assert.Equal(10, peak);
            // An unnormalized DFT of a unit-amplitude sine gives N/2 = 128 at its bin.
            Assert.Equal(128, spectrum[10].Magnitude, 6);
            // The Hamming window's first value is 0.54 - 0.46 = 0.08.
            Assert.Equal(0.08, fft.HammingTable[0], 6);
        }

        private class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float x, float y) => Math.Abs(x - y) < 1e-6;
            /// <summary>
            /// A constant hash stops values that are equal within the 1e-6 tolerance from being
            /// told apart by differing hashes, leaving Equals to decide.
            /// </summary>
            public int GetHashCode(float value) => 0;
        }
    }
}
