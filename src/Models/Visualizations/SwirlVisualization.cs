/*
 * Renders a full-window pixel shader effect driven by audio and time. Each tick builds a 16-bin
 * decaying spectrum and sets the shader's time. On the UI thread, Draw packs the spectrum into a
 * 16x1 bitmap's red channel, feeds it to the shader as a source, and blends the result additively
 * over the custom background. The render mode chosen at start gates all shader work: Disabled
 * draws only an error message, and Software also overlays a warning.
 */
using System;
using System.Numerics;
using Windows.UI.Core;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Obdera.Common;
using Obdera.Models.DX;
using Microsoft.Graphics.Canvas;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    public class SwirlVisualization : Visualization2D, IVisualization
    {
        SwirlParams parameters;

        #region Privates

        /// <summary>
        /// 16 bins at 8 results each give a sample count of 16 * 8 * 2 = 256, matching FFT(256);
        /// the bins use FFT outputs 0 to 127.
        /// </summary>
        const int spectrumLength = 16;
        double[] spectrum;
        const int samplesPerMag = 8;
        Common.FFT FFT;

        DateTime startDate;

        Microsoft.Graphics.Canvas.Effects.PixelShaderEffect pixelShader;

        RenderMode renderMode;

        CustomBackground customBackground;

        #endregion

        #region IVisualization

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Swirl/Swirl.png"); }
        }

        public bool IsPremium
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Swirl"; }
        }

        public override Type ParamsPage
        {
            get { return typeof(Views.Params.SwirlParamsPage); }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new SwirlParams();

            spectrum = new double[spectrumLength];

            FFT = new Common.FFT(256);

            InitPixelShaders();

            renderMode = DetermineRenderMode(pixelShader);

            customBackground = new CustomBackground(SwapChain.Device);

            // The start is shifted by up to 60 seconds, so the shader's time begins at a random
            // point instead of zero.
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

            // Rebuilds the effect with freshly read parameters only when rendering is possible,
            // since the colour choice selects the shader file.
            if(renderMode != RenderMode.Disabled)
            {
                parameters = new SwirlParams();
                InitPixelShaders();
            }            
        }

        /// <summary>
        /// Loads the custom-colour shader with its "tone" property when a user colour is set,
        /// otherwise the default shader. Both get the current size as "bounds".
        /// </summary>
        private void InitPixelShaders()
        {
            if (parameters.IsColorUserDefined)
            {
                pixelShader = new Microsoft.Graphics.Canvas.Effects.PixelShaderEffect(Common.DXUtils.Tools.ReadData("Visual-resources/Swirl/SwirlCustomColor.fxo"));
                pixelShader.Properties["tone"] = Utilities.GetColorForShader(parameters.UserColor);
            }
            else
            {
                pixelShader = new Microsoft.Graphics.Canvas.Effects.PixelShaderEffect(Common.DXUtils.Tools.ReadData("Visual-resources/Swirl/Swirl.fxo"));
            }

            pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
        }

        /// <summary>
        /// Does not call the base method; the swap chain is recreated only while the window is
        /// visible, in software mode when that mode was chosen.
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            //swapChain incorrect size throws on draw outside window
            if (Window.Current.Visible)
            {
                InitSwapChain(width, height, renderMode == RenderMode.Software);
            }
            
            if (renderMode != RenderMode.Disabled)
            {
                pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            }
        }

        protected override async Task TimerTick()
        {
            // In Disabled mode no spectrum or time is computed, but Draw still runs to show the
            // error text.
            if (renderMode != RenderMode.Disabled)
            {
                PopulateSpectrum(samplesPerMag);

                var delta = (DateTime.Now - startDate);
                var time = (float)delta.TotalSeconds;
                pixelShader.Properties["time"] = time;
            }
            await UI.RunAsync(DrawHandlingDeviceLost);
        }
        #endregion

        private void PopulateSpectrum(int multiplier)
        {
            // 16 * 8 * 2 = 256 samples; the rest matches StarsVisualization, with a default
            // damping of 0.8.
            int sampleSize = spectrumLength * multiplier * 2;
            var samples = ReadResampledSamples(sampleSize, 32000);

            //make sure the samples were read
            if (samples == null || samples.Length == 0)
                return;

            //do fft
            Complex[] fftResult = FFT.fft(samples);

            //precalculate damping ratio
            double damper = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            // With 0.8 and 1 skipped frame, damper = 0.8^2 = 0.64.
            if (SkippedFrames > 0)
                damper = Math.Pow(damper, SkippedFrames + 1);

            //iterate over samples
            for (int i = 0; i < spectrum.Length; ++i)
            {
                //apply damping differencial
                //special case for epsilon - make it zero
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damper : 0;
                double mag = 0;

                //fit n results per sample - fft won't return same number of results
                for (int j = 0; j < multiplier; ++j)
                {
                    //equalize and find magnitude
                    int idx = i * multiplier + j;
                    mag += (fftResult[idx] * FFT.HammingTable[idx]).Magnitude;
                }
                //find average magnitude
                mag /= multiplier;

                //update the sample point if new entry is higher
                if (spectrum[i] < mag)
                    spectrum[i] = mag;
            }
        }

        /// <summary>
        /// Encodes each bin as a red byte of value * 255 with zero alpha, laid out as a
        /// spectrumLength by 1 bitmap, so the array is expected to hold spectrumLength values.
        /// </summary>
        private CanvasBitmap GenerateSoundTexture(double[] frequencies)
        {
            var data = new Windows.UI.Color[frequencies.Length];
            for (int i = 0; i < frequencies.Length; ++i)
            {
                data[i] = Windows.UI.Color.FromArgb(0x00, (byte)(frequencies[i] * 0xFF), 0x00, 0x00);
            }

            return Microsoft.Graphics.Canvas.CanvasBitmap.CreateFromColors(SwapChain, data, spectrumLength, 1);
        }

        #region DrawMethods

        private void DrawHandlingDeviceLost()
        {
            HandleDeviceLost(Draw);
        }

        private void Draw()
        {
            // The session clears to black and is disposed before Present.
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (renderMode != RenderMode.Disabled)
                {
                    customBackground.TryDraw(ds, Width, Height);

                    // Additive blend applies only to the shader image; it is set back to
                    // SourceOver so the text below draws normally.
                    ds.Blend = Microsoft.Graphics.Canvas.CanvasBlend.Add;

                    // The per-frame bitmap is disposed right after the effect has drawn it.
                    using (var soundTexture = GenerateSoundTexture(spectrum))
                    {
                        pixelShader.Source1 = soundTexture;
                        ds.DrawImage(pixelShader);
                    }
                    ds.Blend = Microsoft.Graphics.Canvas.CanvasBlend.SourceOver;

                    //If in a software rendering mode: draw warning text
                    if (renderMode == RenderMode.Software)
                    {
                        // Drawn twice, white offset by one pixel under red, as a shadow for
                        // readability.
                        ds.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new System.Numerics.Vector2(1, 1), Colors.White);
                        ds.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new System.Numerics.Vector2(0, 0), Colors.Red);
                    }
                }
                else
                {
                    ds.DrawText(Utilities.GetResourceString("Error_HardwareNotSupported"), new System.Numerics.Vector2(0, 0), Colors.Red);
                }                
            }

            SwapChain.Present();
        }
        #endregion
    }
}
