using Obdera.Models.Visualizations.Params;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Obdera.Common;

namespace Obdera.Models.Visualizations
{
    public class BrokenLineVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Parameters of this BrokenLine.
        /// </summary>
        private BrokenLineParams parameters;
        /// <summary>
        /// Number of spectrum's magnitudes.
        /// </summary>
        const int spectrumLength = 64;
        /// <summary>
        /// Spectrum of audio samples.
        /// </summary>
        double[] spectrum;
        /// <summary>
        /// How many samples are used to compute one magnitude of spectrum.
        /// </summary>
        const int samplesPerMag = 2;
        /// <summary>
        /// Instance of FFT class, that computes Fast Fourier Transformation.
        /// </summary>
        FFT FFT;
        /// <summary>
        /// Class that computes color that is changing over time.
        /// </summary>
        ColorRotator colorRotator1;
        /// <summary>
        /// Class that computes color that is changing over time.
        /// </summary>
        ColorRotator colorRotator2;
        /// <summary>
        /// Coefficient of resolution relative to 1440x1440.
        /// </summary>
        float resolutionScale;
        /// <summary>
        /// Angles of eight squares that are rotating, when the audio is playing.
        /// </summary>
        float[] rectAngles;
        /// <summary>
        /// Instance of class that owns user's background.
        /// </summary>
        CustomBackground customBackground;

        /// <summary>
        /// Uri of visualization's icon.
        /// </summary>
        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/BrokenLine.png"); }
        }

        /// <summary>
        /// Check if visualization is premium.
        /// </summary>
        public bool IsPremium
        {
            get { return true; }
        }

        /// <summary>
        /// Name of visualization.
        /// </summary>
        public string Name
        {
            get { return "Broken line"; }
        }

        /// <summary>
        /// Page of visualization's params.
        /// </summary>
        public override Type ParamsPage
        {
            get { return typeof(BrokenLineParamsPage); }
        }

        /// <summary>
        /// The function that is called when visualization page is loaded.
        /// </summary>
        /// <param name="width">Width of CanvasControl.</param>
        /// <param name="height">Height of CanvasControl.</param>
        public override void Start(float width, float height)
        {
            base.Start(width, height);
            parameters = new BrokenLineParams();
            spectrum = new double[spectrumLength];
            FFT = new FFT(256);
            // InitColors reads parameters, so the parameters must be created first.
            InitColors();
            RecalcScale();
            rectAngles = new float[8];
            // Needs SwapChain, which is created by base.Start, so it must come after that call.
            customBackground = new CustomBackground(SwapChain.Device);
            StartTimer();
        }

        /// <summary>
        /// The function that is called when visualization page is closed.
        /// </summary>
        public override void Stop()
        {
            customBackground?.Close();
            base.Stop();
        }

        /// <summary>
        /// The function that is called when visualization is resumed. Reloads parameters.
        /// </summary>
        public override void Resume()
        {
            base.Resume();
            // Settings are reread so that changes made on the params page take effect. The
            // rotators keep their objects and only receive the new settings.
            parameters = new BrokenLineParams();
            colorRotator1.UpdateSettings(parameters.Color1, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
            colorRotator2.UpdateSettings(parameters.Color2, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
        }

        /// <summary>
        /// The function that is called when CanvasControl's size has changed.
        /// </summary>
        /// <param name="width">New width of CanvasControl.</param>
        /// <param name="height">New height of CanvasControl.</param>
        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            RecalcScale();
        }

        /// <summary>
        /// The function that calls every tick of the timer.
        /// </summary>
        /// <returns>Task that can be awaited.</returns>
        protected async override Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            float max = (float)spectrum.Max();
            // Caps the tallest magnitude at 2 when drawn. For example, a max of 4 gives a ratio of
            // 0.5. Quieter spectra keep a ratio of 1, so they are never scaled up.
            freqRatio = max > 2 ? 2 / max : 1;
            colorRotator1.ComputeColor();
            colorRotator2.ComputeColor();
            for (int i = 0; i < rectAngles.Length; i++)
            {
                int sign = 2 * (i % 2) - 1;
                // Each of the eight squares takes the average of one block of eight magnitudes (64
                // / 8 = 8), so square i follows bins 8i to 8i+7. The sign alternates -1, +1, so
                // neighbouring squares spin in opposite directions. The step is kept below one
                // full turn by the modulo.
                double avg = spectrum.Skip(i * (spectrumLength / 8)).Take(8).Average() * freqRatio * Math.PI / 24 * sign % (2 * Math.PI);
                rectAngles[i] += (float)avg;
            }
            await Obdera.Common.UI.RunAsync(DrawSafe);
        }

        /// <summary>
        /// Initializes default colors.
        /// </summary>
        void InitColors()
        {
            var availColors = new Color[]
            {
                Color.FromArgb(0xFF, 0xFF, 0x00, 0x00),
                Color.FromArgb(0xFF, 0xFF, 0x80, 0x00),
                Color.FromArgb(0xFF, 0xFF, 0x00, 0x80),
                Color.FromArgb(0xFF, 0xFF, 0x80, 0x80),
                Color.FromArgb(0xFF, 0x00, 0xFF, 0x00),
                Color.FromArgb(0xFF, 0x80, 0xFF, 0x00),
                Color.FromArgb(0xFF, 0x00, 0xFF, 0x80),
                Color.FromArgb(0xFF, 0x80, 0xFF, 0x80),
                Color.FromArgb(0xFF, 0x00, 0x00, 0xFF),
                Color.FromArgb(0xFF, 0x00, 0x80, 0xFF),
                Color.FromArgb(0xFF, 0x80, 0x00, 0xFF),
                Color.FromArgb(0xFF, 0x80, 0x80, 0xFF),
                Color.FromArgb(0xFF, 0xFF, 0xFF, 0x00),
                Color.FromArgb(0xFF, 0xFF, 0x00, 0xFF),
                Color.FromArgb(0xFF, 0x00, 0xFF, 0xFF),
                Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF),
                Color.FromArgb(0xFF, 0xFF, 0xFF, 0x80),
                Color.FromArgb(0xFF, 0xFF, 0x80, 0xFF),
                Color.FromArgb(0xFF, 0x80, 0xFF, 0xFF),
            };
            double period = parameters.ChangeColorPeriod.TotalSeconds;
            colorRotator1 = new ColorRotator(parameters.Color1, parameters.IsColorUserDefined, period, availColors);
            colorRotator2 = new ColorRotator(parameters.Color2, parameters.IsColorUserDefined, period, availColors);
        }

        /// <summary>
        /// Calculates scale according to CanvasControl's size.
        /// </summary>
        void RecalcScale()
        {
            // The geometric mean of the sides is compared with 1440. For example, 720x1280 gives
            // sqrt(921600) / 1440 ≈ 0.667. Line widths, blur and dash stroke all scale by this
            // value.
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440f;
        }

        /// <summary>
        /// Populates spectrum of samples.
        /// </summary>
        /// <param name="multiplier">Number of samples per one magnitude of spectrum.</param>
        void PopulateSpectrum(int multiplier)
        {
            const int averaging = 128;
            int resolution = averaging * multiplier;
            // The read size is 128 * multiplier, which is 256 for this visualization, the same
            // size the FFT is built with in Start.
            Complex[] samples = ReadResampledSamples(resolution, 32000);
            // With no audio available the spectrum keeps its last values and is not decayed on
            // this tick.
            if(samples == null || samples.Length == 0)
            {
                return;
            }
            Complex[] fft = FFT.fft(samples);
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (SkippedFrames > 0)
            {
                // Applies one decay step for each skipped frame plus the current one. This keeps
                // the fall speed tied to time rather than to the frame rate. With 0.85 and 2
                // skipped frames the factor is 0.85^3 ≈ 0.614.
                dampingRatio = Math.Pow(dampingRatio, (SkippedFrames + 1));
            }
            for (int i = 0; i < spectrum.Length; i++)
            {
                // Values at or below 0.1 snap to zero so they do not decay forever. Larger values
                // decay first, and then a louder new magnitude replaces them. Peaks therefore rise
                // at once and fall off slowly.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                double mag = 0;
                for (int j = 0; j < multiplier; j++)
                {
                    // Bin i averages fft entries i*multiplier through i*multiplier+multiplier-1.
                    // With 64 bins and multiplier 2 this reads entries 0 to 127, which is half of
                    // the 256 samples.
                    int index = i * multiplier + j;
                    mag += (fft[index] * (Complex)FFT.HammingTable[index]).Magnitude;
                }
                mag /= multiplier;
                if (spectrum[i] < mag)
                {
                    spectrum[i] = mag;
                }
            }
        }

        /// <summary>
        /// Draws drawing session content.
        /// </summary>
        void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                // The user's image is darkened by a half-transparent black layer so the additive
                // effects below stay visible over it.
                if (customBackground.IsActive)
                {
                    customBackground.Draw(ds, Width, Height);
                    ds.FillRectangle(0, 0, Width, Height, Color.FromArgb(128, 0, 0, 0));
                }
                using (var canvas = new CanvasRenderTarget(ds, Width, Height, 96))
                {
                    using (var canvasDs = canvas.CreateDrawingSession())
                    {
                        canvasDs.FillRectangle(0, 0, Width, Height, Colors.Black);
                        // The same shapes are drawn at double line width into a second target and
                        // blurred behind the sharp copy to give a glow.
                        using (var shadow = new CanvasRenderTarget(ds, Width, Height, 96))
                        {
                            using (var shadowDs = shadow.CreateDrawingSession())
                            {
                                shadowDs.FillRectangle(0, 0, Width, Height, Colors.Black);
                                DrawRects(shadowDs);
                                DrawLines(shadowDs, Height * 0.33f, colorRotator1.Color, 10);
                                DrawLines(shadowDs, Height * 0.66f, colorRotator2.Color, 10);
                            }
                            using(var blur = new GaussianBlurEffect())
                            {
                                blur.Source = shadow;
                                // The blur grows with resolution but is capped at 250.
                                blur.BlurAmount = Math.Min(20f * resolutionScale, 250f);
                                blur.Optimization = EffectOptimization.Speed;
                                canvasDs.DrawImage(blur);
                            }
                        }
                        DrawRects(canvasDs);
                        DrawLines(canvasDs, Height * 0.33f, colorRotator1.Color, 5);
                        DrawLines(canvasDs, Height * 0.66f, colorRotator2.Color, 5);
                    }
                    // The layer is blended additively over the background. Its black areas
                    // therefore add nothing and leave the background visible.
                    ds.Blend = CanvasBlend.Add;
                    // Skew jitter is random within ±half the normalized peak, so the picture
                    // shakes more on louder audio.
                    float offsetAngle = (float)(spectrum.Max() / 2 * freqRatio);
                    using (var skew = new Transform2DEffect())
                    {
                        skew.Source = canvas;
                        float skewY = (float)Math.Sin(Utilities.RandomBetween(-offsetAngle, offsetAngle)) / 2;
                        skew.TransformMatrix = Matrix3x2.CreateSkew(0, skewY, new Vector2(Width / 2, Height / 2));
                        ds.DrawImage(skew);
                    }
                }
            }
            SwapChain.Present(0);
        }

        /// <summary>
        /// Draws all squares.
        /// </summary>
        /// <param name="ds">CanvasDrawingSession to draw on.</param>
        void DrawRects(CanvasDrawingSession ds)
        {
            using (var canvas = new CanvasRenderTarget(ds, Width, Height, 48))
            {
                using (var canvasDs = canvas.CreateDrawingSession())
                {
                    canvasDs.FillRectangle(0, 0, Width, Height, Colors.Black);
                    float side = Width * 0.33f;
                    Rect pos = new Rect(Width / 2 - side / 2, Height / 2 - side / 2, side, side);
                    using (var strokeStyle = new CanvasStrokeStyle())
                    {
                        strokeStyle.DashStyle = CanvasDashStyle.Dash;
                        // The spectrumLength constant (64) is used here as the alpha of a faint
                        // white stroke.
                        canvasDs.DrawRectangle(pos, Color.FromArgb(spectrumLength, 255, 255, 255), 40 * resolutionScale, strokeStyle);
                    }
                }
                // The blend mode of the caller's session is restored afterwards so that the lines
                // drawn next use its original mode.
                var beforeBlend = ds.Blend;
                ds.Blend = CanvasBlend.Add;
                Vector3 lcenter = new Vector3(Width * 0.25f, Height / 2, 0);
                for (int i = 0; i < 4; i++)
                {
                    // Base angles step by π/8 per square, so the squares start fanned out. The
                    // left four rotate about a point a quarter of the way across, and the offset
                    // -Width/4 shifts the centered square there.
                    Matrix4x4 transform = Matrix4x4.CreateRotationZ(i * (float)Math.PI / 8 + rectAngles[i], lcenter);
                    ds.DrawImage(canvas, -Width / 4, 0, new Rect(0, 0, Width, Height), 1, CanvasImageInterpolation.Linear, transform);
                }
                Vector3 rcenter = new Vector3(Width * 0.75f, Height / 2, 0);
                for (int i = 4; i < 8; i++)
                {
                    Matrix4x4 transform = Matrix4x4.CreateRotationZ(i * (float)Math.PI / 8 + rectAngles[i], rcenter);
                    ds.DrawImage(canvas, Width / 4, 0, new Rect(0, 0, Width, Height), 1, CanvasImageInterpolation.Linear, transform);
                }
                ds.Blend = beforeBlend;
            }
        }
        /// <summary>
        /// Draws a frame, handling DeviceLost errors.
        /// </summary>
        private void DrawSafe()
        {
            HandleDeviceLost(Draw);
        }

        /// <summary>
        /// Draws one broken line.
        /// </summary>
        /// <param name="ds">CanvasDrawingSession to draw on.</param>
        void DrawLines(CanvasDrawingSession ds, float offsetY, Color color, float lineWidth)
        {
            using (var builder = new CanvasPathBuilder(ds))
            {
                builder.BeginFigure(new Vector2(0, offsetY));
                // Each magnitude gets one horizontal segment. For example, a width of 640 gives
                // segments of 10 px.
                float segmentWidth = Width / spectrum.Length;
                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Points alternate above and below offsetY at ¼ and ¾ of each segment, which
                    // makes the jagged line. The displacement is the normalized magnitude times
                    // half the height.
                    float deltaY = (float)(spectrum[i] * freqRatio * Height / 2);
                    builder.AddLine(segmentWidth * (i + 0.25f), offsetY + deltaY);
                    builder.AddLine(segmentWidth * (i + 0.75f), offsetY - deltaY);
                }
                builder.AddLine(new Vector2(Width, offsetY));
                builder.EndFigure(CanvasFigureLoop.Open);
                using (var geom = CanvasGeometry.CreatePath(builder))
                {
                    ds.DrawGeometry(geom, color, lineWidth * resolutionScale);
                }
            }
        }

        /// <summary>
        /// Ratio that normalizes spectrum magnitudes.
        /// </summary>
        private float freqRatio = 1;
    }
}
