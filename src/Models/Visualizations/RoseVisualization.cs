/*
 * Draws a 2D audio-driven rose with Win2D. Each timer tick turns 256 audio samples into eight
 * damped band levels, advances the shader rotation and, for the rainbow brush, the rotating
 * colour, then runs Draw on the UI thread through the device-lost handler. Draw renders the pixel
 * shader effect once per band with additive blending into an offscreen target, where each band's
 * level sets the shader thickness. The central half of that target is then blurred and stretched
 * over the screen as a glow, and the sharp target is added on top.
 */
using Obdera.Common;
using Obdera.Common.DXUtils;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class RoseVisualization : Visualization2D, IVisualization
    {
        private RoseParams parameters;

        const int spectrumLength = 8;
        double[] spectrum;
        const int samplesPerMag = 16;

        FFT FFT;
        /// <summary>
        /// One fixed colour per band, used only by the Multiple brush.
        /// </summary>
        Color[] spectreColors;
        ColorRotator colorRotator;
        DateTime startDate;
        PixelShaderEffect pixelShader;

        /// <summary>
        /// Scales the blur to the window size relative to a 1440 reference.
        /// </summary>
        float resolutionScale;
        CustomBackground customBackground;

        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Rose/Rose.png"); } }

        public bool IsPremium { get { return true; } }

        public string Name { get { return "Rose"; } }

        public override Type ParamsPage { get { return typeof(RoseParamsPage); } }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new RoseParams();

            spectrum = new double[spectrumLength];
            FFT = new FFT(256);

            InitColors();

            pixelShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Rose/Rose.fxo"));

            RecalcScale();

            customBackground = new CustomBackground(SwapChain.Device);

            startDate = DateTime.Now;
            StartTimer();
        }

        private void InitColors()
        {
            spectreColors = new Color[]
            {
                Color.FromArgb(255, 255, 0, 0),
                Color.FromArgb(255, 0, 255, 0),
                Color.FromArgb(255, 0, 0, 255),

                Color.FromArgb(255, 255, 255, 0),
                Color.FromArgb(255, 0, 255, 255),
                Color.FromArgb(255, 255, 0, 255),

                Color.FromArgb(255, 255, 128, 0),
                Color.FromArgb(255, 0, 128, 255)
            };

            // Palette handed to the colour rotator for rainbow cycling.
            var colors = new Color[]
            {
                Color.FromArgb(255, 255, 0, 0),
                Color.FromArgb(255, 255, 128, 0),
                Color.FromArgb(255, 255, 0, 128),
                Color.FromArgb(255, 255, 128, 128),

                Color.FromArgb(255, 0, 255, 0),
                Color.FromArgb(255, 128, 255, 0),
                Color.FromArgb(255, 0, 255, 128),
                Color.FromArgb(255, 128, 255, 128),

                Color.FromArgb(255, 0, 0, 255),
                Color.FromArgb(255, 0, 128, 255),
                Color.FromArgb(255, 128, 0, 255),
                Color.FromArgb(255, 128, 128, 255),

                Color.FromArgb(255, 255, 255, 0),
                Color.FromArgb(255, 255, 0, 255),
                Color.FromArgb(255, 0, 255, 255),

                Color.FromArgb(255, 255, 255, 255),
            };

            var changeColorPeriod = parameters.ChangeColorPeriod.TotalSeconds;
            var customColor = parameters.Brush == LasersBrushType.Custom;

            // The rotator starts from the user colour, the custom flag and the period in seconds;
            // Resume passes the same three values again through UpdateSettings.
            colorRotator = new ColorRotator(parameters.UserColor, customColor, changeColorPeriod, colors);
        }

        public override void Stop()
        {
            customBackground?.Close();
            pixelShader?.Dispose();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();

            parameters = new RoseParams();
            var customColor = parameters.Brush == LasersBrushType.Custom;
            colorRotator.UpdateSettings(parameters.UserColor, customColor, parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            RecalcScale();
        }

        private void RecalcScale()
        {
            pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);

            // Geometric mean of width and height divided by 1440: 1920 by 1080 gives sqrt(2073600)
            // = 1440, so the scale is 1 and the blur amount is 40.
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440f;
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            var now = DateTime.Now - startDate;
            var seconds = (float)now.TotalSeconds;
            // Rotation swings around 2.35 by a quarter-amplitude sine with a period of 12π
            // seconds, staying between 2.1 and 2.6.
            pixelShader.Properties["rotate"] = (float)(2.350 + Math.Sin(seconds / 6) / 4);
            if (parameters.Brush == LasersBrushType.Rainbow)
                colorRotator.ComputeColor();

            // Drawing goes through Draw_DeviceLost so that HandleDeviceLost wraps Draw.
            await UI.RunAsync(Draw_DeviceLost);
        }

        private void PopulateSpectrum(int multiplier)
        {
            // 8 bands × 16 × 2 = 256 samples, matching the FFT size; only the first 128 bins are
            // averaged into bands.
            var sampleCount = spectrumLength * multiplier * 2;
            var samples = ReadResampledSamples(sampleCount, 32000);

            if (samples == null || samples.Length == 0)
                return;

            var transformed = FFT.fft(samples);

            // Default decay is 0.80 per tick unless customised; skipped frames raise it to the
            // power SkippedFrames+1, so one skipped frame gives 0.64.
            double DampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.80;

            if (SkippedFrames > 0)
            {
                DampingRatio = Math.Pow(DampingRatio, SkippedFrames + 1);
            }

            for (var x = 0; x < spectrum.Length; x++)
            {
                // Values at or below 0.1 drop to zero; others decay and are replaced by the new
                // averaged magnitude only when that is higher.
                spectrum[x] = spectrum[x] > 0.1 ? spectrum[x] * DampingRatio : 0;
                double val = 0;
                for (int i = 0; i < multiplier; i++)
                {
                    var index = x * multiplier + i;
                    val += (transformed[index] * FFT.HammingTable[index]).Magnitude;
                }
                val /= multiplier;

                if (spectrum[x] < val)
                {
                    spectrum[x] = val;
                }
            }
        }

        private void Draw()
        {
            using (var canvasSession = SwapChain.CreateDrawingSession(Colors.Black))
            using (var target = new CanvasRenderTarget(SwapChain.Device, Width, Height, 96f))
            {
                customBackground.TryDraw(canvasSession, Width, Height);

                // Additive blending on the screen session lets the glow and the rose brighten the
                // background instead of covering it.
                canvasSession.Blend = CanvasBlend.Add;

                //targe surface
                using (var session = target.CreateDrawingSession())
                {
                    session.FillRectangle(0, 0, Width, Height, Colors.Black);
                    session.Blend = CanvasBlend.Add;

                    // Custom and Rainbow set a single tone for all bands before the loop, while
                    // Multiple sets a tone per band inside it.
                    if (parameters.Brush == LasersBrushType.Custom || parameters.Brush == LasersBrushType.Rainbow)
                        pixelShader.Properties["tone"] = colorRotator.Color.GetColorForShader();

                    for (var x = 0; x < spectrum.Length; x++)
                    {
                        // Offsets run 0, 2π, 4π and so on up to 14π for the eight bands.
                        pixelShader.Properties["offset"] = x * (float)Math.PI * 2;
                        // Thickness is inverse to the level: 0 gives 1/0.01/2 = 50 and 0.49 gives
                        // 1. The 0.01 keeps a silent band from dividing by zero.
                        pixelShader.Properties["thickness"] = (float)(1 / (spectrum[x] + 0.01) / 2);

                        if (parameters.Brush == LasersBrushType.Multiple)
                            pixelShader.Properties["tone"] = spectreColors[x].GetColorForShader();

                        session.DrawImage(pixelShader);
                    }
                }

                using (var commandList = new CanvasCommandList(canvasSession))
                {
                    const double gap = 1.0 / 4.0;
                    // The central half of the screen: with a gap of 0.25 the rectangle starts at a
                    // quarter of the width and height and spans half of each.
                    var bounds = new Rect(Width * gap, Height * gap, Width / 2.0, Height / 2.0);

                    using (var cs = commandList.CreateDrawingSession())
                    {
                        cs.DrawImage(target, bounds, bounds);
                    }

                    using (var shadowEffect = new GaussianBlurEffect())
                    {
                        shadowEffect.Source = commandList;
                        shadowEffect.BlurAmount = 40f * resolutionScale;
                        shadowEffect.Optimization = EffectOptimization.Speed;

                        // The blurred central region is drawn from source rect bounds into the
                        // full screen, so the glow is stretched to twice its size.
                        canvasSession.DrawImage(shadowEffect, new Rect(0, 0, Width, Height), bounds);
                    }
                }

                // The sharp rose is added last, over the glow.
                canvasSession.DrawImage(target);
            }

            SwapChain.Present(0);
        }

        private void Draw_DeviceLost()
        {
            HandleDeviceLost(Draw);
        }
    }
}
