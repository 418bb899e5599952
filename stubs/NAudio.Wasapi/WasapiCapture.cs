// Stand-in for NAudio.Wasapi's WasapiCapture and WasapiLoopbackCapture: both hear the WAV file named in
// STUB_AUDIO_INPUT (looped, in real time, in 20 ms buffers), or silence when it is unset.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class WasapiCapture : IDisposable
    {
        const int BufferMilliseconds = 20;
        readonly string path;
        volatile bool stopRequested;
        Thread thread;

        public WasapiCapture() : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
        {
        }

        /// <summary>
        /// A missing or unreadable input file fails as a device that is gone: AUDCLNT_E_DEVICE_INVALIDATED.
        /// </summary>
        public WasapiCapture(MMDevice captureDevice)
        {
            // The captureDevice argument is ignored: the format comes from the STUB_AUDIO_INPUT
            // file or is fixed at 48 kHz stereo IEEE float, whereas NAudio uses the device's mix
            // format.
            path = Environment.GetEnvironmentVariable("STUB_AUDIO_INPUT");
            if (string.IsNullOrEmpty(path))
            {
                path = null;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
                return;
            }
            try
            {
                using (var reader = new WaveFileReader(path))
                    WaveFormat = reader.WaveFormat;
            }
            catch (Exception e)
            {
                throw new COMException("The audio endpoint device has been unplugged. (0x88890004)", e) { HResult = unchecked((int)0x88890004) };
            }
        }

        public WaveFormat WaveFormat { get; }

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            if (thread != null)
                throw new InvalidOperationException("Previous recording still in progress");
            stopRequested = false;
            thread = new Thread(Record) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording()
        {
            stopRequested = true;
        }

        public void Dispose()
        {
            StopRecording();
            var recording = thread;
            if (recording != null && recording != Thread.CurrentThread)
                recording.Join();
        }

        /// <summary>
        /// Hands on what the clock says has played since the start; a read error ends the recording with it.
        /// </summary>
        void Record()
        {
            Exception error = null;
            try
            {
                using (var reader = path == null ? null : new WaveFileReader(path))
                {
                    int frame = WaveFormat.BlockAlign;
                    var buffer = new byte[(WaveFormat.SampleRate / 10 + 1) * frame];
                    var clock = Stopwatch.StartNew();
                    long frames = 0;
                    while (!stopRequested)
                    {
                        Thread.Sleep(BufferMilliseconds);
                        long due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate) - frames;
                        int count = (int)Math.Min(due, buffer.Length / frame) * frame;
                        if (count <= 0 || stopRequested)
                            continue;
                        Fill(reader, buffer, count);
                        frames += count / frame;
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            thread = null;
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        static void Fill(WaveFileReader reader, byte[] buffer, int count)
        {
            int filled = 0;
            while (reader != null && reader.Length > 0 && filled < count)
            {
                int read = reader.Read(buffer, filled, count - filled);
                if (read == 0)
                    reader.Position = 0;
                filled += read;
            }
            Array.Clear(buffer, filled, count - filled);
        }
    }

    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture() : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
        }

        /// <summary>
        /// The loopback capture hears the same file or silence as WasapiCapture, not what is
        /// playing on the render device as in NAudio.
        /// </summary>
        public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice)
        {
        }
    }
}
