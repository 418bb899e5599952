/*
 * Animates confetti circles whose sizes follow the audio spectrum. Start allocates the spectrum
 * buffer, FFT, circles and background, then starts the timer. Each TimerTick folds new samples
 * into a damped, peak-held spectrum, moves the circles and sizes circle i from bin i plus the
 * average level. It then dispatches Draw to the UI thread, which paints the background, a blurred
 * glow layer and the sharp gradient circles, then presents. SizeChanged rebuilds the circles for
 * the new dimensions.
 */
using Obdera.Common;
using Obdera.Models.Visualizations.Shared;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class ConfettiVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// There are 128 bins, one per circle; the FFT takes twice this many samples, and bins
        /// 0..127 of its output are used.
        /// </summary>
        private const int spectrumLength = 128;
        private double[] spectrum;
        private FFT FFT;

        private IList<ConfettiCircle> circles;
        private CustomBackground customBackground;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Confetti.png");
        public bool IsPremium => false;
        public string Name => "Confetti";

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            spectrum = new double[spectrumLength];
            FFT = new FFT(spectrumLength * 2);
            circles = ConfettiCircle.GenerateList(spectrumLength, Width, Height, SwapChain.Device);
            customBackground = new CustomBackground(SwapChain.Device);

            // The timer starts last, so the first tick finds the spectrum, FFT and circles already
            // allocated.
            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            base.Stop();
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            circles = ConfettiCircle.GenerateList(spectrumLength, Width, Height, SwapChain);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum();

            var avgIntensity = spectrum.Average();
            // Converts spectrum values to pixels relative to the mean side length: for 1920x1080,
            // (3000 / 2) / 64 gives about 23.4. A bin of 1.0 then adds about 23 px, and an average
            // of 1.0 adds about 70 px over the 2 px minimum.
            var radiusScale = (Width + Height) / 2 / (spectrumLength / 2);

            // Circles are indexed by spectrum bin, so the list must hold at least spectrumLength
            // entries.
            for (var i = 0; i < spectrum.Length; i++)
            {
                var circle = circles[i];
                circle.Move(Width, Height);

                // The bigger we get the faster we grow
                circle.Radius = (float)(2 + (avgIntensity * radiusScale * 3) + (spectrum[i] * radiusScale));
            }

            await UI.RunAsync(new DispatchedHandler(() => HandleDeviceLost(Draw)));
        }

        private void PopulateSpectrum()
        {
            // A null or empty read returns early, so the spectrum neither decays nor updates on
            // that tick.
            var wave = ReadSamples(spectrumLength * 2);
            if (wave == null || wave.Length == 0) return;

            var freq = FFT.fft(wave);

            var dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            // Makes up for dropped ticks: 0.8 with two skipped frames becomes 0.8^3 = 0.512, the
            // same as three normal decays.
            if (SkippedFrames > 0) dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);

            for (var i = 0; i < spectrum.Length; i++)
            {
                // Calculate damping
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                // Calculate the peak value
                var val = (freq[i] * FFT.HammingTable[i]).Magnitude;
                // A louder new magnitude replaces the decayed value at once, while quieter input
                // lets it fall gradually. Values at or below 0.1 snap to zero.
                if (spectrum[i] < val) spectrum[i] = val;
            }
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                customBackground.TryDraw(ds, Width, Height);

                using (var cl = new CanvasCommandList(ds))
                using (var borders = new CanvasCommandList(ds))
                {
                    using (CanvasDrawingSession borderDrawingSession = borders.CreateDrawingSession())
                    using (CanvasDrawingSession clDrawingSession = cl.CreateDrawingSession())
                    {
                        foreach (var circle in circles)
                        {
                            // Glow layer: each circle is drawn at 1.4 times its radius in its
                            // gradient's first stop color, then blurred below into a soft halo.
                            borderDrawingSession.FillCircle(circle.PosX, circle.PosY, circle.Radius * 1.4f, circle.Brush.Stops[0].Color);

                            // The gradient runs from the circle's bottom edge to its top. It is
                            // re-anchored every frame because the circle moves and resizes.
                            circle.Brush.StartPoint = new System.Numerics.Vector2(0, circle.PosY + circle.Radius);
                            circle.Brush.EndPoint = new System.Numerics.Vector2(0, circle.PosY - circle.Radius);

                            clDrawingSession.FillCircle(circle.PosX, circle.PosY, circle.Radius, circle.Brush);
                        }
                    }

                    using (var gaussianBlurEffect = new GaussianBlurEffect())
                    {
                        gaussianBlurEffect.Source = borders;
                        gaussianBlurEffect.BlurAmount = 10f;
                        gaussianBlurEffect.Optimization = EffectOptimization.Default;
                        ds.DrawImage(gaussianBlurEffect);
                    }

                    // draw circles on top of borders, so that we have hard borders
                    ds.DrawImage(cl);
                }
            }

            SwapChain.Present(0);
        }
    }
}
