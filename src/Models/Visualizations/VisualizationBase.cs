/*
 * Base for visualizations that owns the frame timer and the latest captured audio buffer.
 * StartTimer, Pause, Resume and Stop share timerLock, and each running loop has its own
 * cancellation source. Pause cancels the loop but keeps the started flag so Resume can begin a new
 * one, while Stop sets a flag that blocks later starts and resumes. TimerLoop awaits each
 * TimerTick before scheduling the next against a stopwatch, and records missed periods in
 * SkippedFrames. ProcessData stores the newest buffer and format, which the two read methods turn
 * into mono complex samples.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using Obdera.Common;
using Obdera.CoreAudio.Common;
using Obdera.Services;

namespace Obdera.Models.Visualizations
{
    public abstract class VisualizationBase : BindableBase
    {
        private SwapChainPanel swapChainPanel;

        protected const int syncInterval = 0;
        /// <summary>
        /// Period of the frame timer in milliseconds, shared by the 2D and 3D visualizations.
        /// </summary>
        protected const int timerInterval = 16;

        /// <summary>
        /// Guards timer, timerStarted and stopped across the start, pause, resume and stop calls.
        /// </summary>
        private readonly object timerLock = new object();
        /// <summary>
        /// Source of the running loop; null before the first start, while paused and after Stop.
        /// </summary>
        private CancellationTokenSource timer;
        /// <summary>
        /// Set by StartTimer; Resume starts a loop only if this is true.
        /// </summary>
        private bool timerStarted;
        private bool stopped;

        /// <summary>
        /// Timer periods that went by while the previous tick (with its draw) was still running.
        /// </summary>
        protected int SkippedFrames { get; private set; }

        public virtual Type ParamsPage
        {
            get { return null; }
        }

        public SwapChainPanel SwapChainPanel
        {
            get { return this.swapChainPanel; }
            protected set { this.SetProperty(ref this.swapChainPanel, value); }
        }

        protected AudioBufferCapturedEventArgs CapturedAudioBuffer { get; set; }
        protected WaveFormat AudioWaveFormat { get; set; }
        protected float Width { get; set; }
        protected float Height { get; set; }

        public bool IsFavorite
        {
            get { return Favorites.Current.IsFavorite(this.GetType().ToString()); }
        }

        /// <summary>
        /// Only the swap chain is set up here; subclasses call StartTimer themselves once their
        /// resources exist.
        /// </summary>
        public virtual void Start(float width, float height)
        {
            this.InitSwapChain(width, height);
        }

        public virtual void SizeChanged(float width, float height)
        {
            // While the window is hidden, the swap chain is not rebuilt on resize.
            if (Windows.UI.Xaml.Window.Current.Visible == true)
            {
                this.InitSwapChain(width, height);
            }
        }

        protected virtual void InitSwapChain(float width, float height)
        {
        }

        /// <summary>
        /// Runs on a thread-pool thread; the next tick starts only after this one completed.
        /// </summary>
        protected abstract Task TimerTick();

        protected void StartTimer()
        {
            lock (this.timerLock)
            {
                if (this.stopped) return;
                this.timerStarted = true;
                this.RunTimer();
            }
        }

        private void RunTimer()
        {
            // Keeps a second loop from starting while one is registered.
            if (this.timer != null) return;
            // The token is captured for this loop alone, so Pause or Stop replacing timer still
            // cancels this loop.
            var cancellation = this.timer = new CancellationTokenSource();
            Task.Run(() => this.TimerLoop(cancellation.Token));
        }

        private async Task TimerLoop(CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            // Absolute deadline in stopwatch milliseconds. It advances by whole periods, so ticks
            // do not drift.
            long due = timerInterval;
            this.SkippedFrames = 0;
            while (!token.IsCancellationRequested)
            {
                var wait = due - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    try { await Task.Delay((int)wait, token); }
                    catch (TaskCanceledException) { break; }
                }

                // Example: with due at 16 ms and the clock at 50 ms after a slow tick, missed = 34
                // / 16 = 2. Due moves to 16 + 3 × 16 = 64 ms and SkippedFrames is 2. A delay
                // returning 1 ms late gives missed = 0.
                long missed = (clock.ElapsedMilliseconds - due) / timerInterval;
                this.SkippedFrames = (int)missed;
                due += (missed + 1) * timerInterval;
                try
                {
                    // Awaited, so ticks never overlap within one loop.
                    await this.TimerTick();
                }
                catch (Exception e)
                {
                    // A failing tick is logged and the loop carries on with the next one.
                    Console.Error.WriteLine(this.GetType().Name + " tick: " + e);
                }
            }
        }

        /// <summary>
        /// Stops the ticks and keeps every resource.
        /// </summary>
        public virtual void Pause()
        {
            lock (this.timerLock)
            {
                // Cancel ends a pending delay at once; a tick already running finishes before the
                // loop sees the token.
                this.timer?.Cancel();
                this.timer = null;
            }
        }

        /// <summary>
        /// Restarts the ticks only when they had been started and not stopped.
        /// </summary>
        public virtual void Resume()
        {
            lock (this.timerLock)
            {
                if (this.timerStarted && !this.stopped) this.RunTimer();
            }
        }

        /// <summary>
        /// Ends the ticks for good; a Resume after it does nothing.
        /// </summary>
        public virtual void Stop()
        {
            lock (this.timerLock)
            {
                this.stopped = true;
                this.timer?.Cancel();
                this.timer = null;
            }
        }

        protected bool IsStopped
        {
            get { return this.stopped; }
        }

        public void ProcessData(AudioBufferCapturedEventArgs capturedAudioBuffer, WaveFormat waveFormat)
        {
            // Only stores references; the read methods use whatever buffer and format were stored
            // last.
            this.CapturedAudioBuffer = capturedAudioBuffer;
            this.AudioWaveFormat = waveFormat;
        }

        protected Complex[] ReadSamples(int count)
        {
            if (this.CapturedAudioBuffer is null || this.CapturedAudioBuffer.BytesRecorded == 0)
            {
                return null;
            }

            Complex[] result = new Complex[count];

            int resultIndex = 0;

            // Bytes per frame across all channels, for example stereo 16-bit gives 4.
            int sampleSize = this.AudioWaveFormat.Channels * this.AudioWaveFormat.BitsPerSample / 8;

            var buffer = this.CapturedAudioBuffer.GetBuffer();
            byte[] byteSample = new byte[4];
            // The bound stops one frame before the end of the recorded bytes. If the buffer runs
            // short, the remaining result entries stay zero.
            for (int i = 0; i < this.CapturedAudioBuffer.BytesRecorded - sampleSize; i += sampleSize)
            {
                if (resultIndex >= result.Length)
                {
                    break;
                }

                float sampleValue = 0;
                for (int channelIndex = 0; channelIndex < this.AudioWaveFormat.Channels; channelIndex++)
                {
                    var sampleOffset = i + channelIndex * this.AudioWaveFormat.BitsPerSample / 8;

                    if (this.AudioWaveFormat.BitsPerSample == 16)
                    {
                        sampleValue += BitConverter.ToInt16(buffer, sampleOffset) / 32768f;
                    }
                    else if (this.AudioWaveFormat.BitsPerSample == 24)
                    {
                        // The three bytes go to the top of byteSample, so the sign is kept; the low
                        // byte stays zero from allocation.
                        System.Array.Copy(buffer, sampleOffset, byteSample, 1, 3);
                        sampleValue += BitConverter.ToInt32(byteSample, 0) / 2147483648f;
                    }
                    else
                    {
                        // Any depth other than 16 or 24 bits is read as a 32-bit float.
                        sampleValue += BitConverter.ToSingle(buffer, sampleOffset);
                    }
                }

                // Channels are averaged into one mono value, then scaled by the user multiplier.
                sampleValue /= this.AudioWaveFormat.Channels;
                result[resultIndex++] = sampleValue * Settings.Current.Multiplier;
            }

            return result;
        }

        /// This method makes no attempt to avoid aliasing.
        protected Complex[] ReadResampledSamples(int count, int outputSampleRate = 32000)
        {
            if (this.CapturedAudioBuffer is null || this.CapturedAudioBuffer.BytesRecorded == 0)
            {
                return null;
            }

            // No upsampling: lower or equal source rates take the direct path, which also skips
            // the 0.6 amplification.
            if (this.AudioWaveFormat.SampleRate <= outputSampleRate)
            {
                return this.ReadSamples(count);
            }

            Complex[] result = new Complex[count];

            int sampleSize = this.AudioWaveFormat.Channels * this.AudioWaveFormat.BitsPerSample / 8;

            var buffer = this.CapturedAudioBuffer.GetBuffer();
            byte[] byteSample = new byte[4];
            const float outputAmplification = 0.6f;
            // Source frames per output sample, for example 48000 / 32000 = 1.5.
            float ratio = (float)this.AudioWaveFormat.SampleRate / outputSampleRate;

            for (int resultIndex = 0; resultIndex < count; resultIndex++)
            {
                // Nearest lower frame: with ratio 1.5, output 3 reads frame 4 (from 4.5), at byte
                // 4 × sampleSize.
                var bufferIndex = (int)(resultIndex * ratio) * sampleSize;
                // Stops when the next frame would pass the recorded data; later entries stay zero.
                if (bufferIndex >= this.CapturedAudioBuffer.BytesRecorded - sampleSize)
                {
                    break;
                }

                float sampleValue = 0;
                for (int channelIndex = 0; channelIndex < this.AudioWaveFormat.Channels; channelIndex++)
                {
                    var sampleOffset = bufferIndex + channelIndex * this.AudioWaveFormat.BitsPerSample / 8;

                    if (this.AudioWaveFormat.BitsPerSample == 16)
                    {
                        sampleValue += BitConverter.ToInt16(buffer, sampleOffset) / 32768f * outputAmplification;
                    }
                    else if (this.AudioWaveFormat.BitsPerSample == 24)
                    {
                        System.Array.Copy(buffer, sampleOffset, byteSample, 1, 3);
                        sampleValue += BitConverter.ToInt32(byteSample, 0) / 2147483648f * outputAmplification;
                    }
                    else
                    {
                        sampleValue += BitConverter.ToSingle(buffer, sampleOffset) * outputAmplification;
                    }
                }

                sampleValue /= this.AudioWaveFormat.Channels;
                result[resultIndex] = sampleValue * Settings.Current.Multiplier;
            }

            return result;
        }

        public async Task ToggleFavorite()
        {
            await Favorites.Current.ToggleFavorite(this.GetType().ToString());
            // Raised after the await so bindings read the updated favorite state.
            this.OnPropertyChanged(nameof(IsFavorite));
        }
    }
}
