/*
 * Checks two rules with real objects: BlobVisualization keeps a metaball radius set by a loud tone
 * when silence follows, and CylindersMesh.Update accepts a level array of one entry. The blob is
 * ticked by hand through ManualBlob, so each tick sees exactly the buffer given to ProcessData
 * before it; its renderer is a private field read by reflection. Each test instance points
 * STUB_APPDATA at a fresh temporary folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Obdera.CoreAudio.Common;
using Obdera.Models.Visualizations;
using Obdera.Models.Visualizations.Blob;
using Obdera.Models.Visualizations.Pillars;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Xunit;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Tests
{
    /// <summary>
    /// The spectrum rules of Blob and the cylinder mesh of Pillars.
    /// </summary>
    [Collection("env")]
    public class MeshAndSpectrumRulesTests
    {
        public MeshAndSpectrumRulesTests()
        {
            Environment.SetEnvironmentVariable("STUB_APPDATA", Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public async Task BlobKeepsALoudBandDampedWhenTheSoundStops()
        {
            // 0.1 s of a 440 Hz sine, mono 16-bit at 44100 Hz: 8820 bytes are 4410 samples of 2
            // bytes, peaking at 30000 of 32767.
            var format = new WaveFormat { BitsPerSample = 16, Channels = 1, SampleRate = 44100 };
            var tone = new byte[8820];
            for (int i = 0; i < tone.Length / 2; i++)
                BitConverter.GetBytes((short)(30000 * Math.Sin(2 * Math.PI * 440 * i / 44100))).CopyTo(tone, 2 * i);
            var blob = new ManualBlob();
            // metaballRenderer is private to BlobVisualization, so it is fetched by reflection
            // after each tick.
            var renderer = typeof(BlobVisualization).GetField("metaballRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
            blob.Start(320, 240);
            blob.Pause();
            try
            {
                blob.ProcessData(new AudioBufferCapturedEventArgs(tone, tone.Length), format);
                // One tick turns the loud band into the first metaball's radius, 0.175 to 4
                // decimals.
                await blob.Tick();
                Assert.Equal(0.175f, ((MetaballRenderer)renderer.GetValue(blob)).Metaballs[0].Radius, 4);

                // A zero-filled buffer of the same length is silence; after one more tick the
                // radius has not shrunk.
                blob.ProcessData(new AudioBufferCapturedEventArgs(new byte[tone.Length], tone.Length), format);
                await blob.Tick();
                Assert.Equal(0.175f, ((MetaballRenderer)renderer.GetValue(blob)).Metaballs[0].Radius, 4);
            }
            finally
            {
                // Stop runs even when an assert fails.
                blob.Stop();
            }
        }

        [Fact]
        public void CylinderMeshTakesALevelArrayShorterThanItsBands()
        {
            using (var mesh = new CylindersMesh(new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport)))
            {
                // One level for every band still yields 25 × 24 × 4 = 2400 from Update, without
                // throwing.
                Assert.Equal(25 * 24 * 4, mesh.Update(new[] { 0.2f }, 0, Vector3.Zero));
            }
        }

        /// <summary>Ticks only when the test asks, so each tick sees the sound given before it and no frame is skipped.</summary>
        private class ManualBlob : BlobVisualization
        {
            /// <summary>
            /// Runs the real tick when the test asks; awaiting it means the radius is read only
            /// after the tick finishes.
            /// </summary>
            public Task Tick() => base.TimerTick();

            /// <summary>
            /// The timer's own ticks do nothing, so no frame consumes the sound before the test's
            /// tick.
            /// </summary>
            protected override Task TimerTick() => Task.CompletedTask;
        }
    }
}
