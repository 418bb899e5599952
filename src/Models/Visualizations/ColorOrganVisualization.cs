/*
 * Draws an audio-driven color organ: 4 lamp colors, each on 7 spokes, interleaved into 28 evenly
 * spaced spokes around the centre. Each tick condenses 512 resampled samples into 8 decaying
 * spectrum bins, each the average of 32 FFT magnitudes. Every color is driven by two bins: the
 * first lights lamps 0-2 of its spokes and the second lights lamps 3-7, with the last lit lamp
 * partly transparent. Each lamp is drawn twice with its color's shared gradient brush: a small
 * circle on the sharp layer and a larger one on a glow layer. The glow layer is blurred and added
 * on top.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Obdera.Common;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class ColorOrganVisualization : Visualization2D, IVisualization
    {
        #region Fields and Properties

        private double[] spectrum;
        private const int spectrumLength = 8;
        /// <summary>
        /// 8 bins * 32 * 2 = 512 samples, matching the FFT size created in Start.
        /// </summary>
        private const int samplesPerMag = 32;

        private FFT FFT;
        private float scale;
        private Color[] lampColors;
        /// <summary>
        /// One radial gradient per lamp color, created in Start and released in Stop; DrawLamps
        /// changes its centre, radius and opacity for each circle.
        /// </summary>
        private CanvasRadialGradientBrush[] brushes;

        private Vector2 center;
        private CustomBackground customBackground;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/ColorOrgan.png"); }
        }

        public bool IsPremium
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Color organ"; }
        }

        #endregion

        #region Methods

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            spectrum = new double[spectrumLength];
            FFT = new FFT(512);
            scale = CalculateScale();

            center = new Vector2(Width / 2.0f, Height / 2.0f);
            lampColors = new Color[]
            {
                Color.FromArgb(255, 255, 16, 16),
                Color.FromArgb(255, 16, 64, 255),
                Color.FromArgb(255, 255, 160, 16),
                Color.FromArgb(255, 16, 192, 16)
            };
            // Needs lampColors and SwapChain, so it runs after both are set.
            InitBrushes();

            customBackground = new CustomBackground(SwapChain.Device);

            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            if (brushes != null)
            {
                // Entries are set to null after disposal, and DrawLamps skips null brushes.
                for (int i = 0; i < brushes?.Length; i++)
                {
                    brushes[i]?.Dispose();
                    brushes[i] = null;
                }
            }
            base.Stop();
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            scale = CalculateScale();
            center = new Vector2(Width / 2.0f, Height / 2.0f);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        private void PopulateSpectrum(int multiplier)
        {
            int sampleCount = spectrumLength * multiplier * 2;
            var samples = ReadResampledSamples(sampleCount, 32000);

            if (samples != null && samples.Length > 0)
            {
                var fftSamples = FFT.fft(samples);

                var dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
                if (SkippedFrames > 0)
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);

                for (int i = 0; i < spectrum.Length; i++)
                {
                    spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                    double computed = 0;
                    // Bin i averages the weighted magnitudes of FFT outputs 32i to 32i+31, so bins
                    // 0-7 cover outputs 0-255 of the 512.
                    for (int j = 0; j < multiplier; j++)
                    {
                        int index = i * multiplier + j;
                        computed += (fftSamples[index] * FFT.HammingTable[index]).Magnitude;
                    }
                    computed /= multiplier;
                    // Peak hold: a bin rises straight to a louder average and otherwise decays,
                    // with values at or below 0.1 snapping to 0.
                    if (spectrum[i] < computed)
                        spectrum[i] = computed;
                }
            }
        }

        private float CalculateScale()
        {
            // Lamp spacing and size are in hundredths of the smaller dimension; a 1080-pixel
            // height gives 10.8.
            return Math.Min(Width, Height) / 100.0f;
        }

        private void InitBrushes()
        {
            brushes = new CanvasRadialGradientBrush[4];

            for (int i = 0; i < 4; i++)
            {
                var color = lampColors[i];
                var colorTransparent = Color.FromArgb(00, color.R, color.G, color.B);
                var stops = new[]
                {
                    new CanvasGradientStop { Color = color, Position = 0.2f },
                    new CanvasGradientStop { Color = colorTransparent, Position = 1.0f }
                };
                // Solid color out to 20% of the radius, fading to fully transparent at the edge.
                brushes[i] = new CanvasRadialGradientBrush(SwapChain.Device, stops);
            }
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                customBackground.TryDraw(ds, Width, Height);
                DrawLamps(ds);
            }
            SwapChain.Present(0);
        }

        private void DrawLamps(CanvasDrawingSession ds)
        {
            using (var reflections = new CanvasCommandList(ds))
            using (var glows = new CanvasCommandList(ds))
            {
                using (var glowSession = glows.CreateDrawingSession())
                using (var reflectionsSession = reflections.CreateDrawingSession())
                {
                    double angleOffset = 0;
                    for (int j = 0; j < 4; j++)
                    {
                        for (int k = 0; k < 7; k++)
                        {
                            // Seven spokes per color, 2π/7 apart, rotated by this color's offset.
                            float angle = (float)(angleOffset + k * 2.0 * Math.PI / 7.0);
                            float x = (float)Math.Cos(angle);
                            float y = (float)Math.Sin(angle);

                            for (int i = 0; i < 2; i++)
                            {
                                int index = j * 2 + i;
                                // The local value shadows the field. It is the bin times 13,
                                // doubled for bins 0 and 1, and equals the number of lamps to
                                // light, fractions included.
                                double spectrum = this.spectrum[index] * 13;
                                if (index < 2)
                                    spectrum *= 2;

                                // The first bin fills lamps 0-2 up to min(v, 3); the second fills
                                // lamps 3-7 up to min(v + 3, 8). A value of 2.6 lights lamps 0, 1
                                // and 2 on the inner run, or 3, 4 and 5 on the outer run.
                                int start = 0;
                                double end = Math.Min(spectrum, 3);
                                if (i == 1)
                                {
                                    start = 3;
                                    end = Math.Min(spectrum + 3, 8);
                                }

                                for (int s = start; s < end; s++)
                                {
                                    float dist = 0;
                                    // Each color has its own start distance and spacing: for color
                                    // 0 at a scale of 10, lamp 2 sits 45 + 120 = 165 pixels out.
                                    switch (j)
                                    {
                                        case 0:
                                            dist = scale * 4.5f + scale * 6 * s;
                                            break;
                                        case 1:
                                        case 3:
                                            dist = scale * 8 + scale * 5.5f * s;
                                            break;
                                        case 2:
                                            dist = scale * 11.5f + scale * 5 * s;
                                            break;
                                    }

                                    float circX = center.X + x * dist;
                                    float circY = center.Y + y * dist;
                                    float opacity;
                                    // The last lamp gets the fractional part: a value of 2.6 gives
                                    // lamp 2 an opacity of 0.6, and full lamps are capped at 1.
                                    if (i == 0)
                                        opacity = (float)Math.Min(spectrum - s, 1);
                                    else
                                        opacity = (float)Math.Min((spectrum + 3) - s, 1);

                                    var brush = brushes[j];
                                    if (brush != null)
                                    {
                                        brush.Center = new Vector2(circX, circY);
                                        brush.Opacity = opacity;
                                        // The brush radius is set to match each circle, so the
                                        // gradient spans the whole disc on both layers.
                                        brush.RadiusY = brush.RadiusX = scale * 1.75f;
                                        reflectionsSession.FillCircle(circX, circY, scale * 1.75f, brush);
                                        brush.RadiusY = brush.RadiusX = scale * 2.50f;
                                        glowSession.FillCircle(circX, circY, scale * 2.50f, brush);
                                    }
                                }
                            }
                        }

                        // Shifting each color by 1/28 of a turn interleaves the four sets of 7
                        // spokes into 28 evenly spaced spokes.
                        angleOffset += Math.PI * 2.0 / 28.0;
                    }
                }

                ds.DrawImage(reflections);
                // Glows are added over the sharp layer, and the blend is reset afterwards so later
                // drawing in this session blends normally.
                ds.Blend = CanvasBlend.Add;
                using (var blurEffect = new GaussianBlurEffect())
                {
                    blurEffect.Source = glows;
                    blurEffect.BlurAmount = 20;
                    blurEffect.Optimization = EffectOptimization.Speed;
                    ds.DrawImage(blurEffect);
                }
                ds.Blend = CanvasBlend.SourceOver;
            }
        }
        #endregion
    }
}
