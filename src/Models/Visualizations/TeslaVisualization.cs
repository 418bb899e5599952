/*
 * Draws audio-reactive lightning: on each timer tick the audio is reduced to four bands, and Draw
 * renders one pass of the Tesla pixel shader per band, each with its own vertical offset, colour
 * and a strength taken from that band. Draw also regenerates turbulence noise as the shader's
 * source every frame. Every six seconds a random RenderState decides whether the offsets move and
 * whether the lightning is drawn directly or through the kaleidoscope shader. Start must run
 * first, since it creates the spectrum, FFT, shaders and offsets that the tick, resize and draw
 * paths use, and Stop releases the noise and shaders.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Obdera.Common;
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Tesla;
using Obdera.Views.Params;

namespace Obdera.Models.Visualizations
{
    public class TeslaVisualization : Visualization2D, IVisualization
    {
        private TeslaParams parameters;
        /// <summary>
        /// Four bands; offsets and colors hold one entry per band and are indexed by the same n.
        /// </summary>
        private const int spectrumLength = 4;
        private double[] spectrum;
        /// <summary>
        /// FFT bins averaged per band: 4 × 32 = 128 bins, which is half of the 256-sample window
        /// read on each tick.
        /// </summary>
        private const int samplesPerMag = 32;
        private FFT FFT;
        private PixelShaderEffect teslaShader;
        private PixelShaderEffect kaleidoscopeShader;
        private Color[] colors;
        private DateTime startDate;
        private Offset[] offsets;
        private RenderState currentRenderState;
        private DateTime renderStateChangedTime;
        /// <summary>
        /// Seconds between random render-state changes, checked in TimerTick.
        /// </summary>
        private const double changeRenderStatePeriod = 6;
        private CustomBackground customBackground;
        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Tesla/Tesla.png"); } }
        public bool IsPremium { get { return true; } }
        public string Name { get { return "Tesla"; } }
        public override Type ParamsPage { get { return typeof(TeslaParamsPage); } }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new TeslaParams();
            spectrum = new double[spectrumLength];
            FFT = new FFT(256);
            customBackground = new CustomBackground(SwapChain.Device);

            // Both shaders must exist before SetShadersBounds runs, because it writes their bounds
            // property.
            teslaShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Tesla/Tesla.fxo"));
            kaleidoscopeShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Kaleidoscope/Kaleidoscope.fxo"));
            // Nearest-neighbour sampling makes the kaleidoscope read the offscreen lightning image
            // without filtering between pixels.
            kaleidoscopeShader.Source1Interpolation = CanvasImageInterpolation.NearestNeighbor;

            SetShadersBounds();

            offsets = new Offset[spectrumLength];
            InitOffsets();

            // One colour per band, used only when the user has not set a colour.
            colors = new[]
            {
                Color.FromArgb(0xFF, 0xe0, 0xc0, 0xff),
                Color.FromArgb(0xFF, 0xc0, 0xe0, 0xc0),
                Color.FromArgb(0xFF, 0xc0, 0xc0, 0xff),
                Color.FromArgb(0xFF, 0xff, 0xc0, 0xc0),
            };

            // The first state is random as well; startDate drives the kaleidoscope's time and is
            // set only here.
            currentRenderState = RenderState.GetRandom();
            renderStateChangedTime = DateTime.Now;
            startDate = DateTime.Now;

            StartTimer();
        }

        public override void Stop()
        {
            customBackground?.Close();
            (teslaShader?.Source1 as IDisposable)?.Dispose();
            teslaShader?.Dispose();
            kaleidoscopeShader?.Dispose();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            // Recreates parameters, which is the only source of the colour choice in
            // RenderLightnings, each time the visualization resumes.
            parameters = new TeslaParams();
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            // Shader bounds follow the new Width and Height set by the base call.
            SetShadersBounds();
        }

        protected async override Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);

            // Normalises so the loudest band is at most 0.5 while keeping the bands' proportions:
            // if max is 1.2, ratio is 2.4 and every band is divided by it; a max at or below 0.5
            // changes nothing. The shader's freq is then at most 0.5 × 15 = 7.5.
            var max = spectrum.Max();
            if (max > 0.5)
            {
                var ratio = max / 0.5;
                for (int i = 0; i < spectrum.Length; i++)
                    spectrum[i] /= ratio;
            }

            var timeSpan = DateTime.Now - renderStateChangedTime;
            if (timeSpan.TotalSeconds >= changeRenderStatePeriod)
            {
                renderStateChangedTime = DateTime.Now;
                currentRenderState = RenderState.GetRandom();
                // A static state resets the offsets to their starting positions, so lightnings do
                // not stay wherever movement left them.
                if (!currentRenderState.IsMoving)
                    InitOffsets();
            }

            // Drawing goes through UI.RunAsync wrapped in HandleDeviceLost, and the tick awaits
            // it.
            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }


        /// <summary>
        /// Each band n averages the Hamming-weighted magnitudes of bins n·multiplier through
        /// n·multiplier+multiplier−1, then keeps the larger of that average and its own decayed
        /// previous value, so peaks rise at once and fall gradually. If no samples arrive, the
        /// spectrum is left unchanged for this tick.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            var resampledSamples = ReadResampledSamples(spectrumLength * multiplier * 2, 32000);
            if (resampledSamples == null || resampledSamples.Length == 0)
                return;
            var fftResult = FFT.fft(resampledSamples);
            var dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            // Each skipped frame adds one decay step: with 0.8 and two skipped frames, the ratio
            // becomes 0.8³ = 0.512.
            if (SkippedFrames > 0)
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            for (int n = 0; n < spectrum.Length; n++)
            {
                // Values at or below 0.1 drop to zero instead of decaying forever.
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

        private void SetShadersBounds()
        {
            teslaShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            kaleidoscopeShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
        }

        /// <summary>
        /// Renders turbulence into a target whose shorter side is sideSize pixels, keeping the
        /// aspect ratio: for 1920×1080 and 128, the multiplier is 8.4375 and the target is about
        /// 227.6×128. The caller owns the returned target; if anything throws before it is handed
        /// over, the finally block disposes it.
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
                    using (var effect = new TurbulenceEffect { Octaves = 6, Seed = Utilities.Random.Next(1024), Frequency = new Vector2(0.04f, 0.05f), Size = new Vector2(width, height) })
                    {
                        ds.DrawImage(effect);
                    }
                }
                output = tmpRenderTarget;
                // Clearing the local hands ownership to output, so the finally block does not
                // dispose the returned target.
                tmpRenderTarget = null;
            }
            finally
            {
                tmpRenderTarget?.Dispose();
            }
            return output;
        }

        private void InitOffsets()
        {
            for (int n = 0; n < offsets.Length; n++)
            {
                // Positions are spread evenly and symmetric about 0.5 (0.1625, 0.3875, 0.6125,
                // 0.8375), with the second argument alternating −1, 1, −1, 1.
                offsets[n] = new Offset(n * 0.225f + 0.1625f, (sbyte)(n % 2 * 2 - 1));
            }
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (customBackground.IsActive)
                {
                    customBackground.Draw(ds, Width, Height);
                    // Half-transparent black dims the custom background so the lightning stays
                    // visible over it.
                    ds.FillRectangle(0, 0, Width, Height, Color.FromArgb(0x80, 0x00, 0x00, 0x00));
                }

                // Additive blending lets overlapping lightnings brighten each other instead of
                // covering one another.
                ds.Blend = CanvasBlend.Add;

                // New noise is generated every frame, so the lightning shape changes on every
                // draw; the previous frame's noise is released first.
                (teslaShader.Source1 as IDisposable)?.Dispose();
                teslaShader.Source1 = GenerateNoise(128);

                if (currentRenderState.IsMoving)
                    MoveOffsets();

                if (currentRenderState.IsMirrored)
                {
                    if (currentRenderState.IsMirrorMoving)
                    {
                        var elapsedTime = (float)(DateTime.Now - startDate).TotalSeconds;
                        // Kaleidoscope time is the seconds since Start divided by ten; for
                        // example, 30 s gives 3.
                        kaleidoscopeShader.Properties["time"] = elapsedTime / 10;
                    }
                    RenderMirrors(ds, currentRenderState.MirrorCount);
                }
                else
                {
                    RenderLightnings(ds);
                }
            }
            // A sync interval of 0 presents without waiting for the vertical blank.
            SwapChain.Present(0);
        }

        private void MoveOffsets()
        {
            for (int n = 0; n < offsets.Length; n++)
                offsets[n].Move();
        }

        private void RenderLightnings(CanvasDrawingSession ds)
        {
            // A user colour is set once for all bands; otherwise each band takes colors[n] inside
            // the loop.
            if (parameters.IsColorUserDefined)
                teslaShader.Properties["color"] = Utilities.GetColorForShader(parameters.UserColor);
            for (int n = 0; n < spectrum.Length; n++)
            {
                teslaShader.Properties["offset"] = offsets[n].Y;
                // Band strength is scaled by 15; after TimerTick's normalisation, this is at most
                // 7.5.
                teslaShader.Properties["freq"] = (float)spectrum[n] * 15;
                if (!parameters.IsColorUserDefined)
                    teslaShader.Properties["color"] = Utilities.GetColorForShader(colors[n]);
                ds.DrawImage(teslaShader);
            }
        }

        /// <summary>
        /// Lightnings are rendered to an offscreen target cleared to black with additive blending,
        /// as in Draw. The kaleidoscope shader then draws that image onto the screen session, with
        /// mirrorCount passed as its mirrors property.
        /// </summary>
        private void RenderMirrors(CanvasDrawingSession ds, float mirrorCount)
        {
            using (var renderTarget = new CanvasRenderTarget(SwapChain.Device, Width, Height, 96))
            {
                using (var rtds = renderTarget.CreateDrawingSession())
                {
                    rtds.FillRectangle(0, 0, Width, Height, Colors.Black);
                    rtds.Blend = CanvasBlend.Add;
                    RenderLightnings(rtds);
                }
                kaleidoscopeShader.Source1 = renderTarget;
                kaleidoscopeShader.Properties["mirrors"] = mirrorCount;
                ds.DrawImage(kaleidoscopeShader);
            }
        }
    }
}
