/*
 * Draws a full-screen pixel shader that animates from time and from a tiny texture carrying the
 * audio. Each tick updates a 256-bin peak-held spectrum and the shader's time input, then draws.
 * Draw packs the spectrum into row 0 and the raw sample magnitudes into row 1 of a 256×2 bitmap,
 * and blends the shader's output additively. The shader file depends on whether the user picked a
 * colour. When DetermineRenderMode reports Disabled, the shader is never fed and only an error
 * message is drawn.
 */
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    using Common;
    using Obdera.Common;
    using Microsoft.Graphics.Canvas;
    using Microsoft.Graphics.Canvas.Effects;
    using System;
    using System.Numerics;
    using System.Threading.Tasks;
    using Windows.Storage.Streams;
    using Windows.UI;
    using Common.DXUtils;
    using Views.Params;

    public class StringsVisualization : Visualization2D, IVisualization
    {
        private StringsParams parameters;
        const int spectrumLength = 256;
        private double[] spectrum;

        /// <summary>
        /// Kept after PopulateSpectrum so Draw can write the most recent samples into the texture's
        /// second row.
        /// </summary>
        private System.Numerics.Complex[] samples;
        private FFT FFT;

        /// <summary>
        /// Base point for the shader's time value.
        /// </summary>
        private DateTime startDate;

        private PixelShaderEffect stringsShader;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Strings/Strings.png");

        public bool IsPremium => false;

        public string Name => "Strings";

        public override Type ParamsPage => typeof(StringsParamsPage);

        private RenderMode renderMode;
        private CustomBackground customBackground;

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            spectrum = new double[spectrumLength];
            FFT = new FFT(spectrumLength * 2);
            parameters = new StringsParams();

            InitPixelShaders();
            renderMode = DetermineRenderMode(stringsShader);

            customBackground = new CustomBackground(SwapChain.Device);
            // Moves the start up to 60 s into the past, so time begins somewhere between 0 and 60
            // and the animation does not open the same way each run.
            startDate = DateTime.Now + TimeSpan.FromSeconds(Utilities.RandomBetween(-60, 0));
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
            if (renderMode != RenderMode.Disabled)
            {
                parameters = new StringsParams();
                InitPixelShaders();
            }
        }

        void InitPixelShaders()
        {
            // The previous effect is disposed before it is replaced, since Resume may call this
            // repeatedly.
            stringsShader?.Dispose();
            // The custom-colour shader has an extra userColor input. The other shader has no
            // colour property to set.
            if (parameters.IsColorUserDefined)
            {
                stringsShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Strings/StringsCustomColor.fxo"));
                stringsShader.Properties["userColor"] = Utilities.GetColorForShader(parameters.UserColor);
            }
            else
            {
                stringsShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Strings/Strings.fxo"));
            }

            stringsShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
        }

        public override void SizeChanged(float width, float height)
        {
            // The swap chain is only rebuilt while the window is visible. The software flag keeps
            // it on the same renderer chosen at start.
            if (Windows.UI.Xaml.Window.Current.Visible)
                InitSwapChain(width, height, renderMode == RenderMode.Software);
            if (renderMode != RenderMode.Disabled)
                stringsShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
        }

        protected override async Task TimerTick()
        {
            if (renderMode != RenderMode.Disabled)
            {
                PopulateSpectrum();

                // Seconds since startDate, sent to the shader every tick.
                var time = (float)(DateTime.Now - startDate).TotalSeconds;
                stringsShader.Properties["time"] = time;
            }

            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        void PopulateSpectrum()
        {
            // Requests 512 samples, with 32000 passed as the resampling rate.
            samples = ReadResampledSamples(spectrumLength * 2, 32000);
            if (samples != null && samples.Length > 0)
            {
                var currentSpectrumRecord = FFT.fft(samples);
                var dampingRatio = Settings.Current.IsCustomDampingRatio
                    ? Settings.Current.DampingRatio
                    : 0.8;
                if (SkippedFrames > 0)
                {
                    // Compounds the decay for frames that were missed. For example, 0.8 with 1
                    // skipped frame gives 0.64.
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
                }

                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Bins at or below 0.1 drop to 0. Otherwise a bin keeps the larger of its
                    // decayed value and the new magnitude.
                    spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                    var soundSample = (currentSpectrumRecord[i] * FFT.HammingTable[i]).Magnitude;

                    if (spectrum[i] < soundSample)
                    {
                        spectrum[i] = soundSample;
                    }
                }
            }
        }

        CanvasBitmap GenerateSoundTexture(double[] frequencies, Complex[] data)
        {
            // Row 0 holds the spectrum and row 1 holds the sample magnitudes. Each value goes in
            // the red byte, so a bin of 0.5 becomes 127.
            var colors = new Color[frequencies.Length * 2];
            for (int x = 0; x < frequencies.Length; x++)
            {
                colors[x] = Color.FromArgb(0, (byte)(frequencies[x] * 255), 0, 0);
            }

            // When no samples have been read yet, row 1 stays all zero.
            if (data != null)
            {
                for (int x = 0; x < frequencies.Length; x++)
                {
                    colors[frequencies.Length + x] = Color.FromArgb(0, (byte)(data[x].Magnitude * 255), 0, 0);
                }
            }

            // The 512 colours are laid out as a spectrumLength-wide, 2-row bitmap.
            return CanvasBitmap.CreateFromColors(SwapChain, colors, spectrumLength, 2);
        }

        void Draw()
        {
            using (var drawingSession = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (renderMode != RenderMode.Disabled)
                {
                    customBackground.TryDraw(drawingSession, Width, Height);

                    // Additive blending adds the shader's light onto the background. SourceOver is
                    // restored afterwards so the text below draws normally.
                    drawingSession.Blend = CanvasBlend.Add;
                    // A fresh texture is made and disposed each frame, so it always reflects this
                    // tick's data.
                    using (var soundTexture = GenerateSoundTexture(spectrum, samples))
                    {
                        stringsShader.Source1 = soundTexture;
                        drawingSession.DrawImage(stringsShader);
                    }
                    drawingSession.Blend = CanvasBlend.SourceOver;

                    if (renderMode == RenderMode.Software)
                    {
                        // The same text is drawn in white one pixel lower and to the right, then
                        // in red, which gives the warning a shadow.
                        drawingSession.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new Vector2(1, 1), Colors.White);
                        drawingSession.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new Vector2(0, 0), Colors.Red);
                    }
                }
                else
                {
                    drawingSession.DrawText(Utilities.GetResourceString("Error_HardwareNotSupported"), new Vector2(0, 0), Colors.Red);
                }
            }
            SwapChain.Present(0);
        }
    }
}
