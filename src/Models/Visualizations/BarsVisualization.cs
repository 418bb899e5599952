/*
 * Draws an audio spectrum as vertical bars standing on a baseline three quarters of the way down,
 * with drifting stars behind them and a rippled, darkened reflection below. Start sizes the
 * spectrum and FFT from the parameters and builds the reflection effect chain once. Configure
 * derives bar spacing, stars and brush geometry from the surface size, and it runs again on resize
 * and when Resume sees a new bar count. Each timer tick folds fresh FFT magnitudes into the
 * decaying spectrum, scrolls the noise, moves the stars, then draws on the UI thread. SizeChanged
 * and the timer rely on the brushes, effects and parameters that Start creates.
 */
using Obdera.Common;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    public class BarsVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Horizontal distance each star moves per timer tick. UpdateStars wraps a star back to x =
        /// 0 once it reaches Width.
        /// </summary>
        const float starShift = 0.3f;

        /// <summary>
        /// Number of spectrum slots. It stays 32 unless the bar count exceeds 32, and then it
        /// equals the count.
        /// </summary>
        protected int spectrumLength = 32;
        protected int visibleFreqCount = 24;
        /// <summary>
        /// FFT bins averaged into each slot. With 32 slots this is 16, so the FFT size
        /// spectrumLength * samplesPerMag * 2 is 1024. With 64 bars it becomes 512 / 64 = 8, again
        /// 1024, and with 100 bars it is 5, giving 1000.
        /// </summary>
        int samplesPerMag = 16;

        private BarsParams parameters;

        DateTime startDate;

        /// <summary>
        /// Per-slot levels with peak hold: each tick decays them and lifts any slot whose new
        /// magnitude is higher.
        /// </summary>
        private double[] spectrum;
        private FFT FFT;

        Vector2[] Stars;
        ICanvasBrush barsBrush;
        CanvasLinearGradientBrush backBrush;
        /// <summary>
        /// Step is the horizontal pitch of one bar and LineWidth its filled width. LoopStep is how
        /// many slots the drawing loops advance per bar. Configure sets all three.
        /// </summary>
        float Step, LineWidth;
        int LoopStep;

        #region Effects

        /// <summary>
        /// Reflection chain: mirror flips and squashes the bars image, translate shifts it down by
        /// Height, and waterAnimation darkens, tints and displaces it with the scrolling noise.
        /// </summary>
        Transform2DEffect noise;
        Transform2DEffect mirror;
        Transform2DEffect translate;
        Transform2DEffect waterAnimation;

        #endregion

        CustomBackground customBackground;

        #region IVisualization

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Bars.png");

        public bool IsPremium => false;

        public string Name => "Bars";

        public override Type ParamsPage => typeof(BarsParamsPage);

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new BarsParams();

            visibleFreqCount = parameters.Count;

            // Up to 32 bars keep the default 32 slots and 16 bins per slot. More bars get one slot
            // each and fewer bins per slot, so the FFT stays near 1024 samples.
            if (visibleFreqCount > 32)
            {
                spectrumLength = visibleFreqCount;
                samplesPerMag = 512 / spectrumLength;
            }

            spectrum = new double[spectrumLength];
            FFT = new FFT(spectrumLength * samplesPerMag * 2);

            backBrush = new CanvasLinearGradientBrush(SwapChain, Colors.Black, Color.FromArgb(255, 0, 0, 80));
            InitBarsBrush();

            // Tiled turbulence that serves as the displacement map. TimerTick scrolls it upward
            // through its transform, which makes the reflection ripple.
            noise = new Transform2DEffect
            {
                Source = new BorderEffect
                {
                    ExtendX = CanvasEdgeBehavior.Wrap,
                    ExtendY = CanvasEdgeBehavior.Wrap,
                    Source = new TurbulenceEffect
                    {
                        Frequency = new Vector2(0.0209f, 0.0209f),
                        Size = new Vector2(500, 800)
                    }
                },
            };

            // A y-scale of -0.3 flips and compresses the image. With the translation by Height set
            // in Configure, a point at y maps to Height - 0.3y. With Height 800, the baseline at
            // 600 lands at 620 and the top edge lands at 800.
            mirror = new Transform2DEffect
            {
                TransformMatrix = Matrix3x2.CreateScale(1, -0.3f)
            };

            translate = new Transform2DEffect
            {
                Source = mirror
            };

            // The colour matrix halves every channel including alpha and adds 0.25 to blue, so the
            // reflection is fainter and bluer than the bars. The displacement map then offsets its
            // pixels according to the noise, with an amount of 20.
            waterAnimation = new Transform2DEffect
            {
                Source = new DisplacementMapEffect
                {
                    Source = new ColorMatrixEffect
                    {
                        Source = translate,
                        ColorMatrix = new Matrix5x4
                        {
                            M11 = 0.5f,
                            M22 = 0.5f,
                            M33 = 0.5f,
                            M44 = 0.5f,
                            M53 = 0.25f
                        }
                    },
                    Displacement = noise,
                    Amount = 20
                }
            };
            // Configure needs backBrush, barsBrush and translate, so it runs only after they are
            // created above.
            Configure();
            customBackground = new CustomBackground(SwapChain.Device);
            startDate = DateTime.Now;
            StartTimer();
        }

        /// <summary>
        /// Replaces the bar brush from the current parameters, disposing the old one first. A
        /// custom colour gets a solid brush; any other type gets a rainbow gradient whose start or
        /// end point is set afterwards by Configure or Resume.
        /// </summary>
        private void InitBarsBrush()
        {
            barsBrush?.Dispose();
            if (parameters.Brush == BarsBrushType.Custom)
            {
                barsBrush = new CanvasSolidColorBrush(SwapChain, parameters.UserColor);
            }
            else
            {
                barsBrush = new CanvasLinearGradientBrush(SwapChain, new[]
                            {
                                                new CanvasGradientStop { Color = Colors.Red, Position = 0 },
                                                new CanvasGradientStop { Color = Colors.Orange, Position = 0.16f},
                                                new CanvasGradientStop { Color = Colors.Yellow, Position = 0.33f },
                                                new CanvasGradientStop {Color = Colors.Green, Position = 0.49f},
                                                new CanvasGradientStop { Color = Colors.Aqua, Position = 0.67f},
                                                new CanvasGradientStop { Color = Colors.Blue, Position = 0.83f},
                                                new CanvasGradientStop { Color = Colors.Violet, Position = 1f}
                                            });
            }
        }

        public override void Stop()
        {
            customBackground?.Close();
            base.Stop();
        }

        public override void Resume()
        {
            // Parameters are read again and the brush is rebuilt, so the brush type, colour and
            // count in effect now are used.
            parameters = new BarsParams();
            InitBarsBrush();
            if (parameters.Brush == BarsBrushType.Horizontal)
                (barsBrush as CanvasLinearGradientBrush).EndPoint = new Vector2(Width, 0);
            else if (parameters.Brush == BarsBrushType.Vertical)
                (barsBrush as CanvasLinearGradientBrush).StartPoint = new Vector2(0, Height * 0.75f);

            // Slots and FFT are rebuilt only when the bar count changed, and the spectrum restarts
            // at zero. Unlike Start, spectrumLength is reset to 32 first and samplesPerMag is
            // always recomputed, so 24 bars after 64 gives 32 slots of 16 bins.
            if (visibleFreqCount != parameters.Count)
            {
                visibleFreqCount = parameters.Count;
                spectrumLength = 32;
                if (visibleFreqCount > 32)
                {
                    spectrumLength = visibleFreqCount;
                }
                samplesPerMag = 512 / spectrumLength;
                spectrum = new double[spectrumLength];
                FFT = new FFT(spectrumLength * samplesPerMag * 2);
                // The bar slots follow the new count.
                Configure();
            }
            base.Resume();
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            // Bar pitch, stars, gradient geometry and the reflection offset all depend on the
            // size.
            Configure();
        }

        private void InitStars()
        {
            // About one star per 20000 square pixels: 1920 x 1080 gives 103. Stars are placed
            // randomly across the width and within the top 75% of the height.
            Stars = new Vector2[(int)(Width * Height / 20000)];
            for (int i = 0; i < Stars.Length; i++)
            {
                Vector2 starPos = new Vector2(Width, Height);
                starPos.X *= Utilities.RandomBetween(0, 1);
                starPos.Y *= Utilities.RandomBetween(0, 0.75f);
                Stars[i] = starPos;
            }
        }

        private void Configure()
        {
            InitStars();

            if (parameters.Brush == BarsBrushType.Horizontal)
                (barsBrush as CanvasLinearGradientBrush).EndPoint = new Vector2(Width, 0);
            else if (parameters.Brush == BarsBrushType.Vertical)
                (barsBrush as CanvasLinearGradientBrush).StartPoint = new Vector2(0, Height * 0.75f);
            if (backBrush != null)
                backBrush.StartPoint = new Vector2(0, Height);
            if (translate != null)
                translate.TransformMatrix = Matrix3x2.CreateTranslation(0, Height);

            // With Width 1000 and 24 bars, Step is 40 and LineWidth is 34, leaving a 6-pixel gap.
            // With Width 250, Step is 10 and LineWidth rounds up to 9. That gap of 1 is under 3
            // and Step is at least 8, so LineWidth drops to 7.
            Step = Width / (visibleFreqCount + 1);
            LineWidth = (float)Math.Ceiling(Step * 0.85);
            if (Step - LineWidth < 3 && Step >= 8)
                LineWidth = Step - 3;

            // LoopStep is 1 unless the width left after one step is under twice the bar count. For
            // example, 24 bars over Width 1000 give ceil(24 / 960 * 2) = 1, so every slot is
            // drawn.
            LoopStep = (int)Math.Ceiling(visibleFreqCount / (Width - Step) * 2);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);

            var elapsedTime = DateTime.Now - startDate;
            var val = elapsedTime.TotalSeconds;

            // The noise scrolls up 30 pixels per second of wall time since Start, whatever the
            // tick rate.
            noise.TransformMatrix = Matrix3x2.CreateTranslation(0, -(float)val * 30);

            UpdateStars();

            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        private void PopulateSpectrum(int multiplier)
        {
            int size = spectrumLength * multiplier * 2;
            // More than 24 bars uses the resampled read at 32000. In both cases the sample count
            // equals the FFT size built for the current slots.
            var readSamples = visibleFreqCount > 24 ? ReadResampledSamples(size, 32000) : ReadSamples(size);
            // With no samples the spectrum is left untouched, so the bars freeze rather than
            // decay.
            if (readSamples == null || readSamples.Length == 0)
                return;
            var complex = FFT.fft(readSamples);
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.9;
            // Raising the ratio to the power SkippedFrames + 1 applies the decay of every missed
            // tick at once. With 0.9 and two skipped frames, levels fall by 0.9^3 = 0.729.
            if (SkippedFrames > 0)
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            for (int i = 0; i < spectrum.Length; i++)
            {
                // Levels at or below 0.1 snap to zero instead of shrinking toward it.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                double sum = 0;
                // Each slot averages its own run of multiplier bins from the first half of the FFT
                // output, each weighted by FFT.HammingTable. For example, slot 2 with multiplier
                // 16 covers bins 32 to 47.
                for (int j = 0; j < multiplier; j++)
                {
                    int idx = i * multiplier + j;
                    sum += (complex[idx] * (System.Numerics.Complex)FFT.HammingTable[idx]).Magnitude;
                }
                sum /= multiplier;
                // Only a higher new value replaces the decayed level, which gives a fast rise and
                // a slow fall.
                if (spectrum[i] < sum)
                    spectrum[i] = sum;
            }
        }

        private void UpdateStars()
        {
            for (int i = 0; i < Stars.Length; i++)
            {
                Stars[i].X += starShift;
                if (Stars[i].X >= Width)
                    Stars[i].X = 0;
            }
        }

        /// <summary>
        /// Builds a bars layer as a command list holding the stars, a blurred white copy of the
        /// bars as glow, and then the brushed bars. The layer feeds the mirror, and the frame is
        /// composed as background, then reflection, then bars.
        /// </summary>
        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                using (var bars = new CanvasCommandList(ds))
                {
                    using (var ds2 = bars.CreateDrawingSession())
                    {
                        DrawStars(ds2);

                        using (var commandList = new CanvasCommandList(ds))
                        {
                            using (var commandSession = commandList.CreateDrawingSession())
                            {
                                for (int i = 0; i < visibleFreqCount && i < spectrumLength; i += LoopStep)
                                {
                                    // Bars rise from the 0.75 * Height baseline at Height / 2 per
                                    // unit of level, capped at 0.75 * Height. With Height 800, a
                                    // level of 0.5 gives a bar from y 400 to 600.
                                    float barHeight = (float)(spectrum[i] * Height / 2);
                                    barHeight = Math.Min(barHeight, Height * 0.75f);
                                    float x = Step / 2 + i * Step;
                                    commandSession.FillRectangle(x, Height * 0.75f - barHeight, LineWidth, barHeight, Color.FromArgb(150, 255, 255, 255));
                                }
                            }
                            using (var glowEffect = new GaussianBlurEffect())
                            {
                                glowEffect.Source = commandList;
                                glowEffect.BlurAmount = 20f;

                                ds2.DrawImage(glowEffect);
                            }
                        }
                        for (int i = 0; i < visibleFreqCount && i < spectrumLength; i += LoopStep)
                        {
                            float barHeight = (float)(spectrum[i] * Height / 2);
                            barHeight = Math.Min(barHeight, Height * 0.75f);
                            float x = Step / 2 + i * Step;
                            ds2.FillRectangle(x, Height * 0.75f - barHeight, LineWidth, barHeight, barsBrush);
                        }
                    }
                    // The mirror reads the finished bars layer, so the reflection also contains
                    // the stars.
                    mirror.Source = bars;

                    // Over a custom background, the gradient is drawn through an opacity brush
                    // with alpha 150 so the background shows through.
                    if (customBackground.IsActive)
                    {
                        customBackground.Draw(ds, Width, Height);
                        using (var background = new CanvasSolidColorBrush(SwapChain, Color.FromArgb(150, 0, 0, 0)))
                        {
                            ds.FillRectangle(0, 0, Width, Height, backBrush, background);
                        }
                    }
                    else
                        ds.FillRectangle(0, 0, Width, Height, backBrush);

                    // The reflection is drawn before the bars so the bars stay on top.
                    ds.DrawImage(waterAnimation);
                    ds.DrawImage(bars);
                }
            }
            SwapChain.Present(0);
        }

        private void DrawStars(CanvasDrawingSession baseSession)
        {
            for (int i = 0; i < Stars.Length; i++)
            {
                Vector2 star = Stars[i];
                float x = star.X;
                // Stars bob vertically with the sine of their x position in degrees, by up to
                // Height / 24. Any star pushed outside the top three quarters is wrapped back into
                // it.
                float y = star.Y + (float)Math.Sin(x * Math.PI / 180) * Height / 24;

                if (y > Height * 0.75f)
                    y -= Height * 0.75f;
                else if (y < 0)
                    y = Height * 0.75f + y;
                baseSession.FillCircle(x, y, 1, Windows.UI.Colors.White);
            }
        }

        #endregion
    }
}
