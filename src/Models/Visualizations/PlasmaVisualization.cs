/*
 * Draws a color-cycling plasma backdrop with spectrum lines radiating from the screen center.
 * Start sets up a 256-bin spectrum, a 512-point FFT, sine and cosine tables, a radial shadow
 * brush, a palette and a plasma height field matched to the aspect ratio. Each TimerTick updates
 * the damped, peak-held spectrum and advances the rotation counter. Unless the field is being
 * rebuilt, it then dispatches Draw, which maps the field through a shifting palette into a
 * stretched bitmap and adds a shadow circle and mirrored noise-textured lines.
 */
using Obdera.Common;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// A visualization with plasma in the background and lines across the screen
    /// </summary>
    public class PlasmaVisualization : Visualization2D, IVisualization
    {
        private int spectrumLength;
        private int visibleFreqCount;
        private double[] spectrum;
        private FFT FFT;
        private CanvasRadialGradientBrush shadowBrush;

        // Pre-computed values of 1 degree on the cirle
        private double[] cos;
        private double[] sin;

        // Values used to rotate the visible spectrum
        private int angleShift;

        // Plasma rendering related
        private int[] plasma;
        private Color[] buffer;
        private Color[] plasmaPalette;
        private int w;
        private int h;
        private bool isPlasmaGenerating;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Plasma.png");
        public bool IsPremium => false;
        public string Name => "Plasma";

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            // Initialize values for the spectrum calculations
            spectrumLength = 256;
            // (int)(256 * 0.85f) = 217, so only the lowest 217 bins become lines; every bin still
            // feeds Average and Max.
            visibleFreqCount = (int)(spectrumLength * 0.85f);

            spectrum = new double[spectrumLength];
            FFT = new FFT(spectrumLength * 2);

            // Pre-compute the cos and sin values
            cos = new double[visibleFreqCount];
            sin = new double[visibleFreqCount];
            for (int i = 0; i < visibleFreqCount; i++)
            {
                // visibleFreqCount / 2 is integer division (108), so the angle is i·π/108. Index
                // 108 points at π and index 216 at 2π.
                var angle = (i * Math.PI) / (visibleFreqCount / 2);
                cos[i] = Math.Cos(angle);
                sin[i] = Math.Sin(angle);
            }

            angleShift = 0;

            // Initialize resources
            shadowBrush = new CanvasRadialGradientBrush(SwapChain.Device, Colors.Black, Colors.Transparent);
            shadowBrush.Center = new Vector2(Width / 2f, Height / 2f);

            // Pre-generate plasma values so that not at each timer tick
            plasmaPalette = GeneratePlasmaPalette();
            GeneratePlasma();

            // Start the timer
            StartTimer();
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            GeneratePlasma();
            shadowBrush.Center = new Vector2(Width / 2f, Height / 2f);
        }

        private static Color[] GeneratePlasmaPalette()
        {
            // Red repeats every 256 entries, green every 64 and blue every 512, so entry 511 flows
            // into entry 0 and the palette wraps without a seam.
            Color[] palette = new Color[512];

            float frequency = (float)Math.PI;

            for (var i = 0; i < palette.Length; i++)
            {
                var r = (byte)(128.0 + 128 * Math.Sin((frequency * i) / 128));
                var g = (byte)(128.0 + 128 * Math.Sin((frequency * i) / 32));
                var b = (byte)(128.0 + 128 * Math.Sin((frequency * i) / 256));
                palette[i] = Color.FromArgb(255, r, g, b);
            }

            return palette;
        }

        private void GeneratePlasma()
        {
            isPlasmaGenerating = true;

            w = h = 256;

            // Keeps the long side at 256 cells and matches the screen's aspect ratio; for
            // 1920x1080, w = 256 and h = (int)(256 * 0.5625) = 144.
            if (Width > Height)
                h = (int)(w * (Height / Width));
            else
                w = (int)(h * (Width / Height));

            plasma = new int[h * w];
            buffer = new Color[h * w];

            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    // Averages four waves, in x, in y, in distance from the center and in distance
                    // from the origin, each ranging 0..256, so v stays within 0..256.
                    var v = (128.0 + (128 * Math.Sin(x / 16.0)) +
                        128.0 + (128 * Math.Sin(y / 32.0)) +
                        128.0 + (128 * Math.Sin(Math.Sqrt(((x - w / 2.0) * (x - w / 2.0) + (y - h / 2.0) * (y - h / 2.0))) / 8.0)) +
                        128.0 + (128 * Math.Cos(Math.Sqrt(x * x + y * y) / 16.0))) / 4;

                    plasma[y * w + x] = (int)v;
                }
            }

            isPlasmaGenerating = false;
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum();

            // Move the rotating angle
            angleShift = (angleShift + 1) % (visibleFreqCount * 8);

            // Drawing is skipped while GeneratePlasma is replacing plasma, buffer, w and h with
            // new sizes.
            if (!isPlasmaGenerating)
                await UI.RunAsync(new DispatchedHandler(() => HandleDeviceLost(Draw)));
        }

        private void PopulateSpectrum()
        {
            var wave = ReadSamples(spectrumLength * 2);
            if (wave == null || wave.Length == 0) return;

            var freq = FFT.fft(wave);

            var dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            if (SkippedFrames > 0) dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);

            for (var i = 0; i < spectrum.Length; i++)
            {
                // Calculate damping
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                // Calculate the peak value
                var val = (freq[i] * FFT.HammingTable[i]).Magnitude;
                if (spectrum[i] < val) spectrum[i] = val;
            }
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                DrawPlasma(ds);
                DrawLines(ds);
            }

            SwapChain.Present(0);
        }

        private void DrawPlasma(CanvasDrawingSession ds)
        {
            // Ticks / 10000 gives milliseconds, so the shift below advances one palette entry
            // every 20 ms. Louder audio pushes it further ahead, and the result is taken modulo
            // 512.
            var avgIntensity = spectrum.Average();

            // Positive shift will mean the plasma will move forward
            var shift = (int)((DateTime.Now.Ticks / 10000 / 20 + avgIntensity * 200) % plasmaPalette.Length);

            try
            {
                for (var i = 0; i < plasma.Length; i++)
                {
                    // Plasma values 0..256 plus a shift of 0..511 stay below 768, so the modulo
                    // keeps the index inside the palette.
                    var x = (plasma[i] + shift) % plasmaPalette.Length;
                    buffer[i] = plasmaPalette[x];
                }

                using (var bitmap = CanvasBitmap.CreateFromColors(ds, buffer, w, h))
                {
                    // The small w×h bitmap is stretched over the full screen at 85% opacity over
                    // the black clear color.
                    ds.DrawImage(bitmap, new Rect(0, 0, Width, Height), new Rect(0, 0, w, h), 0.85f);
                }
            }
            catch
            {
                // hide exception
            }
        }

        private void DrawLines(CanvasDrawingSession ds)
        {
            // A new random brush is built every frame and disposed at the end, so the texture
            // changes each frame.
            var imageBrush = GenerateNoiseBrush(ds);

            var centerX = Width / 2;
            var centerY = Height / 2;

            // Calculate the maximum length for the visualization
            var maxLength = Math.Min(Width, Height) / 4;
            // The shadow radius follows the loudest bin, scaled so that a magnitude of 1.0 reaches
            // a quarter of the shorter side.
            var intensity = (float)(spectrum.Max() * maxLength);

            shadowBrush.RadiusX = intensity;
            shadowBrush.RadiusY = intensity;
            ds.FillCircle(centerX, centerY, intensity, shadowBrush);

            // Draw only the half of the screen, second half will be a copy of it
            for (var freqIdx = 0; freqIdx < visibleFreqCount; freqIdx++)
            {
                var length = spectrum[freqIdx] * maxLength;

                for (var j = 0; j < 2; j++)
                {
                    var spectrumLook = j * (visibleFreqCount / 2);
                    // angleShift / 8 rotates the lines one table step every 8 ticks. Adding j *
                    // 108 steps draws each bin again roughly opposite. For example, bin 10 at
                    // angleShift 80 lands on indices 20 and 128.
                    var targetAngle = (freqIdx + angleShift / 8 + spectrumLook) % visibleFreqCount;

                    var x = (float)(centerX + length * cos[targetAngle]);
                    var y = (float)(centerY + length * sin[targetAngle]);
                    ds.DrawLine(centerX, centerY, x, y, imageBrush, 4);
                }
            }

            imageBrush.Dispose();
        }

        private static CanvasImageBrush GenerateNoiseBrush(ICanvasResourceCreator ds)
        {
            // Make a pattern of 8x8 smaller squares
            Color[] colors = new Color[8 * 8];
            for (var i = 0; i < colors.Length; i++)
            {
                // Gray levels range from 160 to 255, with equal red, green and blue.
                byte a = (byte)(160 + Utilities.Random.Next(96));
                colors[i] = Color.FromArgb(255, a, a, a);
            }

            // At 12 DPI each pixel spans 8 DIPs, making a 64x64 DIP tile. Wrap repeats the tile
            // along the lines, and NearestNeighbor keeps its squares hard-edged.
            using (var bitmap = CanvasBitmap.CreateFromColors(ds, colors, 8, 8, 12))
            {
                var brush = new CanvasImageBrush(ds, bitmap);
                brush.ExtendX = CanvasEdgeBehavior.Wrap;
                brush.ExtendY = CanvasEdgeBehavior.Wrap;
                brush.Interpolation = CanvasImageInterpolation.NearestNeighbor;
                return brush;
            }
        }
    }
}
