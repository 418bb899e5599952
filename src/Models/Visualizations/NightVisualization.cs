/*
 * Renders an audio-reactive night scene with three layers: a background image that drifts slowly
 * back and forth, a light layer that is blurred, brightened and tinted according to the current
 * spectrum, and a line-and-dot graph of 64 bands along the bottom. Start loads both images in
 * parallel, scales them to the surface, and only then starts the timer. Each TimerTick reads
 * resampled samples, runs an FFT, decays and normalizes the spectrum, advances the light angle and
 * color, and dispatches Draw to the UI thread. Resizing rebuilds the scaled images and restarts
 * the drift.
 */
using Obdera.Common;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Obdera.Models.Visualizations
{
    public class NightVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Created anew in Start and Resume, so settings changed elsewhere are picked up at those
        /// points.
        /// </summary>
        NightParams parameters;
        
        const int spectrumLength = 64;
        /// <summary>
        /// Each tick this decays, takes new peaks, and is rescaled so that its maximum never
        /// exceeds 0.75.
        /// </summary>
        double[] spectrum;

        /// <summary>
        /// Each displayed band averages this many adjacent FFT bins, so 64 bands use bins 0 to 255.
        /// </summary>
        const int samplesPerMag = 4;  // мы не берем каждый сэмпл

        /// <summary>
        /// Created with size 512 in Start, which matches the 64 * 4 * 2 = 512 samples that
        /// PopulateSpectrum requests.
        /// </summary>
        FFT FFT;

        CanvasBitmap originalBackgroundImage;
        CanvasBitmap originalLightImage;

        /// <summary>
        /// Copies of the originals scaled to cover the surface; ResizeImages disposes and replaces
        /// them on every rescale.
        /// </summary>
        CanvasRenderTarget backgroundImage;
        CanvasRenderTarget lightImage;

        Rect backgroundRect;
        /// <summary>
        /// Drift position added to the background rect; direction is added each frame and flips
        /// sign at the edges.
        /// </summary>
        double offset = 0;
        double direction = 0.25;
        /// <summary>
        /// Blur angle that grows by 0.25 per second of elapsed time, so the light streaks rotate
        /// slowly.
        /// </summary>
        float lightAngle = 0;
        /// <summary>
        /// Set to sqrt(Width * Height) / 1440, so a 1920x1080 surface gives exactly 1.0 and smaller
        /// surfaces get thinner lines and less blur.
        /// </summary>
        float resolutionScale;

        DateTime LastUpdateTime;

        ColorRotator colorRotator;

        /// <summary>
        /// Set by Stop, so a Start that is still awaiting image loads does not start the timer
        /// afterwards.
        /// </summary>
        bool isStopRequested = false;

        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Night/Night.png"); } }
        public bool IsPremium { get { return true; } }
        public string Name { get { return "Night"; } }

        public override Type ParamsPage { get { return typeof(NightParamsPage); } }
        
        public async override void Start(float width, float height)
        {
            isStopRequested = false;

            base.Start(width, height);
            
            parameters = new NightParams();

            spectrum = new double[spectrumLength];

            FFT = new FFT(512);

            InitColors();

            var backgroundImageTask = CanvasBitmap.LoadAsync(SwapChain.Device, new Uri("ms-appx:///Visual-resources/Night/Background.jpg"));
            var lightImageTask = CanvasBitmap.LoadAsync(SwapChain.Device, new Uri("ms-appx:///Visual-resources/Night/Light.gif"));

            var images = await Task.WhenAll(new[] { backgroundImageTask.AsTask(), lightImageTask.AsTask() });

            originalBackgroundImage = images[0];
            originalLightImage = images[1];

            // Must run after the images are assigned, because RecalcScale skips resizing while
            // either original is null.
            RecalcScale();

            if (!isStopRequested)
            {
                LastUpdateTime = DateTime.Now;
                StartTimer();
            }
        }

        public override void Stop()
        {
            isStopRequested = true;
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();

            // Parameters are re-read and pushed into the existing rotator, so its color state
            // carries over instead of being rebuilt as in InitColors.
            parameters = new NightParams();
            colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            RecalcScale();
        }

        protected async override Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            // т.к. верхняя планка будет непостоянной, нужно нормировать к максимуму
            double maxMag = spectrum.Max();
            // Example: a peak of 1.5 gives mult 2, which halves every band so the peak lands on
            // 0.75; quieter frames are left unscaled.
            if (maxMag > 0.75)
            {
                double mult = maxMag / 0.75;
                for (int i = 0; i < spectrum.Length; i++)
                    spectrum[i] /= mult;
            }

            // тик таймера
            var now = DateTime.Now;
            var elapsedTime = now - LastUpdateTime;
            float elapsedSeconds = (float)elapsedTime.TotalSeconds;
            LastUpdateTime = DateTime.Now;

            // Using real elapsed time keeps the rotation speed the same when ticks arrive late.
            lightAngle += 0.25f * elapsedSeconds;

            colorRotator.ComputeColor();

            // Drawing is marshalled to the UI dispatcher, and the tick awaits it before returning.
            await UI.RunAsync(new DispatchedHandler(() =>
            {
                HandleDeviceLost(Draw);
            }));
        }

        void PopulateSpectrum(int multiplier)
        {
            // читаем с частотой 32000 Гц
            int lengthToRead = spectrumLength * multiplier * 2;  // * 2 т.к. рассчитываем по Найквисту
            Complex[] samples = ReadResampledSamples(lengthToRead, 32000);

            if ((samples != null) && (samples.Length > 0))
            {
                Complex[] result = FFT.fft(samples);

                // нарастание готового спектра на экране
                double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
                if (SkippedFrames > 0)
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);

                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Values at or below 0.1 drop straight to zero; together with the check below,
                    // bars jump up at once and then fall geometrically.
                    spectrum[i] = (spectrum[i] > 0.1) ? spectrum[i] * dampingRatio : 0;

                    double magnitude = 0;

                    for (int j = 0; j < multiplier; j++)
                    {
                        int k = i * multiplier + j;
                        // Each bin's complex value is scaled by the Hamming table entry at the
                        // same index before its magnitude is taken.
                        magnitude += (result[k] * FFT.HammingTable[k]).Magnitude;
                    }

                    magnitude /= multiplier;

                    if (spectrum[i] < magnitude)
                        spectrum[i] = magnitude;
                }
            }
        }

        void InitColors()
        {
            Color[] colorsArr = new Color[]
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
                Color.FromArgb(255, 255, 255, 255)
            };

            // The 16 fixed colors go to the rotator, together with the user color and the period
            // in seconds.
            double period = parameters.ChangeColorPeriod.TotalSeconds;
            colorRotator = new ColorRotator(parameters.UserColor, parameters.IsColorUserDefined, period, colorsArr);
        }

        private void RecalcScale()
        {
            resolutionScale = (float)Math.Sqrt(Width * Height) / 1440f;

            if (originalBackgroundImage != null && originalLightImage != null)
            {
                ResizeImages();

                // offset is reset to zero so the drift starts again from the new rect.
                backgroundRect = Obdera.Common.Utilities.CalculateProportionalImageRect(Width, Height, backgroundImage.Bounds);
                offset = 0;
            }
        }

        private void ResizeImages()
        {
            var originalWidth = (float)originalBackgroundImage.Bounds.Width;
            var originalHeight = (float)originalBackgroundImage.Bounds.Height;

            float xratio = Width / originalWidth;
            float yratio = Height / originalHeight;

            // The larger ratio makes the image cover the surface. For example, a 2000x1000 image
            // on a 1000x1000 surface gives ratios 0.5 and 1, so scale is 1 and the width
            // overflows.
            float scale = Math.Max(xratio, yratio);

            Rect destRect = new Rect(0, 0, originalWidth * scale, originalHeight * scale);

            //background
            backgroundImage?.Dispose();   //убиваем если уже существует
            // At 96 DPI the target's size in DIPs equals its pixel size.
            backgroundImage = new CanvasRenderTarget(SwapChain.Device, originalWidth * scale, originalHeight * scale, 96);
            using (var g = backgroundImage.CreateDrawingSession())
                g.DrawImage(originalBackgroundImage, destRect);

            //mask
            lightImage?.Dispose();
            lightImage = new CanvasRenderTarget(SwapChain.Device, originalWidth * scale, originalHeight * scale, 96);
            using (var g = lightImage.CreateDrawingSession())
                g.DrawImage(originalLightImage, destRect);
        }

        private void Draw()
        {
            // The session clears to black, then the map is drawn before the spectrum so the graph
            // sits on top.
            using (var ds = SwapChain.CreateDrawingSession(Windows.UI.Colors.Black))
            {
                RenderMap(ds);
                RenderSpectrum(ds);
            }

            SwapChain.Present(0);
        }

        private void RenderMap(CanvasDrawingSession ds)
        {
            var rect = ShiftBackground(backgroundRect);

            ds.DrawImage(backgroundImage, rect);

            float avg = (float)spectrum.Average();

            var prev = ds.Blend;
            // Additive blending brightens the background where the light layer is drawn; the
            // previous mode is restored afterwards.
            ds.Blend = CanvasBlend.Add;
            using (var blurEffect = new DirectionalBlurEffect())
            {
                blurEffect.Source = lightImage;
                // For example, an average of 0.5 at scale 1 gives 65.
                float blurAmount = (15 + avg * 100) * resolutionScale; // min 15, max 90
                blurEffect.BlurAmount = Math.Min(blurAmount, 250); // ограничиваем 250-ю
                blurEffect.Optimization = EffectOptimization.Speed;
                blurEffect.Angle = lightAngle;

                using (var brightnessEffect = new BrightnessEffect())
                {
                    brightnessEffect.Source = blurEffect;
                    // A higher white point brightens the light layer as the average level rises.
                    brightnessEffect.WhitePoint = new Vector2(0f, Math.Min(0.75f, 0.02f + avg * 2)); // min 0.02, max 0.75

                    using (var colorMask = new ColorMatrixEffect())
                    {
                        colorMask.Source = brightnessEffect;
                        float r = colorRotator.Color.R / (float)byte.MaxValue,
                            g = colorRotator.Color.G / (float)byte.MaxValue,
                            b = colorRotator.Color.B / (float)byte.MaxValue;
                        // Each channel is multiplied by the matching tint component and alpha is
                        // kept, so the white light takes the rotator's color.
                        colorMask.ColorMatrix = new Matrix5x4() { M11 = r, M22 = g, M33 = b, M44 = 1 };

                        // The light is drawn into the same shifted rect as the background, so the
                        // two layers stay aligned.
                        ds.DrawImage(colorMask, rect, lightImage.Bounds);
                    }
                }
            }
            ds.Blend = prev;
        }

        private Rect ShiftBackground(Rect sourceRect)
        {
            Rect newRect = sourceRect;
            offset += direction;
            // The drift runs only along the axis where the proportional rect is offset from the
            // edge. For example, with X at -100, offset grows by 0.25 per frame until it reaches
            // 100, and then it reverses.
            if (newRect.X != 0)
            {
                if (Math.Abs(offset) >= Math.Abs(newRect.X))
                    direction = -direction;
                newRect.X += offset;
            }
            else if (newRect.Y != 0)
            {
                if (Math.Abs(offset) >= Math.Abs(newRect.Y))
                    direction = -direction;
                newRect.Y += offset;
            }

            return newRect;
        }

        private void RenderSpectrum(CanvasDrawingSession ds)
        {
            const float radius = 5f;
            Vector2 prev = new Vector2(0, 0);
            // Spacing is Width / 65, so the 64 nodes sit at w through 64w with a gap of one w at
            // each edge.
            float w = Width / (spectrumLength + 1);
            for (int i = 0; i < spectrum.Length; i++)
            {
                float x = (i + 1) * w;
                // At scale 1, a value of 0 sits 10 px above the bottom and the 0.75 cap sits 235
                // px above it.
                float y = Height - ((float)spectrum[i] * 300f + 10) * resolutionScale;
                Vector2 curNode = new Vector2(x, y);
                // Each node after the first is joined to the previous one, then gets its own dot.
                if (i > 0)
                    ds.DrawLine(prev, curNode, colorRotator.Color, 2f * resolutionScale);
                prev = curNode;

                ds.FillCircle(curNode, radius * resolutionScale, colorRotator.Color);
            }
        }
    }
}
