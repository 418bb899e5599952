/*
 * Draws a Win2D kaleidoscope whose input is a 4×4 grid of gem bitmaps, each scaled by one of 16
 * spectrum bands, over a blurred copy of the same grid. Each tick updates the band levels from a
 * 256-point FFT and the shader's time property, then draws on the UI thread. Drawing renders the
 * gems to an offscreen target, passes it through the mirror pixel shader and adds the result over
 * the custom background. Start loads the gems asynchronously and starts the timer only if Stop has
 * not been called meanwhile. Resume and SizeChanged refresh the shader's mirror count and bounds.
 */
using Obdera.Common;
using Obdera.Common.DXUtils;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class KaleidoscopeVisualization : Visualization2D, IVisualization
    {
        private const int spectrumLength = 16;
        private double[] spectrum;
        /// <summary>
        /// Each band averages this many FFT bins.
        /// </summary>
        private const int samplesPerMag = 8;
        FFT FFT;

        private DateTime startDate;

        private PixelShaderEffect kaleidoscopeShader;
        private CanvasBitmap[] gems;
        private const int gemsCount = 9;

        /// <summary>
        /// Set by Stop so that a Start still awaiting gem loads does not start the timer
        /// afterwards.
        /// </summary>
        private bool isStopRequested;
        private CustomBackground customBackground;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Kaleidoscope/Kaleidoscope.png");
        public bool IsPremium => false;
        public string Name => "Kaleidoscope";

        public override Type ParamsPage => typeof(KaleidoscopeParamsPage);

        /// <summary>
        /// Being async void, Start returns to its caller once the gem loads begin. Until they
        /// finish, gems is null, which Stop tolerates.
        /// </summary>
        public async override void Start(float width, float height)
        {
            isStopRequested = false;
            base.Start(width, height);

            customBackground = new CustomBackground(SwapChain.Device);

            spectrum = new double[spectrumLength];
            FFT = new FFT(256);

            var parameters = new KaleidoscopeParams();
            kaleidoscopeShader = new PixelShaderEffect(Tools.ReadData("Visual-resources/Kaleidoscope/Kaleidoscope.fxo"));
            // Nearest-neighbour sampling of the shader's input.
            kaleidoscopeShader.Source1Interpolation = CanvasImageInterpolation.NearestNeighbor;
            kaleidoscopeShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
            kaleidoscopeShader.Properties["mirrors"] = (float)parameters.MirrorCount;

            var gemLoadTasks = new List<Task<CanvasBitmap>>();
            for (int i = 0; i < gemsCount; i++)
            {
                // All nine gem images load concurrently and are awaited together.
                gemLoadTasks.Add(CanvasBitmap.LoadAsync(SwapChain, new Uri($"ms-appx:///Visual-resources/Kaleidoscope/gem-{i + 1}.png")).AsTask());
            }
            // ConfigureAwait(false) means the rest of Start may continue off the UI thread.
            gems = (await Task.WhenAll(gemLoadTasks).ConfigureAwait(false));

            startDate = DateTime.Now;

            if (!isStopRequested)
            {
                StartTimer();
            }
        }

        public override void Stop()
        {
            isStopRequested = true;

            customBackground?.Close();
            kaleidoscopeShader?.Dispose();
            // If gems is still null, i < null is false, so the loop is skipped.
            for (int i = 0; i < gems?.Length; i++)
                gems[i].Dispose();
            
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();

            var parameters = new KaleidoscopeParams();

            kaleidoscopeShader.Properties["mirrors"] = (float)parameters.MirrorCount;
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);

            kaleidoscopeShader.Properties["bounds"] = Utilities.GetVector2ForShader(Width, Height);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);

            float time = (float)(DateTime.Now - startDate).TotalSeconds;
            // The shader's time value advances one unit every ten seconds.
            kaleidoscopeShader.Properties["time"] = time / 10f;

            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        private void PopulateSpectrum(int multiplier)
        {
            // 16 bands × 8 bins × 2 = 256 samples, matching the FFT size. Only the lower 128 bins
            // are read.
            int count = spectrumLength * multiplier * 2;
            var resampledSamples = ReadResampledSamples(count, 32000);
            if (resampledSamples == null || resampledSamples.Length == 0)
            {
                return;
            }

            var fftSamples = FFT.fft(resampledSamples);

            // Same decay and peak-hold scheme as elsewhere, with a default ratio of 0.8, raised to
            // the power of skipped frames + 1 after dropped frames.
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            if (SkippedFrames > 0)
            {
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            }

            for (int i = 0; i < spectrum.Length; i++)
            {
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                double magnitude = 0;
                for (int ii = 0; ii < multiplier; ii++)
                {
                    // Band i averages bins 8i..8i+7, so band 0 covers bins 0–7 and band 15 covers
                    // bins 120–127.
                    int index = i * multiplier + ii;
                    magnitude += (fftSamples[index] * FFT.HammingTable[index]).Magnitude;
                }

                magnitude /= multiplier;

                if (spectrum[i] < magnitude)
                {
                    spectrum[i] = magnitude;
                }
            }
        }

        private void Draw()
        {
            // Creating the session with black clears the swap chain before the background is
            // drawn.
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                customBackground.TryDraw(ds, Width, Height);

                // A fresh offscreen target at 96 DPI is allocated and disposed every frame. It
                // holds the gem grid that becomes the shader's input.
                using (var mirrorInputRenderTarget = new CanvasRenderTarget(SwapChain.Device, Width, Height, 96f))
                {
                    using (var ds2 = mirrorInputRenderTarget.CreateDrawingSession())
                    {
                        ds2.FillRectangle(0, 0, Width, Height, Colors.Black);
                        DrawGems(ds2, Width, Height);
                    }

                    kaleidoscopeShader.Source1 = mirrorInputRenderTarget;

                    // Additive blending lays the kaleidoscope over the background without hiding
                    // it.
                    ds.Blend = CanvasBlend.Add;
                    ds.DrawImage(kaleidoscopeShader);
                }
            }

            SwapChain.Present(0);
        }

        /// <summary>
        /// Records the gem grid twice: once sharp, and once slightly larger at 0.9 opacity for a
        /// blurred halo. The halo is drawn first, so the sharp gems land on top.
        /// </summary>
        private void DrawGems(CanvasDrawingSession ds, float w, float h)
        {
            using (var gemsCommands = new CanvasCommandList(ds))
            {
                using (var backgroundCommands = new CanvasCommandList(ds))
                {
                    using (var backgroundDs = backgroundCommands.CreateDrawingSession())
                    {
                        using (var gemsDs = gemsCommands.CreateDrawingSession())
                        {
                            int gemIndex = 0;
                            int xBlocks = 4;
                            int yBlocks = 4;
                            for (int y = 0; y < yBlocks; y++)
                            {
                                for (int x = 0; x < xBlocks; x++)
                                {
                                    // Indexes y·4 + x, so the 4×4 grid reads each of the 16
                                    // bands once.
                                    float spectrumScale = (float)spectrum[y * xBlocks + x] * 3f;
                                    var gem = gems[gemIndex++];
                                    // The nine gems cycle over 16 cells, so cells 0–8 use gems 1–9
                                    // and cells 9–15 reuse gems 1–7.
                                    if (gemIndex >= gemsCount)
                                    {
                                        gemIndex = 0;
                                    }

                                    // Each cell grows by its band's level times three and stays
                                    // centred. For example, w = 800 gives a 200 px cell; a level
                                    // of 0.5 adds 300 px, so the gem spans x − 150 to x + 350.
                                    float extraX = w / xBlocks * spectrumScale;
                                    float extraY = h / yBlocks * spectrumScale;
                                    gemsDs.DrawImage(gem, new Windows.Foundation.Rect(x * w / xBlocks - extraX / 2, y * h / yBlocks - extraY / 2, w / xBlocks + extraX, h / yBlocks + extraY), gem.Bounds);

                                    // The halo copy is a further eighth of a cell larger in each
                                    // direction.
                                    extraX += w / xBlocks / 8;
                                    extraY += h / yBlocks / 8;
                                    backgroundDs.DrawImage(gem, new Windows.Foundation.Rect(x * w / xBlocks - extraX / 2, y * h / yBlocks - extraY / 2, w / xBlocks + extraX, h / yBlocks + extraY), gem.Bounds, 0.9f);
                                }
                            }
                        }
                    }

                    using (var blurEffect = new GaussianBlurEffect())
                    {
                        blurEffect.Source = backgroundCommands;
                        blurEffect.BlurAmount = 10;
                        blurEffect.Optimization = EffectOptimization.Speed;

                        ds.DrawImage(blurEffect);
                    }
                }

                ds.DrawImage(gemsCommands);
            }
        }
    }
}
