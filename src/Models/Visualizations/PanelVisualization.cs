/*
 * Turns captured audio into a multi-panel dashboard that is redrawn on each timer tick. TimerTick
 * reads 512 resampled samples, scales down loud input, and folds the FFT into a 128-entry damped
 * peak-hold spectrum. The color rotator is then advanced and Draw runs on the UI thread. Draw lays
 * out ten panels, each of which reads the shared samples, spectrum and rotator color. The wheels,
 * waterfall and averages panels also keep their own state across frames. Start must run first,
 * because it allocates every buffer that the tick and the drawing methods use.
 */
using Obdera.Common;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Panel is the [panel] visualization
    /// </summary>
    public class PanelVisualization : Visualization2D, IVisualization
    {
        public PanelVisualization()
        {
        }

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Panel.png");

        public bool IsPremium => false;

        public string Name => "Panel";

        public override Type ParamsPage => typeof(PanelParamsPage);

        private PanelParams parameters;
        
        // Length of spectrum
        private const int spectrumLength = 128;

        // Array of normalized double magnitudes
        private double[] spectrum;
        
        // Number of samples per magnitude
        private const int samplesPerMag = 2;
        /// <summary>
        /// Built in Start with size 512, which matches the 512 samples requested on every tick.
        /// </summary>
        private FFT FFT;

        // Current drawing scale
        private float scale;

        // Buffer for rotations
        private float[] rotationAngles;

        // History frames length
        private const int historyLength = 200;

        // History of spectrum frames
        private List<double[]> history;

        // History colors buffer
        private Color[] historyBuffer;

        // Count of averages items
        private const int averageCount = 400;

        // List of spectrum averages
        private List<float> averages;

        // Noise
        private Complex[] samples;
        /// <summary>
        /// Holds 256 colors, one per pixel of the 16x16 noise bitmap.
        /// </summary>
        private Color[] noiseBuffer;

        // Manages color rotation
        private ColorRotator colorRotator;

        // Background
        private CustomBackground customBackground;
        
        /// <summary>
        /// Starts visualization
        /// </summary>
        public override void Start(float width, float height)
        {
            base.Start(width, height);

            // Visualization's machinery
            parameters = new PanelParams();
            // Peak-hold levels that persist between ticks; PopulateSpectrum lowers them by damping
            // and raises them to new FFT magnitudes.
            spectrum = new double[spectrumLength];
            FFT = new FFT(512);
            // The scale depends on Width and Height, so it is computed after base.Start and is
            // recomputed again in SizeChanged.
            scale = CalculateScale();
            noiseBuffer = new Color[256];
            rotationAngles = new float[4];
            history = new List<double[]>();
            // One color per spectrum bin per history frame: 128 bins times 200 frames gives 25600,
            // so the waterfall bitmap is exactly spectrumLength wide and historyLength tall.
            historyBuffer = new Color[25600];
            averages = new List<float>();
            // InitColors reads parameters, so it must come after parameters is created.
            InitColors();
            customBackground = new CustomBackground(SwapChain.Device);

            // Let's start
            StartTimer();
        }

        /// <summary>
        /// Stops visualization and dispose resources
        /// </summary>
        public override void Stop()
        {
            // The null-conditional covers a Stop call made when Start never created the
            // background.
            customBackground?.Close();
            base.Stop();
        }


        /// <summary>
        /// Resumes visualization
        /// </summary>
        public override void Resume()
        {
            base.Resume();

            // Settings are reloaded from a new PanelParams, so changes made while paused reach the
            // color rotator.
            parameters = new PanelParams();
            colorRotator?.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
        }

        /// <summary>
        /// Called after canvas size changed
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            // Keeps stroke widths proportional to the new canvas size.
            scale = CalculateScale();
        }

        /// <summary>
        /// Asynchronous loop method
        /// </summary>
        protected override async System.Threading.Tasks.Task TimerTick()
        {
            // Assigned even when no samples are available; the drawing methods check samples for
            // null and empty themselves.
            samples = ReadResampledSamples(512, 32000);
            if (samples != null && samples.Length > 0)
            {
                // The loudest sample is the reference for scaling: a peak of 3 gives
                // normMultiplier 2, and dividing by 2 brings the peak down to 1.5. Peaks of 1.5 or
                // below are left unchanged.
                double normMultiplier = samples.Max(x => x.Magnitude);
                if (normMultiplier > 1.5)
                {
                    normMultiplier /= 1.5;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        samples[i] /= normMultiplier;
                    }
                }

                // Runs only when samples exist, so the spectrum is neither damped nor updated on
                // ticks without audio.
                PopulateSpectrum(samplesPerMag);
            }

            // Advances the rotating color once per tick, so every panel drawn in this frame shares
            // the same color.
            colorRotator?.ComputeColor();

            // Drawing is marshalled to the UI thread and wrapped in HandleDeviceLost, which
            // receives Draw as a callback.
            await Obdera.Common.UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        /// <summary>
        /// Calculates several spectrum magnitudes using given multiplier
        /// </summary>
        /// <param name="multiplier">Count of spectrum magnitudes per draw magnitude</param>
        private void PopulateSpectrum(int multiplier)
        {
            // Each spectrum entry averages `multiplier` consecutive FFT bins, so with 128 entries
            // and a multiplier of 2 only bins 0 to 255 of the 512-point transform are used.
            if (samples != null && samples.Length > 0)
            {
                Complex[] fft = FFT.fft(samples);

                double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;

                if (SkippedFrames > 0)
                {
                    // Each skipped frame would have applied one more damping step, so the factor
                    // is raised to the number of missed steps. With a ratio of 0.85 and two skipped
                    // frames, the ratio becomes 0.85^3 ≈ 0.614.
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
                }

                // The result is a peak-hold: the old value is damped first and then replaced only
                // when the new magnitude is higher. For example, an old value of 0.5 damped by
                // 0.85 becomes 0.425; a new magnitude of 0.3 leaves it at 0.425, while 0.6
                // replaces it.
                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Damping
                    spectrum[i] = spectrum[i] > 0.1d ? spectrum[i] * dampingRatio : 0;

                    // Values of 0.1 or less are set straight to zero instead of being damped
                    // further, so quiet bins reach exactly zero.
                    double mag = 0;
                    for (int j = 0; j < multiplier; j++)
                    {
                        int idx = i * multiplier + j;

                        // Count average
                        mag += (fft[idx] * FFT.HammingTable[idx]).Magnitude;
                    }

                    // For example, with the default multiplier of 2, entry 5 averages the weighted
                    // magnitudes of bins 10 and 11.
                    mag /= multiplier;

                    // if new mag > old mag
                    if (spectrum[i] < mag)
                    {
                        spectrum[i] = mag;
                    }
                }
            }
        }

        /// <summary>
        /// Fills colors collections for color rotation
        /// </summary>
        private void InitColors()
        {
            var colors = new Color[] { Colors.Aqua, Colors.Red, Colors.White, Colors.LightYellow, Colors.Yellow, Colors.Aquamarine, Colors.CornflowerBlue,
                Colors.PaleVioletRed, Colors.Orange, Colors.Red, Colors.LightGreen, Colors.DeepPink, Colors.SkyBlue, Colors.Violet, Colors.ForestGreen,
                 Colors.DeepSkyBlue, Colors.Cyan, };

            // The rotator receives the user color, the user-defined flag and the change period in
            // seconds, followed by the fixed palette.
            double period = parameters.ChangeColorPeriod.TotalSeconds;
            colorRotator = new ColorRotator(parameters.UserColor, parameters.IsColorUserDefined, period, colors);
        }

        /// <summary>
        /// Calculates ui scale
        /// </summary>
        private float CalculateScale()
        {
            // The shorter canvas side divided by 100: an 800x600 canvas gives 6, so the 0.4*scale
            // strokes are 2.4 pixels wide.
            return Math.Min(Width, Height) / 100f;
        }

        /// <summary>
        /// Counts sound loudness
        /// </summary>
        private double CountDecibel()
        {
            if (CapturedAudioBuffer == null || CapturedAudioBuffer.BytesRecorded == 0)
            {
                return 0;
            }

            double sum = 0;
            // Bytes per frame across all channels; stereo 16-bit gives 2 * 16 / 8 = 4.
            int frameSize = AudioWaveFormat.Channels * AudioWaveFormat.BitsPerSample / 8;
            byte[] buffer = CapturedAudioBuffer.GetBuffer();
            byte[] reader = new byte[4];

            // The loop walks the buffer one frame at a time and stops before the final frame, so
            // every channel read stays inside BytesRecorded.
            for (int i = 0; i < CapturedAudioBuffer.BytesRecorded - frameSize && i < buffer.Length; i += frameSize)
            {
                double val = 0;
                for (int j = 0; j < AudioWaveFormat.Channels; j++)
                {
                    // Channel j of a frame starts j sample widths after the frame start; for
                    // stereo 16-bit the offsets are 0 and 2.
                    int idx = i + j * AudioWaveFormat.BitsPerSample / 8;

                    if (AudioWaveFormat.BitsPerSample == 16)
                    {
                        val += BitConverter.ToInt16(buffer, idx) / 32768f;
                    }
                    else if (AudioWaveFormat.BitsPerSample == 24)
                    {
                        // 24-bit samples are copied into the top three bytes of a 4-byte scratch
                        // buffer before being read as an Int32, so the sign is kept. The low byte
                        // keeps its initial zero.
                        Array.Copy(buffer, idx, reader, 1, 3);
                        val += BitConverter.ToInt32(reader, 0) / 2147483648f;
                    }
                    else
                    {
                        val += BitConverter.ToSingle(buffer, idx);
                    }
                }

                // The channel values summed above are divided by Channels / Multiplier, which
                // combines averaging the channels with applying the user multiplier.
                val /= (AudioWaveFormat.Channels / Settings.Current.Multiplier);

                sum += (val * val);
            }

            // Root mean square
            double rms = Math.Sqrt(sum / CapturedAudioBuffer.BytesRecorded);

            // Calculating decibel
            double db = 92.8 + 20 * Math.Log10(rms);

            // Negative results, which come from very quiet input, are clamped to zero, so the
            // needle never goes below its starting angle.
            return db < 0d ? 0d : db;
        }


        /// <summary>
        /// Main drawing method
        /// </summary>
        private void Draw()
        {
            // The session clears the frame to black. It must be disposed before Present, which is
            // why Present runs after the using block.
            using (CanvasDrawingSession ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                // Draw background
                ds.Antialiasing = CanvasAntialiasing.Aliased;
                // The background is drawn with aliasing, and antialiasing is turned back on for
                // the panel outlines and shapes drawn after it.
                customBackground.TryDraw(ds, Width, Height);
                ds.Antialiasing = CanvasAntialiasing.Antialiased;

                // Panel rectangles are fractions of the canvas size. Several use Width for their
                // height, so those panels keep a fixed shape as the aspect ratio changes.
                DrawNoise(ds, new Rect(Width * 0.02f, Height * 0.02f, Width * 0.12f, Width * 0.12f));
                DrawRawWave(ds, new Rect(Width * 0.16f, Height * 0.02f, Width * 0.42f, Width * 0.15f));
                DrawRotations(ds, new Rect(Width * 0.6f, Height * 0.02f, Width * 0.26f, Width * 0.0625f));
                DrawVerticalSpectrum(ds, new Rect(Width * 0.88f, Height * 0.02f, Width * 0.1f, Height * 0.96f));
                DrawSpectrum(ds, new Rect(Width * 0.02f, Height * 0.32f, Width * 0.4f, Height * 0.4f));
                DrawDecibel(ds, new Rect(Width * 0.44f, Height * 0.33f, Width * 0.15f, Width * 0.075f));
                DrawHistory(ds, new Rect(Width * 0.6f, Height * 0.17f, Width * 0.25f, Height * 0.3f));
                DrawAverage(ds, new Rect(Width * 0.45f, Height * 0.5f, Width * 0.42f, Height * 0.22f));
                DrawBass(ds, new Rect(Width * 0.04f, Height - Height * 0.02f - Width * 0.13f, Width * 0.13f, Width * 0.13f));
                DrawChain(ds, new Rect(Width * 0.2f, Height * 0.75f, Width * 0.65f, Height * 0.23f));
            }

            SwapChain.Present(0);
        }

        /// <summary>
        /// Draws color noise
        /// </summary>
        private void DrawNoise(CanvasDrawingSession ds, Rect rect)
        {
            if (samples != null && samples.Length > 0)
            {
                Color col = colorRotator.Color;

                for (int i = 0; i < 256; i++)
                {
                    // Each of the first 256 samples becomes one pixel, and its magnitude, capped
                    // at 1, scales the rotator color; a magnitude of 0.5 halves every channel.
                    double mul = Math.Min(samples[i].Magnitude, 1);
                    noiseBuffer[i] = Color.FromArgb(255, (byte)(col.R * mul), (byte)(col.G * mul), (byte)(col.B * mul));
                }

                using (CanvasBitmap bitmap = CanvasBitmap.CreateFromColors(ds, noiseBuffer, 16, 16))
                {
                    // Nearest-neighbor scaling keeps the 16x16 pixels as sharp blocks when they
                    // are stretched to fill the panel.
                    ds.DrawImage(bitmap, rect, new Rect(0, 0, 16, 16), 1f, CanvasImageInterpolation.NearestNeighbor);
                }
            }

            ds.DrawRectangle(rect, colorRotator.Color);
        }

        /// <summary>
        /// Draws raw amplitude wave
        /// </summary>
        private void DrawRawWave(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            if (samples != null && samples.Length > 0)
            {
                Vector2 last = Vector2.Zero;
                double centerY = rect.Y + rect.Height / 2;
                // 256 points need 255 gaps, so dividing by 255 puts the last point on the right
                // edge of the panel.
                double padding = rect.Width / 255d;

                for (int i = 0; i < 256; i++)
                {
                    float x = (float)(rect.X + i * padding);
                    // The real part moves each point up or down from the panel's center line, and
                    // a value of 1 moves it a third of the panel height.
                    float y = (float)(centerY + samples[i].Real * rect.Height / 3);

                    Vector2 current = new Vector2(x, y);

                    // Setting last to the first point avoids drawing a line from the canvas
                    // origin; the first segment has zero length.
                    if (i == 0)
                    {
                        last = current;
                    }

                    ds.DrawLine(last, current, colorRotator.Color);

                    last = current;
                }
            }
        }

        /// <summary>
        /// Draws rotation wheels
        /// </summary>
        private void DrawRotations(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            float radius = (float)rect.Height * 0.4f;
            // 128 bins over 4 wheels gives 32 bins per wheel.
            int step = spectrumLength / rotationAngles.Length;

            for (int i = 0; i < rotationAngles.Length; i++)
            {
                // The average level of a wheel's bins, divided by 8, is how far that wheel turns
                // this frame in radians; the angle wraps at 2π, so it stays bounded across frames.
                float val = (float)spectrum.Skip(i * step).Take(step).Average() / 8f;
                rotationAngles[i] = (rotationAngles[i] + val) % (float)(Math.PI * 2);

                // Each wheel sits in the middle of its quarter of the panel width.
                Vector2 center = new Vector2((float)(rect.X + rect.Width / 4 * i + rect.Width / 8), (float)(rect.Y + rect.Height / 2));
                Vector2 stick = new Vector2(center.X + radius * (float)Math.Cos(rotationAngles[i]), center.Y + radius * (float)Math.Sin(rotationAngles[i]));

                ds.DrawCircle(center, radius, colorRotator.Color);
                ds.DrawLine(center, stick, colorRotator.Color, scale * 0.4f);
            }
        }

        /// <summary>
        /// Draws vertical animated spectrum
        /// </summary>
        private void DrawVerticalSpectrum(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            float centerX = (float)(rect.X + rect.Width / 2);
            // Each of the 128 bins gets one horizontal band; the line thickness is the band height
            // plus 1, so neighboring bands overlap and leave no gaps.
            float elementHeight = (float)rect.Height / spectrum.Length;

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Half-width of the line: a level of 1.5 gives rect.Width / 2 on each side, which
                // spans the whole panel.
                float width = (float)(spectrum[i] * rect.Width / 3);
                float elementY = (float)rect.Y + i * elementHeight + elementHeight / 2;

                ds.DrawLine(centerX - width, elementY, centerX + width, elementY, colorRotator.Color, elementHeight + 1);
            }
        }

        /// <summary>
        /// Draws spectrum
        /// </summary>
        private void DrawSpectrum(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            // 16 columns of 8 bins each, each column drawn as a rounded outline with a dot.
            int binsPerColumn = spectrum.Length / 16;
            float radius = (float)rect.Width / 64;
            double bottom = rect.Y + rect.Height - rect.Height / 32 - radius;


            for (int i = 0; i < 16; i++)
            {
                Rect r = new Rect(rect.X + rect.Width / 16 * i + rect.Width / 64, rect.Y + rect.Height / 32, rect.Width / 32, rect.Height - 2 * rect.Height / 32);
                float cornerRadius = (float)rect.Width / 64;
                double level = spectrum.Skip(i * binsPerColumn).Take(binsPerColumn).Average();
                // Capping the level at 1.15 keeps the dot inside its column outline however loud
                // the input is.
                level = Math.Min(level, 1.15f);

                // The dot rises from the bottom of its column by three quarters of the panel
                // height per unit of level.
                Vector2 center = new Vector2((float)(rect.X + rect.Width / 32 + rect.Width / 16 * i), (float)(bottom - level * rect.Height * 0.75));

                ds.DrawRoundedRectangle(r, cornerRadius, cornerRadius, colorRotator.Color);
                ds.FillCircle(center, radius, colorRotator.Color);
            }
        }

        /// <summary>
        /// Draws decibel meter
        /// </summary>
        private void DrawDecibel(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            // The decibel value is used directly as degrees, converted to radians and shifted by a
            // fixed offset, giving the needle angle around a pivot at the bottom-left of the
            // panel.
            double angle = CountDecibel() * Math.PI / 180 - 2.6075219024795276;
            float radius = (float)rect.Width / 2;

            Vector2 pivot = new Vector2((float)(rect.X + radius), (float)(rect.Y + rect.Height));
            Vector2 stick = new Vector2(pivot.X + radius * (float)Math.Cos(angle), pivot.Y + radius * (float)Math.Sin(angle));

            ds.DrawLine(pivot, stick, colorRotator.Color, scale * 0.4f);
        }

        /// <summary>
        /// Draws waterfall
        /// </summary>
        private void DrawHistory(CanvasDrawingSession ds, Rect rect)
        {
            // Maintain history
            history.Add((double[])spectrum.Clone());

            if (history.Count > historyLength)
            {
                history.RemoveAt(0);
            }

            Color color = colorRotator.Color;
            // Row i of the bitmap holds history frame i, so the newest frame is on the lowest
            // filled row. Until 200 frames exist, the rows below the filled ones keep whatever the
            // buffer already held.
            for (int i = 0; i < history.Count; i++)
            {
                for (int j = 0; j < history[i].Length; j++)
                {
                    double mul = Math.Min(history[i][j], 1);
                    historyBuffer[i * spectrum.Length + j] = Color.FromArgb(255, (byte)(color.R * mul), (byte)(color.G * mul), (byte)(color.B * mul));
                }
            }

            // The bitmap is created again every frame from the shared color buffer and is disposed
            // right after drawing.
            using (CanvasBitmap bitmap = CanvasBitmap.CreateFromColors(ds, historyBuffer, width: spectrum.Length, height: historyLength))
            {
                ds.DrawImage(bitmap, rect, new Rect(0, 0, spectrum.Length, historyLength), 1f, CanvasImageInterpolation.NearestNeighbor);
            }

            // The outline is drawn after the bitmap, so the bitmap does not cover it.
            ds.DrawRectangle(rect, colorRotator.Color);
        }

        /// <summary>
        /// Draws record of recent spectrum averages
        /// </summary>
        private void DrawAverage(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            // Maintain collection
            float average = (float)spectrum.Average();
            // Holds up to 400 recent spectrum means; the oldest is removed first, so the trace
            // scrolls left.
            averages.Add(average);

            if (averages.Count > averageCount)
            {
                averages.RemoveAt(0);
            }

            float centerY = (float)(rect.Y + rect.Height / 2);
            // With 400 slots the trace fills the panel width only after 400 frames have been
            // collected.
            float padding = (float)rect.Width / averageCount;

            using (CanvasPathBuilder pathBuilder = new CanvasPathBuilder(ds))
            {
                for (int i = 0; i < averages.Count; i++)
                {
                    float x = (float)(rect.X + i * padding);
                    // Adding 0.1 keeps a silent frame visible as a short stroke rather than a
                    // zero-length figure.
                    float h = (float)(averages[i] * rect.Height / 2) + 0.1f;

                    Vector2 top = new Vector2(x, centerY - h);
                    Vector2 bottom = new Vector2(x, centerY + h);

                    // Every average becomes its own open figure in one path, so all strokes are
                    // drawn with a single DrawGeometry call.
                    pathBuilder.BeginFigure(top);
                    pathBuilder.AddLine(bottom);
                    pathBuilder.EndFigure(CanvasFigureLoop.Open);
                }

                using (CanvasGeometry geometry = CanvasGeometry.CreatePath(pathBuilder))
                {
                    // A stroke width of padding + 1 makes neighboring strokes touch.
                    ds.DrawGeometry(geometry, colorRotator.Color, padding + 1);
                }
            }
        }

        /// <summary>
        /// Draws bass monitor
        /// </summary>
        private void DrawBass(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            // Averages the lowest 128 / 32 = 4 bins; an average of 1 gives a radius of half the
            // panel width, which fills the panel.
            float average = (float)spectrum.Take(spectrum.Length / 32).Average();
            Vector2 center = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));

            ds.FillCircle(center, average * (float)rect.Width / 2, colorRotator.Color);
        }

        /// <summary>
        /// Draws chain diagram
        /// </summary>
        private void DrawChain(CanvasDrawingSession ds, Rect rect)
        {
            ds.DrawRectangle(rect, colorRotator.Color);

            double bottom = rect.Y + rect.Height - rect.Height / 24;
            Vector2 last = Vector2.Zero;


            for (int i = 0; i < 24; i++)
            {
                // The chain reads the top 24 bins in reverse, so the first node is the highest bin
                // (index 127), and each node's height is capped at 0.95 of the panel.
                double height = Math.Min(spectrum[spectrum.Length - 1 - i], 0.95f);

                // Nodes sit at 1/25 to 24/25 of the width, leaving a gap at each end.
                Vector2 current = new Vector2((float)(rect.X + (i + 1) * rect.Width / 25), (float)(bottom - height * rect.Height));

                // As in DrawRawWave, the first node sets last to itself, so no line is drawn from
                // the canvas origin.
                if (i == 0)
                {
                    last = current;
                }

                ds.DrawLine(last, current, colorRotator.Color);
                ds.FillCircle(current, (float)rect.Height / 24, colorRotator.Color);

                last = current;
            }
        }


    }
}
