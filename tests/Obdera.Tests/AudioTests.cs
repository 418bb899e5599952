/*
 * Checks AudioCaptureStream and SoundPlayer.Current by steering their devices through the
 * STUB_AUDIO_INPUT, STUB_PICK and STUB_APPDATA environment variables. Each test instance works in
 * its own temp folder, and Dispose clears the variables and deletes that folder. WriteWav writes
 * 16-bit samples that count up from a known start, so the buffers a device delivers can be
 * compared sample for sample after Samples joins them back into shorts. The player test goes
 * through a full folder pick: ChooseFolder raises an activation that PickerApp collects, and
 * handing it to ContinueChooseFolder starts playback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using Obdera.CoreAudio.Common;
using Obdera.Models;
using Obdera.Services;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.UI.Xaml;
using Xunit;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace Obdera.Tests
{
    /// <summary>
    /// Sound from the microphone, the system output and the built-in player, heard through the stand-in devices.
    /// </summary>
    [Collection("env")]
    public class AudioTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, so files from one test never meet another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "obdera-audio-" + Guid.NewGuid().ToString("N"));

        public AudioTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("STUB_APPDATA", Path.Combine(folder, "appdata"));
        }

        public void Dispose()
        {
            // Clearing these keeps a later test in the collection from seeing this test's input
            // file, picked folder or settings location.
            Environment.SetEnvironmentVariable("STUB_AUDIO_INPUT", null);
            Environment.SetEnvironmentVariable("STUB_PICK", null);
            Environment.SetEnvironmentVariable("STUB_APPDATA", null);
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData(false, null)]
        [InlineData(true, "")]
        public void Capture_ReportsTheInputFormatAndDeliversItsSamplesUntilStopped(bool isLocal, string deviceId)
        {
            // 22050 Hz mono for 0.2 s gives 4410 samples, 1000 through 5409.
            var input = WriteWav("input.wav", new WaveFormat(22050, 16, 1), 1000);
            Environment.SetEnvironmentVariable("STUB_AUDIO_INPUT", input);
            Obdera.CoreAudio.Common.WaveFormat reported = null;
            var buffers = new ConcurrentQueue<AudioBufferCapturedEventArgs>();
            var invalid = false;
            // The callbacks receive, in order, the reported format, each captured buffer, and a
            // signal that the device could not be used.
            var stream = new AudioCaptureStream(isLocal, format => reported = format, buffers.Enqueue, () => invalid = true, deviceId);

            stream.Start();
            // 0.3 s of a 0.2 s file: the input loops.
            var heard = SpinWait.SpinUntil(() => buffers.Sum(b => b.BytesRecorded) >= 22050 * 2 * 3 / 10, 5000);
            stream.Stop();
            // Counted right after Stop and compared after a 100 ms pause, so any buffer arriving
            // once stopped fails the test.
            var count = buffers.Count;
            Thread.Sleep(100);

            Assert.True(heard);
            Assert.False(invalid);
            Assert.Equal((22050, (short)16, (short)1), (reported.SampleRate, reported.BitsPerSample, reported.Channels));
            var samples = Samples(buffers);
            // Sample i must be 1000 + i mod 4410, so the input wraps to the file's start with no
            // gap or repeat.
            Assert.Equal(Enumerable.Range(0, samples.Length).Select(i => (short)(1000 + i % 4410)), samples);
            Assert.Equal(count, buffers.Count);
        }

        [Theory]
        [InlineData(false, null, "missing.wav")]
        [InlineData(true, "unknown-device", null)]
        public void Capture_ReportsADeviceThatCannotBeOpened(bool isLocal, string deviceId, string input)
        {
            // The first case points at a file that does not exist; the second leaves the input
            // unset and asks for a device id nothing knows.
            Environment.SetEnvironmentVariable("STUB_AUDIO_INPUT", input == null ? null : Path.Combine(folder, input));
            var invalid = new ManualResetEventSlim();
            var stream = new AudioCaptureStream(isLocal, format => { }, buffer => { }, invalid.Set, deviceId);

            stream.Start();

            // Either way, the invalid callback must fire within 3 s of Start.
            Assert.True(invalid.Wait(3000));
            stream.Stop();
        }

        [Fact]
        public void Player_PlaysThePickedFolderFileAfterFile_AndACancelledPickChangesNothing()
        {
            var music = Path.Combine(folder, "music");
            Directory.CreateDirectory(music);
            // a.wav holds 1600 mono samples at 8000 Hz from 100; b.wav holds 6400 interleaved
            // samples, 12800 bytes, at 16000 Hz from 20000.
            WriteWav("a.wav", new WaveFormat(8000, 16, 1), 100, music);
            WriteWav("b.wav", new WaveFormat(16000, 16, 2), 20000, music);
            var app = new PickerApp();
            var player = SoundPlayer.Current;
            var heard = new ConcurrentQueue<(int SampleRate, int Channels, AudioBufferCapturedEventArgs Buffer)>();
            // Records the player's format at the moment each buffer arrives, which lets the
            // assertions split the buffers by file.
            EventHandler<AudioBufferCapturedEventArgs> handler = (sender, e) => heard.Enqueue((player.WaveFormat.SampleRate, player.WaveFormat.Channels, e));
            player.AudioBufferCaptured += handler;
            try
            {
                Environment.SetEnvironmentVariable("STUB_PICK", music);
                player.ChooseFolder();
                var picked = app.Take();
                Assert.Equal("ChooseSoundFolder", picked.ContinuationData["action"]);
                player.ContinueChooseFolder(picked);

                // Both files play in full, a then b, each with its own format.
                Assert.True(SpinWait.SpinUntil(() => heard.Where(h => h.SampleRate == 16000).Sum(h => h.Buffer.BytesRecorded) >= 12800, 5000));
                // Distinct keeps first-seen order, so this proves a.wav was heard before b.wav.
                Assert.Equal(new[] { 8000, 16000 }, heard.Select(h => h.SampleRate).Distinct());
                // Each 8000 Hz sample appears exactly once, so a.wav played in full without
                // looping.
                Assert.Equal(Enumerable.Range(100, 1600).Select(i => (short)i), Samples(heard.Where(h => h.SampleRate == 8000).Select(h => h.Buffer)));
                Assert.Equal(Enumerable.Range(20000, 6400).Select(i => (short)i), Samples(heard.Where(h => h.Channels == 2).Select(h => h.Buffer)));
                // The chosen folder is saved under "player.folder" in local settings.
                Assert.Equal(music, ApplicationData.Current.LocalSettings.Values["player.folder"]);

                // The second pick runs with STUB_PICK cleared, the cancelled case the test name
                // describes.
                Environment.SetEnvironmentVariable("STUB_PICK", null);
                player.ChooseFolder();
                player.ContinueChooseFolder(app.Take());
                Thread.Sleep(100);

                // No further 16000 Hz bytes, the same saved folder and the same current format
                // show the cancelled pick neither replayed nor changed anything.
                Assert.Equal(12800, heard.Where(h => h.SampleRate == 16000).Sum(h => h.Buffer.BytesRecorded));
                Assert.Equal(music, ApplicationData.Current.LocalSettings.Values["player.folder"]);
                Assert.Equal(16000, player.WaveFormat.SampleRate);
            }
            finally
            {
                // SoundPlayer.Current is shared, so the handler is detached even when an assertion
                // fails.
                player.AudioBufferCaptured -= handler;
            }
        }

        /// <summary>
        /// Writes 0.2 s of 16-bit samples counting up from start.
        /// </summary>
        private string WriteWav(string name, WaveFormat format, short start, string directory = null)
        {
            var path = Path.Combine(directory ?? folder, name);
            using (var writer = new WaveFileWriter(path, format))
            {
                // SampleRate / 5 frames times the channel count is 0.2 s; in stereo the
                // interleaved samples keep counting, left on even offsets and right on odd.
                for (int i = 0; i < format.SampleRate / 5 * format.Channels; i++)
                    writer.WriteSamples(new[] { (short)(start + i) }, 0, 1);
            }
            return path;
        }

        private static short[] Samples(IEnumerable<AudioBufferCapturedEventArgs> buffers)
        {
            // Only the first BytesRecorded bytes of each buffer hold audio; a trailing odd byte is
            // dropped by the halving below.
            var bytes = buffers.SelectMany(b => b.GetBuffer().Take(b.BytesRecorded)).ToArray();
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        /// <summary>
        /// Receives the picker's answer, as App.OnActivated does.
        /// </summary>
        private class PickerApp : Application
        {
            /// <summary>
            /// A blocking collection lets Take wait up to 3 s for an activation that arrives after
            /// the pick is started.
            /// </summary>
            private readonly BlockingCollection<FolderPickerContinuationEventArgs> activations = new BlockingCollection<FolderPickerContinuationEventArgs>();

            protected override void OnActivated(IActivatedEventArgs args)
            {
                // Any other kind of activation is stored as null by the as cast.
                activations.Add(args as FolderPickerContinuationEventArgs);
            }

            public FolderPickerContinuationEventArgs Take()
            {
                Assert.True(activations.TryTake(out var args, 3000));
                return args;
            }
        }
    }
}
