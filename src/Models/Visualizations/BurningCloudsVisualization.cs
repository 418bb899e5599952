/*
 * Draws spectrum-reacting particle clouds. A timer adds bursts at random positions at a fixed
 * rate, advances the particle system by the real elapsed time and draws it with the current
 * spectrum. Start creates the particle resources asynchronously and begins ticking only if Stop
 * has not been called meanwhile. The surface size scales the particle speeds through
 * resolutionScale.
 */
using Obdera.Common;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    public class BurningCloudsVisualization : Visualization2D, IVisualization
    {
        // Explosions.
        Shared.ParticleSystem cloud;
        /// <summary>
        /// Seconds between bursts. CreateExplosions keeps this rate whatever the tick length is.
        /// </summary>
        const float TimeBetweenExplosions = 0.08f;
        float timeTillExplosion;
        DateTime LastUpdateTime;
        /// <summary>
        /// Set by Stop so that the awaited part of Start does not start the timer after a stop.
        /// </summary>
        bool isStopRequested;

        // Spectrum properties.
        const int spectrumLength = 256;
        double[] spectrum;
        FFT FFT;
        float resolutionScale;

        CustomBackground customBackground;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/BurningClouds/BurningClouds.png");

        public bool IsPremium => false;

        public string Name => "Burning clouds";

        public override async void Start(float width, float height)
        {
            isStopRequested = false;
            base.Start(width, height);

            customBackground = new CustomBackground(SwapChain.Device);
            cloud = new Shared.BurningCloudParticleSystem();
            await cloud.CreateResourcesAsync(SwapChain.Device).ConfigureAwait(false);
            LastUpdateTime = DateTime.Now;
            FFT = new FFT(512);
            spectrum = new double[spectrumLength];
            RecalcScale();

            if (!isStopRequested)
                StartTimer();
        }

        public override void Stop()
        {
            isStopRequested = true;
            customBackground?.Close();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            // Resetting the clock keeps the paused time out of the next elapsed time, which would
            // otherwise add a flood of bursts at once.
            LastUpdateTime = DateTime.Now;
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);


            RecalcScale();
        }

        private void RecalcScale()
        {
            // The scale is 1 at 1920 x 1080, whose geometric mean is 1440, giving initial speeds
            // of 30 to 60. At 1280 x 720 the scale is 0.667 and speeds are 20 to 40.
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440;
            cloud.minInitialSpeed = 30 * resolutionScale;
            cloud.maxInitialSpeed = 60 * resolutionScale;
        }

        protected override async Task TimerTick()
        {
            // Populate.
            PopulateSpectrum();

            // Update.
            TimeSpan timeSpan = DateTime.Now - LastUpdateTime;
            float elapsedTime = (float)timeSpan.TotalSeconds;
            CreateExplosions(elapsedTime);
            cloud.Update(elapsedTime);

            await UI.RunAsync(() => HandleDeviceLost(Draw));
            // This moves on by exactly the elapsed time used above, so the next elapsed time
            // includes the time spent drawing.
            LastUpdateTime += timeSpan;
        }

        private void PopulateSpectrum()
        {
            // 512 resampled samples fill the 512-point FFT, and the 256 slots take its first half,
            // one bin each. Levels decay by the ratio raised to SkippedFrames + 1 and hold peaks.
            // With no samples, the old levels stay.
            var readSamples = ReadResampledSamples(512, 32000);
            if (readSamples == null || readSamples.Length == 0)
                return;
            var complex = FFT.fft(readSamples);
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            if (SkippedFrames > 0)
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            for (int i = 0; i < spectrum.Length; i++)
            {
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                var magnitude = (complex[i] * (System.Numerics.Complex)FFT.HammingTable[i]).Magnitude;
                if (spectrum[i] < magnitude)
                    spectrum[i] = magnitude;
            }
        }

        private void CreateExplosions(float elapsedTime)
        {
            timeTillExplosion -= elapsedTime;

            // The loop adds every burst that is due. Starting from 0 with 0.2 s elapsed, the
            // counter goes -0.2, -0.12, -0.04, 0.04, which adds three bursts and carries 0.04 s
            // into the next tick.
            while (timeTillExplosion < 0)
            {
                Vector2 position = new Vector2(Width, Height);
                position.X *= Common.Utilities.RandomBetween(0, 1);
                position.Y *= Common.Utilities.RandomBetween(0, 1);

                cloud.AddParticles(position);

                timeTillExplosion += TimeBetweenExplosions;
            }
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Color.FromArgb(255, 0, 0, 0)))
            {
                // The background goes first so the clouds are drawn over it.
                customBackground.TryDraw(ds, Width, Height);
                cloud.Draw(ds, spectrum, 0.5f, resolutionScale);
            }
            SwapChain.Present(0);
        }
    }
}
