// Stand-in for NAudio.Wasapi's WasapiOut: reads its provider at real-time pace and discards the samples;
// PlaybackStopped is raised when the provider ends or Stop is called.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WasapiOut : IDisposable
    {
        IWaveProvider source;
        Thread thread;
        volatile PlaybackState state;

        public PlaybackState PlaybackState => state;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            // This only stores the provider, with no format check or device set-up, unlike NAudio,
            // which initialises the audio client here and can fail on an unsupported format.
            source = waveProvider;
        }

        public void Play()
        {
            if (state != PlaybackState.Stopped)
                return;
            state = PlaybackState.Playing;
            thread = new Thread(Render) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            if (state == PlaybackState.Stopped)
                return;
            state = PlaybackState.Stopped;
            var playing = thread;
            if (playing != null && playing != Thread.CurrentThread)
                playing.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        void Render()
        {
            Exception error = null;
            try
            {
                var format = source.WaveFormat;
                int frame = format.BlockAlign;
                var buffer = new byte[(format.SampleRate / 10 + 1) * frame];
                var clock = Stopwatch.StartNew();
                long frames = 0;
                while (state != PlaybackState.Stopped)
                {
                    Thread.Sleep(10);
                    long due = (long)(clock.Elapsed.TotalSeconds * format.SampleRate) - frames;
                    int count = (int)Math.Min(due, buffer.Length / frame) * frame;
                    if (count <= 0)
                        continue;
                    // The samples read are dropped, and none reach a device.
                    int read = source.Read(buffer, 0, count);
                    if (read == 0)
                        break;
                    frames += read / frame;
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            state = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
