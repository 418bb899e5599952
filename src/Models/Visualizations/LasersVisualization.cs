/*
 * Draws sixteen laser beams whose brightness follows the audio spectrum. Start loads LasersParams
 * and builds the FFT, the color rotator, the pixel shader and the background, then starts the
 * timer. Each TimerTick turns resampled audio into sixteen smoothed levels, caps them at 0.5 and
 * advances the rotating color when the brush is Single. It then runs Draw through UI.RunAsync,
 * which feeds each pair of beams to the shader and presents the swap chain. Resume reloads the
 * settings into the existing rotator, so Start must run before it.
 */
using DX = SharpDX;
using System;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using System.Threading.Tasks;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.System.Display;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Obdera.Common;
using Microsoft.Graphics.Canvas;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations;
using Microsoft.Graphics.Canvas.Effects;
using System.Numerics;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Lasers visualization
    /// There are 16 beams, drawn in pairs by a pixel shader
    /// </summary>
    public class LasersVisualization : Visualization2D, IVisualization
    {
        private LasersParams parameters;
        private const int spectrumLength = 16;
        /// <summary>
        /// Per-beam levels carried across ticks; each tick decays them and raises them to the new
        /// readings, which gives a falling peak hold.
        /// </summary>
        private double[] spectrum;
        /// <summary>
        /// Number of adjacent FFT bins averaged into one beam's level.
        /// </summary>
        private const int samplesPerMag = 8;
        private FFT FFT;
        private ColorRotator colorRotator;
        private DateTime startDate;
        private PixelShaderEffect pixelShader;
        private CustomBackground customBackground;

        public Uri IconPath
        {
            get
            {
                return new Uri("ms-appx:///Visual-resources/Lasers/Lasers.png");
            }
        }
        public bool IsPremium
        {
            get { return false; }
        }
        public string Name
        {
            get
            {
                return "Lasers";
            }
        }

        public override Type ParamsPage
        {
            get
            {
                return typeof(Views.Params.LasersParamsPage);
            }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            // Parameters must be loaded before InitColors, which reads the brush, user color and
            // change period from them.
            parameters = new LasersParams();
            spectrum = new double[spectrumLength];
            // The size 256 equals the sample count PopulateSpectrum requests: 16 beams × 8 bins ×
            // 2.
            FFT = new FFT(256);
            
            InitColors();
            
            pixelShader = new PixelShaderEffect(Common.DXUtils.Tools.ReadData("Visual-resources/Lasers/Lasers.fxo"));
            pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            
            startDate = DateTime.Now;
            customBackground = new CustomBackground(SwapChain.Device);
            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            pixelShader?.Dispose();
            base.Stop();
        }

        private void InitColors()
        {
            // Sixteen colors, as many as there are beams; the rotator is built from them together
            // with the user color, the custom-brush flag and the change period in seconds.
            Color[] colors = new Color[] {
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
            double changeColorPeriod = parameters.ChangeColorPeriod.TotalSeconds;
            bool brushIsCustom = parameters.Brush == LasersBrushType.Custom;
            colorRotator = new ColorRotator(parameters.UserColor, brushIsCustom, changeColorPeriod, colors);
        }

        public override void Resume()
        {
            base.Resume();
            // Re-reads the stored settings so changes made since Start take effect. The rotator
            // created by Start is updated rather than replaced, so Start must have run first.
            parameters = new LasersParams();
            bool brushIsCustom = parameters.Brush == LasersBrushType.Custom;
            colorRotator.UpdateSettings(parameters.UserColor, brushIsCustom, parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            if (pixelShader != null)
            {
                pixelShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            }
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            // Scale the spectrum down so that its highest value is at most 0.5
            double maxSpectrumFFT = spectrum.Max();
            // Example: a maximum of 2.0 gives k = 4, which turns 2.0 into 0.5 and 1.0 into 0.25; a
            // spectrum already at or below 0.5 is left as it is.
            if (maxSpectrumFFT > 0.5)
            {
                var k = maxSpectrumFFT / 0.5;
                for (int i = 0; i < spectrum.Length; i++)
                {
                    spectrum[i] /= k;
                }
            }
            // Only the Single brush advances the rotator on each tick.
            if (parameters.Brush == LasersBrushType.Single)
            {
                colorRotator.ComputeColor();    
            }
            // Drawing is dispatched through UI.RunAsync and wrapped so that a lost graphics device
            // goes to HandleDeviceLost.
            await UI.RunAsync(DrawWithDeviceLostHandling);
        }

        private void PopulateSpectrum(int multiplier)
        {
            // For each beam there will be computed spectrum, by averaging multiple FFT
            int sampleCount = spectrumLength * multiplier * 2;
            // When no samples come back, the spectrum keeps its previous values, without decay.
            var samples = ReadResampledSamples(sampleCount, 32000);
            if (samples != null && samples.Length > 0)
            {
                var complexes = FFT.fft(samples);
                // Next magnitude depends on previous magnitude
                double dampingRatio = Settings.Current.IsCustomDampingRatio ?
                    Settings.Current.DampingRatio : 0.8;
                if (SkippedFrames > 0)
                {
                    // Adjust damping ratio in case we skip any of the frames
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
                }
                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Levels at or below 0.1 drop straight to zero instead of decaying further.
                    spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                    double magSum = 0;
                    for (int j = 0; j < multiplier; j++)
                    {
                        // Beam i averages bins i×8 to i×8+7, so the 16 beams cover bins 0 to 127,
                        // the first half of the 256.
                        int sampleIndex = i * multiplier + j;
                        magSum += (complexes[sampleIndex] * FFT.HammingTable[sampleIndex]).Magnitude;
                    }
                    magSum /= multiplier;
                    // Peak hold: a previous 0.5 decays to 0.4; a new average of 0.3 keeps 0.4,
                    // while 0.6 replaces it.
                    if (spectrum[i] < magSum)
                    {
                        spectrum[i] = magSum;
                    }
                }
            }
        }
        private void DrawWithDeviceLostHandling()
        {
            HandleDeviceLost(() => Draw());
        }
        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                // Draw custom image if user set one 
                customBackground.TryDraw(ds, Width, Height);
                // Additive blending sums the colors of overlapping beams and the background.
                ds.Blend = Microsoft.Graphics.Canvas.CanvasBlend.Add;
                // Elapsed seconds divided by 10 give a slowly growing phase that turns the whole
                // beam pattern.
                double gt = (DateTime.Now - startDate).TotalSeconds / 10;
                // For Custom and Single both tones take the rotator's single color, set once
                // before the loop; Multiple sets them per pair below.
                if (parameters.Brush == LasersBrushType.Custom || parameters.Brush == LasersBrushType.Single)
                {
                    pixelShader.Properties["tone1"] = Utilities.GetColorForShader(colorRotator.Color);
                    pixelShader.Properties["tone2"] = Utilities.GetColorForShader(colorRotator.Color);
                }
                var colorList = colorRotator.GetColorList();
                // Beams go in pairs, so 16 beams take 8 shader draws, each configuring beams i and
                // i+1 as slots 1 and 2.
                for (int i = 0; i < spectrum.Length; i += 2)
                {
                    float[] offset = new float[2];
                    float[] brightness = new float[2];
                    for (int j = 0; j < 2; j++)
                    {
                        // The beam's angle around the circle plus the phase. For example, beam 4
                        // at gt = 0 gives π/2, so offset = cos(π/2) × 0.5 = 0 and th = 1/0.3 ≈
                        // 3.33.
                        double rol = (i + j) / (double)spectrumLength * Math.PI * 2 + gt;
                        double th = Math.Sin(rol) / 0.3;
                        float c = (float)Math.Cos(th);
                        float s = (float)Math.Sin(th);
                        // A two-by-two rotation matrix for angle th, sent to the shader as rotate1
                        // or rotate2.
                        pixelShader.Properties["rotate" + (j + 1)] = new[] {
                            c, -s,
                            s, c,
                        };
                        offset[j] = (float)Math.Cos(rol) * 0.5f;
                        // After TimerTick's scaling the spectrum lies between 0 and 0.5, so this
                        // value runs from 0.925 at silence down to 0.425 for the loudest beam.
                        brightness[j] = 1f - (float)(0.075 + spectrum[i + j]);
                    }
                    pixelShader.Properties["offset"] = Utilities.GetVector2ForShader(offset[0], offset[1]);
                    pixelShader.Properties["brightness"] = Utilities.GetVector2ForShader(brightness[0], brightness[1]);
                    if (parameters.Brush == LasersBrushType.Multiple)
                    {
                        // colorList is indexed by beam, so it must hold at least 16 entries.
                        pixelShader.Properties["tone1"] = Utilities.GetColorForShader(colorList[i]);
                        pixelShader.Properties["tone2"] = Utilities.GetColorForShader(colorList[i + 1]);
                    }
                    ds.DrawImage(pixelShader);
                }
            }
            // Presented only after the using block has disposed the drawing session.
            SwapChain.Present(0);
        }
    }

}
