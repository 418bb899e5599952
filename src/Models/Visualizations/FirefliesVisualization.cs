/*
 * Draws an audio-reactive full-screen effect. Each timer tick reads resampled audio, folds an FFT
 * of it into a 16-band decaying peak spectrum, and passes the elapsed seconds to the shader as its
 * time. Draw layers a background, a faint grayscale turbulence image and a compiled pixel shader
 * added on top, and feeds the spectrum to the shader as a 16-by-1 texture. Start must run first,
 * since it builds the FFT, noise, shader and render mode that the rest reads. When the render mode
 * is Disabled, ticks skip the audio work and Draw shows only an error text.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Obdera.Common;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;

namespace Obdera.Models.Visualizations
{
    public class FirefliesVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Number of bands, which is also the width in texels of the sound texture the shader
        /// reads.
        /// </summary>
        private const int spectrumLength = 16;
        private double[] spectrum;
        /// <summary>
        /// FFT bins averaged into each band; with 16 bands the FFT takes 16 * 8 * 2 = 256 samples,
        /// and only the first 128 bins are read.
        /// </summary>
        private const int samplesPerMag = 8;
        private FFT FFT;
        private ICanvasImage noise;
        /// <summary>
        /// Reference point for the shader's time value, set once in Start.
        /// </summary>
        private DateTime startDate;
        private PixelShaderEffect pixelShader;
        private RenderMode renderMode;
        private CustomBackground customBackground;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Fireflies/Fireflies.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Fireflies"; }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            spectrum = new double[spectrumLength];
            // needs to sample spectrumLength * multiplier * 2 values
            FFT = new FFT(spectrumLength * samplesPerMag * 2);
            noise = GenerateNoise();
            pixelShader = new PixelShaderEffect(Common.DXUtils.Tools.ReadData("Visual-resources/Fireflies/Fireflies.fxo"));
            pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            // The mode chosen here decides whether resizes build a software swap chain and what
            // Draw shows.
            renderMode = DetermineRenderMode(pixelShader);
            customBackground = new CustomBackground(SwapChain.Device);
            startDate = DateTime.Now;
            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            base.Stop();
        }

        public override void SizeChanged(float width, float height)
        {
            // The swap chain is rebuilt only while the window is visible, but the noise and bounds
            // below are refreshed either way.
            if (Window.Current.Visible)
            {
                InitSwapChain(width, height, renderMode == RenderMode.Software);
            }
            if (renderMode != RenderMode.Disabled)
            {
                // The turbulence size is taken from Width and Height, so the noise is rebuilt
                // whenever the size changes. The old effects are released first.
                ((noise as SaturationEffect)?.Source as IDisposable)?.Dispose();
                (noise as IDisposable)?.Dispose();
                noise = GenerateNoise();
                pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            }
        }

        private ICanvasImage GenerateNoise()
        {
            // Saturation 0 turns the turbulence to grayscale, and both effects cache their output
            // so the noise is not recomputed each frame.
            return new SaturationEffect
            {
                Saturation = 0f,
                CacheOutput = true,
                Source = new TurbulenceEffect
                {
                    Octaves = 8,
                    Frequency = new Vector2(.004f, .005f),
                    Size = new Vector2(Width, Height),
                    CacheOutput = true
                }
            };
        }

        protected override async Task TimerTick()
        {
            if (renderMode != RenderMode.Disabled)
            {
                PopulateSpectrum(samplesPerMag);
                var diff = DateTime.Now - startDate;
                var time = (float)diff.TotalSeconds;
                pixelShader.Properties["time"] = time;
            }
            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        private void PopulateSpectrum(int multiplier)
        {
            var samples = ReadResampledSamples(spectrumLength * multiplier * 2, 32000);
            if (samples == null || samples.Length == 0)
            {
                return;
            }
            var result = FFT.fft(samples);

            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            // Decay for missed frames is applied all at once: at the default 0.8 with two skipped
            // frames the ratio becomes 0.8^3 = 0.512.
            if (SkippedFrames > 0)
            {
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            }
            for (int i = 0; i < spectrum.Length; i++)
            {
                // Animate in decline
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                // Get average
                double avg = 0;
                // Band i averages Hamming-weighted bins i*8 through i*8+7, so band 2 covers bins
                // 16 to 23.
                for (int j = 0; j < multiplier; j++)
                {
                    int index = i * multiplier + j;
                    avg += (result[index] * (Complex)FFT.HammingTable[index]).Magnitude;
                }
                avg /= multiplier;

                // Peak hold: a band only rises to a larger new average and otherwise keeps
                // decaying; values at or below 0.1 drop straight to 0.
                if (spectrum[i] < avg)
                {
                    spectrum[i] = avg;
                }
            }
        }

        private CanvasBitmap GenerateSoundTexture(double[] frequencies)
        {
            var colors = new Color[frequencies.Length];
            for (var i = 0; i < frequencies.Length; i++)
            {
                // The magnitude goes into the red channel with zero alpha, one texel per band;
                // values above 1 are held at full red.
                colors[i] = Color.FromArgb(0, (byte)(Math.Min(frequencies[i], 1) * 255), 0, 0);
            }
            return CanvasBitmap.CreateFromColors(SwapChain, colors, spectrumLength, 1);
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (renderMode != RenderMode.Disabled)
                {
                    customBackground.TryDraw(ds, Width, Height);
                    // The noise is drawn at 20% opacity over the background, and the shader output
                    // is then summed on top with the Add composite.
                    ds.DrawImage(noise, new Rect(0, 0, Width, Height), new Rect(0, 0, Width, Height), .2f, CanvasImageInterpolation.NearestNeighbor);
                    using (var texture = GenerateSoundTexture(spectrum))
                    {
                        // The texture is disposed when the using block ends, so a fresh one is
                        // built from the current spectrum every frame.
                        pixelShader.Source1 = texture;
                        ds.DrawImage(pixelShader, new Rect(0, 0, Width, Height), new Rect(0, 0, Width, Height), 1, CanvasImageInterpolation.NearestNeighbor, CanvasComposite.Add);
                    }
                    if (renderMode == RenderMode.Software)
                    {
                        // The warning is drawn in white one pixel down and right, then in red at
                        // the origin, which gives a shadowed label.
                        ds.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new Vector2(1, 1), Colors.White);
                        ds.DrawText(Utilities.GetResourceString("Warning_SoftwareRenderer"), new Vector2(0, 0), Colors.Red);
                    }
                }
                else
                {
                    ds.DrawText(Utilities.GetResourceString("Error_HardwareNotSupported"), new Vector2(0, 0), Colors.Red);
                }
            }
            // A sync interval of 0 presents without waiting for vertical blank.
            SwapChain.Present(0);
        }
    }
}
