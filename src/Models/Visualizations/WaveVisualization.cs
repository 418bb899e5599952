/*
 * Draws a bar-graph spectrum with Win2D. Each timer tick reads 2048 samples, transforms them and
 * keeps a decaying peak level for each of 1024 bins, then draws the first 707 bins as vertical
 * bars centered on the middle row. CalcScale turns the current width and the mirroring option into
 * bar spacing, bar width and a bin stride, so it runs after the parameters are built and again on
 * every resize or resume. With glow enabled the bars also feed blurred copies drawn behind them,
 * including two vertical reflections.
 */
using Obdera.Views.Params;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Obdera.Common;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;

namespace Obdera.Models.Visualizations
{
    public class WaveVisualization : Visualization2D, IVisualization
    {
        #region state
        /// <summary>
        /// Built in Start before InitColors and CalcScale read it; rebuilt in Resume.
        /// </summary>
        private WaveParams parameters;

        private const int spectrumLength = 1024;
        /// <summary>
        /// Only bins 0 to 706 are drawn, of the 1024 kept in spectrum.
        /// </summary>
        private const int visibleFreqCount = 707;
        private double[] spectrum;

        private Obdera.Common.FFT FFT;

        private ColorRotator colorRotator;
        #endregion

        #region view transform
        /// <summary>
        /// step is pixels per bin, lineWidth a third of it rounded up, and loopStep how many bins
        /// to skip between drawn bars.
        /// </summary>
        private float step;
        private int lineWidth;
        private int loopStep;
        #endregion

        private CustomBackground customBackground;

        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Wave.png"); } }
        public bool IsPremium { get { return false; } }
        public string Name { get { return "Wave"; } }

        public override Type ParamsPage { get { return typeof(WaveParamsPage); } }

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            parameters = new WaveParams();
            InitColors();
            spectrum = new double[spectrumLength];
            FFT = new Obdera.Common.FFT(2048);
            CalcScale();
            customBackground = new CustomBackground(SwapChain.Device);
            StartTimer();
        }

        public override void Stop()
        {
            // Closes the background only if Start got far enough to create it.
            customBackground?.Close();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            parameters = new WaveParams();
            colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
            // Mirroring halves the width the bars are laid out on.
            CalcScale();
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            CalcScale();
        }

        private void InitColors()
        {
            Color[] colors = {
                                Colors. Aqua, Colors.Red, Colors.White,
                                Colors.LightYellow, Colors.Yellow, Colors.Aquamarine,
                                Colors.CornflowerBlue, Colors.PaleVioletRed, Colors.Orange,
                                Colors.Red, Colors.LightGreen, Colors.DeepPink,
                                Colors.SkyBlue, Colors.Violet, Colors.ForestGreen,
                                Colors.DeepSkyBlue, Colors.Cyan,
                            };
            var time = parameters.ChangeColorPeriod.TotalSeconds;
            colorRotator = new ColorRotator(parameters.UserColor, parameters.IsColorUserDefined, time, colors);
        }

        private void CalcScale()
        {
            var width = parameters.IsMirrored ? Width / 2 : Width;
            // Example on a 1414 px width: unmirrored gives step 2, lineWidth 1, loopStep 1;
            // mirrored gives width 707, step 1, lineWidth 1, loopStep 2, so every second bin is
            // drawn.
            step = width / visibleFreqCount;
            lineWidth = (int)Math.Ceiling(step / 3);
            // Chosen so loopStep * step is at least 2, keeping drawn bars at least 2 pixels apart.
            loopStep = (int)Math.Ceiling(visibleFreqCount / width * 2);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum();
            colorRotator.ComputeColor();
            // Draw runs on the UI thread, wrapped by HandleDeviceLost.
            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        private void PopulateSpectrum()
        {
            int size = 2048;

            // 2048 samples match the FFT size from Start; only the first 1024 results are used.
            var samples = ReadSamples(size);

            if (ReferenceEquals(samples, null) || samples.Length == 0) return;

            var fftRes = FFT.fft(samples);

            double damping = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
            // Decay compounds over skipped frames: two skipped at the 0.8 default give 0.8^3 =
            // 0.512.
            if (SkippedFrames > 0) damping = Math.Pow(damping, SkippedFrames + 1);

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Levels at or below 0.1 drop to zero; a louder Hamming-scaled magnitude then
                // replaces the level at once.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damping : 0;
                var magTmp = (fftRes[i] * FFT.HammingTable[i]).Magnitude;

                if (spectrum[i] < magTmp) spectrum[i] = magTmp;
            }
        }

        private void Draw()
        {
            using (var drawingSession = SwapChain.CreateDrawingSession(Colors.Black))
            {
                customBackground.TryDraw(drawingSession, Width, Height);

                // Bars are recorded into a command list and drawn last, so they sit sharp over the
                // background and glow.
                using (var commandList = new CanvasCommandList(drawingSession))
                {
                    float halfHeight = Height / 2;

                    if (parameters.GlowEnabled)
                    {
                        // Glow shapes go to their own list; both drawing sessions are disposed
                        // before the lists are used as images, as Win2D requires.
                        using (var glowList = new CanvasCommandList(drawingSession))
                        {
                            using (var glowDs = glowList.CreateDrawingSession())
                            using (var ds = commandList.CreateDrawingSession())
                            {
                                if (parameters.IsMirrored)
                                    for (int i = 0; i < visibleFreqCount; i += loopStep)
                                    {
                                        // Example: a level of 3 with Height 600 gives 3 * 600 / 12
                                        // = 150 px, capped at the full height.
                                        var height = (float)Math.Min(spectrum[i] * Height / 12, Height);
                                        var pos = i * step;
                                        // Glow rectangles start one line width left of the bar,
                                        // are three line widths wide and twice the bar height, all
                                        // centered on the middle row.
                                        glowDs.FillRectangle(Width / 2 + pos - lineWidth, halfHeight - height, lineWidth * 3, height * 2, colorRotator.Color);
                                        glowDs.FillRectangle(Width / 2 - pos - lineWidth, halfHeight - height, lineWidth * 3, height * 2, colorRotator.Color);
                                        // Bars are mirrored around Width / 2, with pos the
                                        // distance from the center.
                                        ds.FillRectangle(Width / 2 + pos, halfHeight - height / 2, lineWidth, height, colorRotator.Color);
                                        ds.FillRectangle(Width / 2 - pos, halfHeight - height / 2, lineWidth, height, colorRotator.Color);
                                    }
                                else
                                    for (int i = 0; i < visibleFreqCount; i += loopStep)
                                    {
                                        var height = (float)Math.Min(spectrum[i] * Height / 12, Height);
                                        var pos = i * step;
                                        glowDs.FillRectangle(pos - lineWidth, halfHeight - height, lineWidth * 3, height * 2, colorRotator.Color);
                                        ds.FillRectangle(pos, halfHeight - height / 2, lineWidth, height, colorRotator.Color);
                                    }
                            }

                            using (var blurEffect = new GaussianBlurEffect())
                            {
                                blurEffect.Source = glowList;
                                // A tight blur of the glow is drawn directly behind the bars.
                                blurEffect.BlurAmount = 20f;
                                blurEffect.Optimization = EffectOptimization.Speed;
                                drawingSession.DrawImage(blurEffect);
                            }
                            using (var blurEffect = new GaussianBlurEffect())
                            {
                                blurEffect.Source = glowList;
                                // A wider blur, Width / 12 up to at most 250, is drawn twice,
                                // shifted three quarters of the height down and up.
                                blurEffect.BlurAmount = Math.Min(Width / 12, 250);
                                blurEffect.Optimization = EffectOptimization.Speed;
                                drawingSession.DrawImage(blurEffect, 0, Height * 0.75f);
                                drawingSession.DrawImage(blurEffect, 0, -Height * 0.75f);
                            }
                        }
                    }
                    else
                    {
                        using (var ds = commandList.CreateDrawingSession())
                        {
                            if (parameters.IsMirrored)
                                for (int i = 0; i < visibleFreqCount; i += loopStep)
                                {
                                    var height = (float)Math.Min(spectrum[i] * Height / 12, Height);
                                    var pos = i * step;
                                    ds.FillRectangle(Width / 2 + pos, halfHeight - height / 2, lineWidth, height, colorRotator.Color);
                                    ds.FillRectangle(Width / 2 - pos, halfHeight - height / 2, lineWidth, height, colorRotator.Color);
                                }
                            else
                                for (int i = 0; i < visibleFreqCount; i += loopStep)
                                {
                                    var height = (float)Math.Min(spectrum[i] * Height / 12, Height);
                                    var pos = i * step;
                                    ds.FillRectangle(pos, halfHeight - height / 2, lineWidth, height, colorRotator.Color);
                                }
                        }
                    }

                    drawingSession.DrawImage(commandList);
                }
            }

            // Presents with sync interval 0.
            SwapChain.Present(0);
        }
    }
}
