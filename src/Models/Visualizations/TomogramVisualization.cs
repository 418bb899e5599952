/*
 * Draws a spectrum as 32 horizontal strips, mirrored from the top and bottom edges toward the
 * middle, over a shader-coloured noise background. Start asks DetermineRenderMode whether the
 * pixel shader can be used; in Disabled mode no noise, scale or colours are prepared, and Draw
 * only shows an error text. Otherwise each timer tick updates the spectrum and the shader's time
 * and zoom. Draw then paints the back noise layer, white strip outlines, and the front noise layer
 * copied only inside each strip. RecalcScale rebuilds noise and scale on resize, and colours come
 * from TomogramParams on start and resume.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.Foundation;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Obdera.Common;
using Obdera.Common.DXUtils;
using Obdera.Views.Params;

namespace Obdera.Models.Visualizations
{
    public class TomogramVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// 32 bands of 4 FFT bins each, covering bins 0–127 of the 256-sample window.
        /// </summary>
        private const int spectrumLength = 32;
        private double[] spectrum;
        private const int samplesPerMag = 4;
        private FFT FFT;
        private DateTime startDate;
        private PixelShaderEffect pixelShader;
        private ICanvasImage backNoise;
        private ICanvasImage frontNoise;
        private float resolutionScale;
        private Color frontColor1, frontColor2, backColor1, backColor2;
        private RenderMode renderMode;
        private CustomBackground customBackground;
        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Tomogram/Tomogram.png"); } }
        public bool IsPremium { get { return true; } }
        public string Name { get { return "Tomogram"; } }
        public override Type ParamsPage { get { return typeof(TomogramParamsPage); } }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            spectrum = new double[spectrumLength];
            FFT = new FFT(256);

            pixelShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Tomogram/Tomogram.fxo"));
            // The render mode is decided once per Start and gates every later use of the shader,
            // its noise and its colours.
            renderMode = DetermineRenderMode(pixelShader);

            RecalcScale();
            InitColors();
            customBackground = new CustomBackground(SwapChain.Device);

            startDate = DateTime.Now;

            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            (backNoise as IDisposable)?.Dispose();
            (frontNoise as IDisposable)?.Dispose();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            if (renderMode != RenderMode.Disabled)
                InitColors();
        }

        private void InitColors()
        {
            var settings = new TomogramParams();
            frontColor1 = settings.Color1;
            frontColor2 = settings.Color2;

            // Back colours rotate the front channels (new red is old blue, new green is old red,
            // new blue is old green) with full alpha; for example, front (R 0xFF, G 0x00, B 0x80)
            // gives back (0x80, 0xFF, 0x00).
            backColor1 = Color.FromArgb(0xFF, frontColor1.B, frontColor1.R, frontColor1.G);
            backColor2 = Color.FromArgb(0xFF, frontColor2.B, frontColor2.R, frontColor2.G);
        }

        public override void SizeChanged(float width, float height)
        {
            // The swap chain is rebuilt only while the window is visible, in software mode when
            // the render mode is Software.
            if (Window.Current.Visible)
                InitSwapChain(width, height, renderMode == RenderMode.Software);
            RecalcScale();
        }

        private void RecalcScale()
        {
            if (renderMode != RenderMode.Disabled)
            {
                pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);

                // Scale is the geometric mean of the two sides divided by 1440: 1920×1080 gives
                // 1.0, and 2560×1440 gives about 1.33. It sets the outline thickness in
                // RenderTomogram.
                resolutionScale = (float)Math.Sqrt(Width * Height) / 1440;

                // Noise depends on the screen size, so it is generated here once per resize and
                // not every frame; the noise of the previous size is released first.
                (backNoise as IDisposable)?.Dispose();
                (frontNoise as IDisposable)?.Dispose();
                backNoise = GenerateNoise(512);
                frontNoise = GenerateNoise(512);
            }
        }

        /// <summary>
        /// Returns a turbulence image whose shorter side is sideSize pixels with the aspect ratio
        /// kept; for example, 1920×1080 at 512 gives about 910×512. The caller owns the image, and
        /// the finally block disposes the target only if it was not handed over to output.
        /// </summary>
        private ICanvasImage GenerateNoise(int sideSize)
        {
            CanvasRenderTarget output = null;
            CanvasRenderTarget tmpRenderTarget = null;

            var multiplier = Math.Min(Width, Height) / sideSize;
            var width = Width / multiplier;
            var height = Height / multiplier;

            try
            {
                tmpRenderTarget = new CanvasRenderTarget(SwapChain.Device, width, height, 96);
                using (var ds = tmpRenderTarget.CreateDrawingSession())
                {
                    ds.FillRectangle(tmpRenderTarget.Bounds, Colors.Black);
                    using (var effect = new TurbulenceEffect { Octaves = 9, Seed = Utilities.Random.Next(1024), Frequency = new Vector2(0.004f, 0.005f), Size = new Vector2(width, height) })
                        ds.DrawImage(effect);
                }
                output = tmpRenderTarget;
                tmpRenderTarget = null;
            }
            finally
            {
                tmpRenderTarget?.Dispose();
            }
            return output;
        }

        protected async override Task TimerTick()
        {
            // In Disabled mode the spectrum and shader updates are skipped, but Draw still runs to
            // show the error text.
            if (renderMode != RenderMode.Disabled)
            {
                PopulateSpectrum(samplesPerMag);

                var timeSpan = DateTime.Now - startDate;
                var elapsedTime = (float)timeSpan.TotalSeconds;
                pixelShader.Properties["time"] = elapsedTime;
                // Zoom follows the average of the two lowest bands, which cover FFT bins 0–7.
                pixelShader.Properties["zoom"] = (float)spectrum.Take(2).Average();
            }

            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        /// <summary>
        /// Band n averages the Hamming-weighted magnitudes of bins 4n to 4n+3, then keeps the
        /// larger of that average and its decayed previous value. The default decay is 0.85 per
        /// frame, raised to the power SkippedFrames+1 when frames were skipped, and values at or
        /// below 0.1 fall to zero.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            // 64 × 4 = 256 samples, matching the FFT size.
            var resampledSamples = ReadResampledSamples(64 * multiplier, 32000);
            if (resampledSamples == null || resampledSamples.Length == 0)
                return;
            var fftResult = FFT.fft(resampledSamples);
            var dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (SkippedFrames > 0)
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            for (int n = 0; n < spectrum.Length; n++)
            {
                spectrum[n] = spectrum[n] > 0.1 ? spectrum[n] * dampingRatio : 0;
                double sum = 0;
                for (int m = 0; m < multiplier; m++)
                {
                    var j = n * multiplier + m;
                    sum += (fftResult[j] * FFT.HammingTable[j]).Magnitude;
                }
                sum /= multiplier;

                if (spectrum[n] < sum)
                {
                    spectrum[n] = sum;
                }
            }
        }
        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (renderMode != RenderMode.Disabled)
                {
                    RenderTomogram(ds);
                    ds.Blend = CanvasBlend.Add;
                    // The custom background is added on top of the tomogram; Copy blending then
                    // makes the text below replace pixels rather than add to them.
                    customBackground.TryDraw(ds, Width, Height);
                    ds.Blend = CanvasBlend.Copy;

                    if (renderMode == RenderMode.Software)
                    {
                        // The text is drawn twice, white one pixel down and right and red on top,
                        // which gives a red message with a white shadow.
                        ds.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new Vector2(1, 1), Colors.White);
                        ds.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new Vector2(0, 0), Colors.Red);
                    }
                }
                else
                    ds.DrawText(Utilities.GetResourceString("Error_HardwareNotSupported"), new Vector2(0, 0), Colors.Red);
            }
            SwapChain.Present(0);
        }

        private void RenderTomogram(CanvasDrawingSession ds)
        {
            pixelShader.Source1 = backNoise;
            pixelShader.Properties["color1"] = Utilities.GetColorForShader(backColor1);
            pixelShader.Properties["color2"] = Utilities.GetColorForShader(backColor2);

            ds.DrawImage(pixelShader);

            float step;
            float thickness;

            // Strip height is one 64th of the height, so 32 strips fill each half; a height of
            // 1080 gives 16.875.
            step = Height / 2.0f / spectrumLength;
            thickness = Math.Max(10 * resolutionScale, 1);

            for (int n = 0; n < spectrum.Length; n++)
            {
                // Width shrinks with the square root of the band value, clamped at 1: a value of 0
                // gives the full width, 0.25 gives half, and 1 or more gives nothing. The strip is
                // centred horizontally.
                float size = Width - Width * (float)Math.Min(Math.Sqrt(spectrum[n]), 1);
                float start = Width / 2f - size / 2;
                // Strips are one pixel taller than step so neighbours overlap without gaps; the
                // second rectangle mirrors band n up from the bottom edge.
                ds.DrawRectangle(start, n * step, size, step + 1, Colors.White, thickness);
                ds.DrawRectangle(start, Height - step - n * step, size, step + 1, Colors.White, thickness);
            }

            pixelShader.Source1 = frontNoise;
            pixelShader.Properties["color1"] = Utilities.GetColorForShader(frontColor1);
            pixelShader.Properties["color2"] = Utilities.GetColorForShader(frontColor2);
            // The front layer is rendered full size offscreen. Only each strip's rectangle is then
            // copied from it at the same position, so front colours appear inside the strips and
            // the back layer shows everywhere else.
            using (var renderTarget = new CanvasRenderTarget(SwapChain.Device, Width, Height, 96))
            {
                using (var rtds = renderTarget.CreateDrawingSession())
                {
                    rtds.FillRectangle(0, 0, Width, Height, Colors.Black);
                    rtds.DrawImage(pixelShader);
                }

                for (int n = 0; n < spectrum.Length; n++)
                {
                    float size = Width - Width * (float)Math.Min(Math.Sqrt(spectrum[n]), 1);
                    float start = Width / 2f - size / 2;
                    ds.DrawImage(renderTarget, new Rect(start, n * step, size, step + 1), new Rect(start, n * step, size, step + 1));
                    ds.DrawImage(renderTarget, new Rect(start, Height - step - n * step, size, step + 1), new Rect(start, Height - step - n * step, size, step + 1));
                }
            }
        }
    }
}
