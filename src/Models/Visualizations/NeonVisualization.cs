/*
 * Turns live audio into a ring of glowing line segments over a tinted, noise-textured background.
 * Start must run first, since it creates every field the timer tick and Draw use. On each tick,
 * PopulateSpectrum folds a new FFT frame into a 128-bin spectrum that holds its peaks and then
 * decays them. The tick also advances the colour rotator and the dot chain, then draws through
 * HandleDeviceLost. Each bin sets how long and how thick one segment between neighbouring dots is.
 * Every segment is drawn twice: once sharp, and once thinner under a Gaussian blur as a haze.
 */
using Windows.Foundation;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    using Common;
    using Obdera.Common;
    using Obdera.Models.Visualizations.Shared;
    using Microsoft.Graphics.Canvas;
    using Microsoft.Graphics.Canvas.Effects;
    using Microsoft.Graphics.Canvas.Geometry;
    using System;
    using System.Numerics;
    using System.Threading.Tasks;
    using Windows.Storage.Streams;
    using Windows.UI;
    using Views.Params;

    public class NeonVisualization : Visualization2D, IVisualization
    {
        private NeonParams parameters;
        const int spectrumLength = 128;
        /// <summary>
        /// Peak-held magnitudes. Bins decay between frames rather than reset, so the segments fall
        /// back smoothly.
        /// </summary>
        private double[] spectrum;

        /// <summary>
        /// Takes 256 samples per transform, twice the spectrum length. Only the first 128 output
        /// bins are kept.
        /// </summary>
        private FFT FFT;

        private DotsChain dots;

        private ICanvasImage noise;
        /// <summary>
        /// Makes stroke widths follow the screen area, so segments keep their proportions at any
        /// resolution.
        /// </summary>
        private float resolutionScale;

        private CanvasStrokeStyle strokeStyle;
        private ColorRotator colorRotator;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Neon.png");

        public bool IsPremium => false;

        public string Name => "Neon";

        public override Type ParamsPage => typeof(NeonParamsPage);

        private CustomBackground customBackground;

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new NeonParams();
            
            spectrum = new double[spectrumLength];

            FFT = new FFT(spectrumLength * 2);

            dots = new DotsChain(Width, Height);

            noise = GenerateNoise();

            InitColors();

            // sqrt(W·H)/1440 is 1.0 at 1920×1080, since sqrt(2073600) = 1440. At 3840×2160 it is
            // 2.0, which doubles every stroke width.
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440;

            strokeStyle = new CanvasStrokeStyle()
            {
                StartCap = CanvasCapStyle.Round,
                EndCap = CanvasCapStyle.Round,
            };

            customBackground = new CustomBackground(SwapChain.Device);

            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();

            // Settings can change while suspended, so they are re-read and pushed into the
            // existing rotator instead of rebuilding it.
            parameters = new NeonParams();
            
            colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            dots?.SizeChanged(Width, Height);
            // The turbulence size is tied to Width and Height, so the cached noise is rebuilt for
            // the new dimensions.
            noise = GenerateNoise();
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440;
        }

        void InitColors()
        {
            // The rotator cycles through this palette unless the user picked a fixed colour.
            var powerfullColors = new Color[]
                {
                    Colors.Aqua, Colors.Red, Colors.White, Colors.LightYellow, Colors.Yellow, Colors.Aquamarine, Colors.CornflowerBlue, Colors.PaleVioletRed,
                    Colors.Orange, Colors.Red, Colors.LightGreen, Colors.DeepPink, Colors.SkyBlue, Colors.Violet, Colors.ForestGreen, Colors.DeepSkyBlue, Colors.Cyan
                };

            var rotatorPeriod = parameters.ChangeColorPeriod.TotalSeconds;

            colorRotator = new ColorRotator(parameters.UserColor, parameters.IsColorUserDefined, rotatorPeriod, powerfullColors);
        }

        ICanvasImage GenerateNoise()
        {
            // Eight octaves of low-frequency turbulence, cached so the procedural image is not
            // recomputed every frame.
            var turbulence = new TurbulenceEffect()
            {
                Octaves = 8,
                Frequency = new Vector2(0.004f, 0.005f),
                Size = new Vector2(Width, Height),
                CacheOutput = true
            };

            // Saturation 0 turns the coloured turbulence into greyscale, so it only varies
            // brightness under the tint.
            var noiseEffect = new SaturationEffect()
            {
                Source = turbulence,
                Saturation = 0f,
                CacheOutput = true,
            };

            return noiseEffect;
        }

        protected override async Task TimerTick()
        {
            // State is advanced here, off the UI thread. Only Draw is marshalled through
            // UI.RunAsync.
            PopulateSpectrum();
            colorRotator.ComputeColor();
            dots.CalculatePositions();

            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        void PopulateSpectrum()
        {
            var samples = ReadSamples(spectrumLength * 2);
            // If no samples come in, the previous spectrum is kept unchanged and not decayed.
            if (samples != null && samples.Length > 0)
            {
                var currentSpectrumRecord = FFT.fft(samples);

                var dampingRatio = Settings.Current.IsCustomDampingRatio
                    ? Settings.Current.DampingRatio
                    : 0.8;
                // Catches up on missed frames by compounding the decay. For example, ratio 0.8
                // with 2 skipped frames gives 0.8³ = 0.512.
                if (SkippedFrames > 0)
                {
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
                }

                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Values at or below 0.1 snap to 0, so quiet bins settle instead of decaying
                    // forever. For example, 0.5 decays to 0.4 at ratio 0.8, and a new sample of
                    // 0.6 then replaces it.
                    spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                    var soundSample = (currentSpectrumRecord[i] * FFT.HammingTable[i]).Magnitude;

                    if (spectrum[i] < soundSample)
                    {
                        spectrum[i] = soundSample;
                    }
                }
            }
        }

        void Draw()
        {
            using (var drawingSession = SwapChain.CreateDrawingSession(Colors.Black))
            {
                customBackground.TryDraw(drawingSession, Width, Height);

                var backgroundColor = colorRotator.Color;
                // Alpha 20 of 255 paints the current colour at about 8% opacity over the custom
                // background.
                backgroundColor.A = 20;
                drawingSession.FillRectangle(0,0, Width, Height, backgroundColor);
                
                // The greyscale noise is drawn at 10% opacity across the whole target.
                drawingSession.DrawImage(noise, new Rect(0, 0, Width, Height), new Rect(0, 0, Width, Height), 0.1f, CanvasImageInterpolation.NearestNeighbor);

                // The two command lists let the blurred copy be built separately and filtered as a
                // single image before the sharp lines go on top.
                using (var list = new CanvasCommandList(drawingSession))
                using (var blurredList = new CanvasCommandList(drawingSession))
                {
                    using (var blurredDs = blurredList.CreateDrawingSession())
                    using (var listDs = list.CreateDrawingSession())
                    {
                        for (int i = 0; i < dots.CurrentDots.Count - 1; i++)
                        {
                            var a = dots.CurrentDots[i];
                            var b = i == dots.CurrentDots.Count - 1 ? dots.CurrentDots[0] : dots.CurrentDots[i + 1];

                            // The bins are read in reverse, so the first segment shows bin 127 and
                            // later segments show lower bins.
                            var frequency = spectrum[(spectrumLength - 1) - i];

                            // This scales the segment's length, capped at 1. A bin of 0.4 gives
                            // 0.6, and any bin of 0.67 or more gives the full segment.
                            var dampingScale = (float)Math.Min(frequency * 1.5, 1);

                            var segment = (b - a); 
                            var middle = new Vector2(a.X + segment.X / 2, a.Y + segment.Y / 2);
                            // The line is shrunk about the segment's midpoint. At scale 0.6 it
                            // covers the middle 60%, from 20% to 80% of the way from a to b.
                            var offset1 = (middle - segment * dampingScale / 2);
                            var offset2 = (middle + segment * dampingScale / 2);
                            
                            // Widths are 60 and 25 times the scale times resolutionScale, never
                            // below 1 px. At scale 0.6 and resolution 1.0 that is 36 px sharp and
                            // 15 px for the haze.
                            listDs.DrawLine(offset1, offset2, colorRotator.Color, Math.Max(dampingScale * 60 * resolutionScale, 1), strokeStyle);
                            blurredDs.DrawLine(offset1, offset2, colorRotator.Color, Math.Max(dampingScale * 25 * resolutionScale, 1), strokeStyle);
                        }
                    }

                    using (var hazeEffect = new GaussianBlurEffect())
                    {
                        hazeEffect.Source = blurredList;
                        hazeEffect.BlurAmount = 30;
                        drawingSession.DrawImage(hazeEffect);
                    }

                    // The sharp lines go on after the blur, so the haze sits beneath them.
                    drawingSession.DrawImage(list);
                }
            }
            // Sync interval 0 presents without waiting for vertical blank.
            SwapChain.Present(0);
        }
    }
}
