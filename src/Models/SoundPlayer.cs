using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Obdera.CoreAudio.Common;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace Obdera.Models
{
    /// <summary>
    /// Built-in music player: plays the audio files of a chosen folder one after another and hands every
    /// buffer it sends to the output to the visualizations.
    /// </summary>
    public class SoundPlayer
    {
        private const string FolderKey = "player.folder";
        private static readonly string[] Extensions = { ".wav", ".aif", ".aiff" };
        private static readonly Lazy<SoundPlayer> current = new Lazy<SoundPlayer>(() => new SoundPlayer());
        private readonly object sync = new object();
        private string[] files = new string[0];
        private int index;
        private int generation;
        private WasapiOut output;
        private WaveStream reader;

        public static SoundPlayer Current { get { return current.Value; } }

        /// <summary>
        /// Raised on the output's thread with each buffer sent to the output.
        /// </summary>
        public event EventHandler<AudioBufferCapturedEventArgs> AudioBufferCaptured;

        /// <summary>
        /// Format of the file playing, set before its first buffer.
        /// </summary>
        public WaveFormat WaveFormat { get; private set; }

        private SoundPlayer()
        {
            // The folder chosen last plays again when the app starts.
            var values = ApplicationData.Current.LocalSettings.Values;
            if (values.ContainsKey(FolderKey))
                PlayFolder(() => StorageFolder.GetFolderFromPathAsync((string)values[FolderKey]).AsTask());
        }

        /// <summary>
        /// Opens the folder picker; the app's activation answers with ContinueChooseFolder.
        /// </summary>
        public void ChooseFolder()
        {
            var picker = new FolderPicker();
            foreach (var extension in Extensions)
                picker.FileTypeFilter.Add(extension);
            picker.ContinuationData["action"] = "ChooseSoundFolder";
            picker.PickFolderAndContinue();
        }

        /// <summary>
        /// Keeps the picked folder and plays it; a cancelled pick changes nothing.
        /// </summary>
        public void ContinueChooseFolder(FolderPickerContinuationEventArgs args)
        {
            if (args == null || args.Folder == null)
                return;
            ApplicationData.Current.LocalSettings.Values[FolderKey] = args.Folder.Path;
            PlayFolder(() => Task.FromResult(args.Folder));
        }

        /// <summary>
        /// Plays the playable files of the folder in name order; a folder that is gone plays nothing, and
        /// a folder chosen later wins over one still being listed.
        /// </summary>
        private async void PlayFolder(Func<Task<StorageFolder>> getFolder)
        {
            int call = Interlocked.Increment(ref generation);
            string[] found;
            try
            {
                found = (await (await getFolder()).GetFilesAsync())
                    .Select(file => file.Path)
                    .Where(path => Extensions.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (Exception)
            {
                return;
            }
            lock (sync)
            {
                if (call != generation)
                    return;
                files = found;
                index = 0;
                PlayNext();
            }
        }

        private void Output_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // The output's own thread never waits for the lock, so stopping an output under it cannot deadlock.
            Task.Run(() =>
            {
                lock (sync)
                {
                    if (sender == output)
                        PlayNext();
                }
            });
        }

        /// <summary>
        /// Stops the file playing and starts the next readable one, if any.
        /// </summary>
        private void PlayNext()
        {
            if (output != null)
            {
                output.PlaybackStopped -= Output_PlaybackStopped;
                output.Dispose();
                output = null;
            }
            reader?.Dispose();
            reader = null;
            while (index < files.Length && reader == null)
            {
                var path = files[index++];
                try
                {
                    reader = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? new WaveFileReader(path) : new AiffFileReader(path);
                }
                catch (Exception)
                {
                }
            }
            if (reader == null)
                return;
            WaveFormat = reader.WaveFormat;
            output = new WasapiOut();
            output.PlaybackStopped += Output_PlaybackStopped;
            output.Init(new CapturingProvider(this, reader));
            output.Play();
        }

        /// <summary>
        /// Raises AudioBufferCaptured with each buffer the output reads.
        /// </summary>
        private class CapturingProvider : IWaveProvider
        {
            private readonly SoundPlayer player;
            private readonly IWaveProvider source;

            public CapturingProvider(SoundPlayer player, IWaveProvider source)
            {
                this.player = player;
                this.source = source;
            }

            public WaveFormat WaveFormat { get { return source.WaveFormat; } }

            public int Read(byte[] buffer, int offset, int count)
            {
                int read = source.Read(buffer, offset, count);
                if (read > 0)
                {
                    var captured = new byte[read];
                    Array.Copy(buffer, offset, captured, 0, read);
                    player.AudioBufferCaptured?.Invoke(player, new AudioBufferCapturedEventArgs(captured, read));
                }
                return read;
            }
        }
    }
}
