/*
 * Renders an audio-reactive clock scene on the swap chain. Each timer tick reads resampled audio
 * and folds it into a decaying 64-bin spectrum, then advances the arc rotation and the clock
 * state, and finally draws on the UI thread. A frame is built in layers: a filled spectrum chart,
 * then a blurred glow pass made of waveform traces, the clock and the arcs, and then the clock and
 * arcs drawn sharp on top. Start must run before any tick or Resume, because it creates the
 * spectrum, FFT, color rotator and clock. The normalCoef computed each tick scales every drawn
 * amplitude.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Obdera.Common;
using Obdera.Models.Visualizations.Clock;
using Obdera.Views.Params;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Color = Windows.UI.Color;

namespace Obdera.Models.Visualizations
{
    public class ClockVisualization : Visualization2D, IVisualization
    {
        private ClockParams parameters;
        private const int spectrumLength = 64;
        /// <summary>
        /// Per-bin magnitudes that jump up to a louder FFT value at once and otherwise decay each
        /// tick; the chart, the arcs and the glow strength all read this array.
        /// </summary>
        private double[] spectrum;
        private FFT FFT;
        private ColorRotator colorRotator;
        private float resolutionScale;
        private ClockRenderer clock;
        /// <summary>
        /// Samples from the latest tick, kept for DrawRawSoundData; when null or empty, the
        /// spectrum keeps its old values and no waveform is drawn.
        /// </summary>
        private Complex[] samples;
        /// <summary>
        /// Rotation in degrees, shared by all three arc rings; odd and even rings apply it in
        /// opposite directions.
        /// </summary>
        private float arcAngle;
        private CustomBackground customBackground;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Clock.png"); }
        }

        public bool IsPremium
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Clock"; }
        }

        public override Type ParamsPage
        {
            get { return typeof(ClockParamsPage); }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new ClockParams();
            spectrum = new double[spectrumLength];
            // 128 points equals spectrumLength * 2, matching the sample count PopulateSpectrum
            // reads; only the first 64 output bins are used.
            FFT = new FFT(128);
            InitColors();
            RecalcScale();
            clock = new ClockRenderer(Width, Height);
            // Needs SwapChain, so this runs after base.Start.
            customBackground = new CustomBackground(SwapChain.Device);

            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            base.Stop();
        }

        private float normalCoef = 1.0f;

        protected async override Task TimerTick()
        {
            PopulateSpectrum();
            var max = (float)spectrum.Max();
            // Pulls loud frames down so the tallest bin maps to 2: a max of 4 gives 0.5, while a
            // max of 1.5 leaves the coefficient at 1.
            normalCoef = (max > 2.0f) ? 2.0f / max : 1.0f;
            colorRotator.ComputeColor();

            // 0.125 degrees per tick wraps at 360, so one full turn takes 2880 ticks.
            arcAngle += 0.125f;
            if (arcAngle >= 360.0f)
                arcAngle = 0.0f;

            clock.Calculate();
            // Drawing is marshalled to the UI thread, with Draw wrapped by HandleDeviceLost.
            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        public override void Resume()
        {
            base.Resume();
            // Rebuilds the parameters so changed settings take effect, and pushes them into the
            // existing rotator, which exists only after Start.
            parameters = new ClockParams();
            colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            RecalcScale();
            // The clock is null until Start, so a resize before Start only updates the base size
            // and scale.
            clock?.SizeChanged(Width, Height);
        }

        private void InitColors()
        {
            var colorArray = new[]
            {
                Color.FromArgb(255, 255,   0,   0),
                Color.FromArgb(255, 255, 128,   0),
                Color.FromArgb(255, 255,   0, 128),
                Color.FromArgb(255, 255, 128, 128),

                Color.FromArgb(255,   0, 255,   0),
                Color.FromArgb(255, 128, 255,   0),
                Color.FromArgb(255,   0, 255, 128),
                Color.FromArgb(255, 128, 255, 128),

                Color.FromArgb(255,   0,   0, 255),
                Color.FromArgb(255,   0, 128, 255),
                Color.FromArgb(255, 128,   0, 255),
                Color.FromArgb(255, 128, 128, 255),

                Color.FromArgb(255, 255, 255,   0),
                Color.FromArgb(255, 255,   0, 255),
                Color.FromArgb(255,   0, 255, 255),
                Color.FromArgb(255, 255, 255, 255)
            };
            
            var time = parameters.ChangeColorPeriod.TotalSeconds;
            colorRotator = new ColorRotator(parameters.UserColor, parameters.IsColorUserDefined, time, colorArray);
        }

        private void RecalcScale()
        {
            // Stroke and blur sizes are normalized to a geometric-mean size of 1440: 1920x1080
            // gives sqrt(2073600) = 1440, so the scale is exactly 1.
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440.0f;
        }

        private void PopulateSpectrum()
        {
            int sampleCount = spectrumLength * 2;
            samples = ReadResampledSamples(sampleCount, 32000);

            if (samples != null && samples.Length > 0)
            {
                var fftSamples = FFT.fft(samples);

                var dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
                // Compensates for dropped frames by decaying as if each one had run; 2 skipped
                // frames at 0.85 give 0.85^3 ≈ 0.614.
                if (SkippedFrames > 0)
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);

                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Values at or below 0.1 snap to 0 rather than shrinking toward zero forever.
                    spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                    double computed = (fftSamples[i] * FFT.HammingTable[i]).Magnitude;
                                        
                    // Peak hold: a bin rises straight to a larger computed magnitude but only
                    // falls through the damping above.
                    if (spectrum[i] < computed)
                    {
                        spectrum[i] = computed;
                    }
                }
            }
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (customBackground.IsActive)
                {
                    customBackground.Draw(ds, Width, Height);
                    // Alpha reuses the constant 64, so about a quarter-strength black dims the
                    // custom background behind the chart.
                    ds.FillRectangle(0, 0, Width, Height, Color.FromArgb(spectrumLength, 0, 0, 0));
                }

                DrawChart(ds, colorRotator.Color);

                // The glow layer is recorded into a command list so it can be blurred as a single
                // image.
                using (var commandList = new CanvasCommandList(ds))
                {
                    // The lowest bin drives the glow: silence gives 1, and a normalized bass value
                    // of 0.5 gives 1.5.
                    float glow = (float)spectrum[0] * normalCoef + 1;
                    using (var session = commandList.CreateDrawingSession())
                    {
                        DrawRawSoundData(session);
                        clock.Render(session, glow);
                        DrawArcs(session, glow);
                    }

                    using (var glowEffect = new GaussianBlurEffect())
                    {
                        // With a scale of 1 and a glow of 1.5 the blur is 15, capped at 250 on
                        // large or loud frames.
                        glowEffect.BlurAmount = Math.Min(10.0f * resolutionScale * glow, 250.0f);
                        glowEffect.Source = commandList;
                        ds.DrawImage(glowEffect);
                    }
                }

                // The sharp pass at size 1 sits over the blurred copy, so the glow shows as a
                // halo.
                clock.Render(ds, 1.0f);
                DrawArcs(ds, 1.0f);
            }

            SwapChain.Present(0);
        }

        private void DrawRawSoundData(CanvasDrawingSession ds)
        {
            if (samples != null && samples.Length > 0)
            {
                var color = Color.FromArgb(160, 255, 255, 255);
                var ypos = Height / 9.0f;
                float xstep = Width / (samples.Length - 1);

                // Five stacked copies of the waveform, each Height / 5.15 lower than the last,
                // with alpha falling 160, 144, 128, 112, 96.
                for (int k = 0; k < 5; ++k)
                {
                    for (int i = 0; i < samples.Length - 1; i++)
                    {
                        var x0 = xstep * i;
                        // A sample value of 1 with normalCoef 1 swings the trace by Height / 8.
                        var y0 = ypos + (float)samples[i].Real * normalCoef * (Height / 8.0f);
                        var x1 = xstep * (i + 1);
                        var y1 = ypos + (float)samples[i + 1].Real * normalCoef * (Height / 8.0f);
                        ds.DrawLine(x0, y0, x1, y1, color, 4.0f * resolutionScale);
                    }

                    ypos += Height / 5.15f;
                    color.A -= 16;
                }
            }
        }

        private void DrawArcs(CanvasDrawingSession ds, float size = 1.0f)
        {
            var colors = new Color[] {
                Color.FromArgb(96, 255, 64, 128),
                Color.FromArgb(80, 255, 255, 255),
                Color.FromArgb(64, 32, 192, 255)
            };

            float angle = (float)Math.PI / 3.0f;
            for (int i = 0; i < 3; i++)
            {
                using (var builder = new CanvasPathBuilder(ds))
                {
                    // Three rings at min(Width, Height) / 3 times 1.5, 1.95 and 2.4; a 900-pixel
                    // minimum gives radii of 450, 585 and 720.
                    float r = Math.Min(Width, Height) / 3.0f * (1.5f + 0.45f * i);
                    // dir is -1, 1, -1, so neighbouring rings turn in opposite directions.
                    int dir = 2 * (i % 2) - 1;
                    float relativeAngle = i * 30;
                    // Each ring averages its own 21 bins (0-20, 21-41, 42-62) and is pushed by up
                    // to 120 degrees per unit of that average.
                    float delta = (float)spectrum.Skip(i * 21).Take(21).Average() * 120 * dir;
                    float deg = arcAngle * dir + relativeAngle + delta;

                    float rad0 = deg * (float)Math.PI / 180.0f;
                    // Offsets of 240 and 120 degrees give three start points spaced evenly around
                    // the ring.
                    float rad1 = rad0 + 4.0f * (float)Math.PI / 3.0f;
                    float rad2 = rad0 + 2.0f * (float)Math.PI / 3.0f;

                    float[] radsOffsets = { rad0, rad1, rad2 };

                    for (int j = 0; j < 3; j++)
                    {
                        float rad = radsOffsets[j];
                        var vec = new Vector2((float)Math.Cos(rad) * r + Width / 2.0f, (float)Math.Sin(rad) * r + Height / 2.0f);

                        builder.BeginFigure(vec);
                        // Each figure sweeps a 60-degree arc around the screen centre from its
                        // start angle.
                        builder.AddArc(new Vector2(Width / 2.0f, Height / 2.0f), r, r, rad, angle);
                        builder.EndFigure(CanvasFigureLoop.Open);
                    }

                    using (var geometry = CanvasGeometry.CreatePath(builder))
                        ds.DrawGeometry(geometry, colors[i], (50 + i * 15) * resolutionScale * size);
                }
            }
        }

        private void DrawChart(CanvasDrawingSession ds, Color color)
        {
            // The chart fill uses alpha 128 and its outline alpha 192, both in the rotator's
            // current color.
            var fillColor = Color.FromArgb(128, color.R, color.G, color.B);
            var dotColor = Color.FromArgb(192, color.R, color.G, color.B);

            using (var builder = new CanvasPathBuilder(ds))
            {
                // The shape runs from the bottom-left corner through each bin to the bottom-right
                // corner, so the fill closes along the bottom edge.
                builder.BeginFigure(0, Height);
                var prev = new Vector2(0, Height);
                // 64 bins leave 63 gaps across the full width.
                float step = Width / (spectrum.Length - 1);
                for (int i = 0; i < spectrum.Length; ++i)
                {
                    // Bar height is clamped to Height, so a peak never draws above the top edge.
                    float dataSize = Math.Min((float)spectrum[i] * Height * normalCoef, Height);
                    var dot = new Vector2(step * i, Height - dataSize);
                    builder.AddLine(dot);

                    ds.DrawLine(prev, dot, dotColor, 5.0f * resolutionScale);
                    prev = dot;
                }

                builder.AddLine(Width, Height);
                ds.DrawLine(prev, new Vector2(Width, Height), dotColor, 5.0f * resolutionScale);
                builder.EndFigure(CanvasFigureLoop.Open);

                using (var geometry = CanvasGeometry.CreatePath(builder))
                    ds.FillGeometry(geometry, fillColor);
            }
        }
    }
}
