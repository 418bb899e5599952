using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

using Obdera.Common;
using Obdera.Common.Win2DUtils;
using Obdera.Models.Visualizations.Eclipse;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;

using Windows.UI;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class EclipseVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Number of bands kept in spectrum; each band drives one angular step of the edge and is
        /// spaced 20 degrees from the next.
        /// </summary>
        private const int spectrumLength = 8;
        /// <summary>
        /// Number of FFT bins averaged into one band; PopulateSpectrum is called with this value
        /// too, so 16 × 16 = 256 samples are read, matching the FFT size built in Start.
        /// </summary>
        private const int samplesPerMag = 16;
        private EclipseParams parameters;
        private Windows.UI.Color[] edgeColors;
        private double[] spectrum;
        /// <summary>
        /// Rotation offset in degrees, advanced 0.25 per tick and wrapped at 360; both edge styles
        /// start their first band from it.
        /// </summary>
        private float angleShift;
        private FFT FFT;
        private CanvasBitmap logoImage;
        private CanvasBitmap backgroundImage;
        private CanvasBitmap customLogo;
        private GifAnimation gifLogo;      
        /// <summary>
        /// Path of the GIF now loaded into gifLogo, so ApplyParameters skips reloading the same
        /// file.
        /// </summary>
        private string cachedLogoFilename;
        private Spots spots;
        /// <summary>
        /// Set by Stop so a Start still waiting for its images does not start the timer afterwards.
        /// </summary>
        private bool isStopRequested;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Eclipse/Eclipse.png");

        public bool IsPremium => false;

        public string Name => "Eclipse";

        public override System.Type ParamsPage => typeof(Views.Params.EclipseParamsPage);

        private CustomBackground customBackground;

        public override async void Start(float width, float height)
        {
            // Cleared before the first await so that only a Stop arriving during image loading
            // blocks the timer.
            isStopRequested = false;
            // A start after a lost device loads the logo again on the new device.
            cachedLogoFilename = null;
            base.Start(width, height);
            parameters = new EclipseParams();
            spectrum = new double[spectrumLength];
            FFT = new FFT(256);
            customBackground = new CustomBackground(SwapChain.Device);
            // Load images
            var tasks = new System.Collections.Generic.List<Task<CanvasBitmap>>();
            // Both images load together; images[0] and images[1] follow the order they are added
            // in here.
            tasks.Add(CanvasBitmap.LoadAsync(SwapChain.Device, new Uri(@"ms-appx:///Visual-resources/Eclipse/Logo.png")).AsTask());
            tasks.Add(CanvasBitmap.LoadAsync(SwapChain.Device, new Uri(@"ms-appx:///Visual-resources/Eclipse/Background.jpg")).AsTask());
            var images = await Task.WhenAll(tasks).ConfigureAwait(false);
            logoImage = images[0];
            backgroundImage = images[1];
            edgeColors = parameters.EdgeColors;
            var applyTask = new Task(() => { ApplyParameters().ConfigureAwait(false); });
            applyTask.Start();
            // Created only after the images have loaded, so SizeChanged must allow spots to be
            // null until then.
            spots = new Spots(Width, Height);
            if (!isStopRequested)
                StartTimer();
        }

        public override void Stop()
        {
            isStopRequested = true;
            customBackground?.Close();
            gifLogo?.Dispose();
            logoImage?.Dispose();
            backgroundImage?.Dispose();
            customLogo?.Dispose();
            base.Stop();
        }

        public override async void Resume()
        {
            base.Resume();
            // Parameters are read again so changes made while paused take effect, and the logo is
            // reloaded to match.
            parameters = new EclipseParams();
            edgeColors = parameters.EdgeColors;
            await ApplyParameters().ConfigureAwait(false);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            // Start creates spots only after its awaits, so a resize can arrive before it exists.
            if (spots != null)
                spots.UpdateSize(Width, Height);
        }

        protected override async Task TimerTick()
        {
            // Passing samplesPerMag as the multiplier makes each of the 8 bands average 16 bins,
            // covering FFT bins 0 to 127.
            PopulateSpectrum(samplesPerMag);
            float bassMagnitude = (float)spectrum[0];
            if (parameters.SpotsEnabled)
                spots.Update(bassMagnitude);
            // At 0.25 degrees per tick, a full turn takes 1440 ticks.
            angleShift += 0.25f;
            if (angleShift >= 360)
                angleShift = 0;
            await UI.RunAsync(() =>
            {
                // Drawing is marshalled to the UI thread, where ApplyParameters also swaps the
                // logo bitmaps, so Draw never uses a disposed logo.
                HandleDeviceLost(Draw);
            });
        }

        private void PopulateSpectrum(int multiplier)
        {
            int N = samplesPerMag * multiplier;
            var samples = ReadResampledSamples(N, 32000);
            if (samples != null && samples.Length > 0)
            {
                var fftResult = FFT.fft(samples);
                double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
                // Damping is applied once per frame, so frames that were skipped are made up by
                // raising the ratio to a power; with 0.85 and 2 skipped frames the ratio is 0.85³
                // ≈ 0.614.
                if (SkippedFrames > 0)
                    dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
                // Each band decays from its previous value and is then raised to the new average
                // if that is larger, so peaks jump up at once and fall away slowly.
                for (int i = 0; i < spectrum.Length; ++i)
                {
                    // Damping        
                    spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0.0;
                    // Making average of magnitudes from given pair of samples
                    double average = 0.0;
                    for (int j = 0; j < multiplier; ++j)
                    {
                        // Band i takes bins i*multiplier to i*multiplier+multiplier-1; band 0 with
                        // multiplier 16 uses bins 0 to 15.
                        int index = i * multiplier + j;
                        average += (fftResult[index] * (Complex)(FFT.HammingTable[index])).Magnitude;
                    }
                    average /= multiplier;
                    // Choosing maximum value
                    if (spectrum[i] < average)
                    {
                        spectrum[i] = average;
                    }
                }
            }
        }

        private async Task ApplyParameters()
        {
            // Logo image
            if (parameters.IsCustomLogo && !String.IsNullOrEmpty(parameters.LogoFileName))
            {
                // Usunięcie wystąpień wcześniejszego pliku GIF
                if (parameters.LogoFileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                {
                    // Choosing the same GIF again skips the load and keeps the current animation.
                    if (cachedLogoFilename != parameters.LogoFileName)
                    {
                        cachedLogoFilename = parameters.LogoFileName;
                        var gif = await GifAnimation.LoadAsync(SwapChain.Device, parameters.LogoFileName).ConfigureAwait(false);
                        // The old animation is released only after the new one has loaded, so Draw
                        // still has a frame while loading runs. It is swapped on the UI thread,
                        // where Draw runs, so Draw never meets a released animation.
                        await UI.RunAsync(() =>
                        {
                            gifLogo?.Dispose();
                            gifLogo = null;
                            gifLogo = gif;
                        });
                    }
                }
                else
                {
                    // The same GIF chosen again later is loaded again.
                    cachedLogoFilename = null;
                    await UI.RunAsync(() =>
                    {
                        gifLogo?.Dispose();
                        gifLogo = null;
                    });
                }
                // A static custom logo is loaded only when no GIF is active. It is rounded once
                // here rather than on every frame, and swapped on the UI thread as the GIF is.
                if (gifLogo == null)
                {
                    // A null from the loader leaves rounded as null, and customLogo then becomes
                    // null, so Draw falls back to the built-in logo.
                    var newLogo = await Utilities.LoadImageFileAsync(SwapChain.Device, parameters.LogoFileName).ConfigureAwait(false);
                    var rounded = newLogo != null ? CreateRoundedImage(newLogo) : null;
                    // Only the rounded copy is kept; the loaded bitmap is released at once.
                    newLogo?.Dispose();
                    await UI.RunAsync(() =>
                    {
                        customLogo?.Dispose();
                        customLogo = rounded;
                    });
                }
            }
        }

        private void Draw()
        {
            using (CanvasDrawingSession ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (customBackground.IsActive)
                    customBackground.Draw(ds, Width, Height);
                else
                {
                    // Without a custom background the built-in image is fitted proportionally to
                    // the current size.
                    var targetSize = Utilities.CalculateProportionalImageRect(Width, Height, backgroundImage.Bounds);
                    ds.DrawImage(backgroundImage, targetSize);
                }
                var bassMagnitude = (float)spectrum[0];
                if (parameters.SpotsEnabled)
                    spots.Render(ds, bassMagnitude);
                // The logo radius grows with bass; with Height 600 and bass 0.3 it is 120 + 60 =
                // 180.
                var logoSize = Height / 5f + Height / 3f * bassMagnitude;
                // The edge is drawn before the black disc and logo, so only the part outside the
                // logo radius remains visible.
                if (parameters.EdgeType == EclipseEdgeType.Bars)
                    DrawEdgeBars(ds, logoSize);
                else
                    DrawEdgeWaves(ds, logoSize);
                // We have to cut off interior of circle first
                ds.FillCircle(Width / 2, Height / 2, logoSize, Colors.Black);
                var logoRect = new Windows.Foundation.Rect(Width / 2 - logoSize, Height / 2 - logoSize, logoSize * 2, logoSize * 2);
                if (parameters.IsCustomLogo && (customLogo != null || gifLogo != null))
                {
                    if (gifLogo != null)
                    {
                        // A rounded copy of the GIF frame is built each frame and released once
                        // drawn. A null result skips the logo for that frame.
                        var image = CreateRoundedImage(gifLogo.GetCurrentImage());
                        if (image != null)
                            ds.DrawImage(image, logoRect, image.Bounds, 1f, CanvasImageInterpolation.NearestNeighbor);
                        image?.Dispose();
                    }
                    else
                        ds.DrawImage(customLogo, logoRect, customLogo.Bounds, 1f, CanvasImageInterpolation.NearestNeighbor);
                }
                else
                    ds.DrawImage(logoImage, logoRect);
                // The ring uses the first edge color and scales with the height: 600 / 96 = 6.25
                // wide.
                ds.DrawCircle(Width / 2, Height / 2, logoSize, edgeColors[0], (float)(Height / 96));
            }
            SwapChain.Present(0);
        }

        private void DrawEdgeWaves(CanvasDrawingSession ds, float radius)
        {
            // 7 colors
            var pathBuilder = new CanvasPathBuilder[7];
            for (int i = 0; i < pathBuilder.Length; ++i)
            {
                pathBuilder[i] = new CanvasPathBuilder(ds);
                pathBuilder[i].SetFilledRegionDetermination(CanvasFilledRegionDetermination.Winding);
            }
            // The start angle is folded into the range the loop below expects; angleShift 250
            // gives 190, which becomes 10.
            float angle = angleShift - 60;
            if (angle > 180)
                angle -= 180;
            // Dividing by max/0.15 scales the loudest band down to 0.15 once it passes 0.15;
            // quieter spectra are left as they are because the divisor is floored at 1.
            double maxSpectrum = spectrum.Max() / 0.15;
            if (maxSpectrum < 1.0)
                maxSpectrum = 1.0;
            for (int i = 0; i < spectrum.Length; ++i)
            {
                float amp = (float)(spectrum[i] / maxSpectrum);
                if (i == 0) // Bass
                    amp *= 2.0f;
                // Keeps every band inside a 160-degree window: from a start of 40 the bands fall
                // at 40, 60, 80, then -60, -40 and onward.
                if (angle > 80)
                    angle -= 160;
                for (int j = 0; j < pathBuilder.Length; ++j)
                {
                    // Layer j scales the band by 0.52 to 1.0; with amp 0.15 layer 6 reaches 1 +
                    // 10·0.15·1.0 = 2.5 times the radius and layer 0 reaches 1.78 times.
                    var amplitude = 1.0f + 10 * amp * (0.52f + j * 0.08f);
                    AddBezier(pathBuilder[j], radius, amplitude, angle, 25 + j * 3);
                    // Each bump is mirrored at 180 − angle, so the left half of the ring mirrors
                    // the right.
                    AddBezier(pathBuilder[j], radius, amplitude, 180 - angle, 25 + j * 3);
                }
                angle += 20;
            }
            // Layers are filled from 6 down to 0, so the widest and tallest layer lies underneath
            // and edgeColors[0] ends up on top.
            for (int i = pathBuilder.Length - 1; i >= 0; --i)
            {
                using (var canvasGeometry = CanvasGeometry.CreatePath(pathBuilder[i]))
                {
                    ds.FillGeometry(canvasGeometry, edgeColors[i]);
                }
            }
        }

        private void AddBezier(CanvasPathBuilder pathBuilder, float radius, float amp, float angle, float shift = 25)
        {
            // p1 and p3 lie on the circle at angle ± shift; p2 is the control point at radius ×
            // amp, so amp 1 gives a flat bump.
            Vector2 p1 = new Vector2(
                Width / 2 + (float)Math.Cos((angle - shift) * MathExt.D2R) * radius,
                Height / 2 + (float)Math.Sin((angle - shift) * MathExt.D2R) * radius
                );
            Vector2 p2 = new Vector2(
                Width / 2 + (float)Math.Cos((angle) * MathExt.D2R) * radius * amp,
                Height / 2 + (float)Math.Sin((angle) * MathExt.D2R) * radius * amp
                );
            Vector2 p3 = new Vector2(
                Width / 2 + (float)Math.Cos((angle + shift) * MathExt.D2R) * radius,
                Height / 2 + (float)Math.Sin((angle + shift) * MathExt.D2R) * radius
                );
            pathBuilder.BeginFigure(p1);
            pathBuilder.AddQuadraticBezier(p2, p3);
            // Closing the figure adds the chord from p3 back to p1, making each bump a filled
            // segment that joins the ones around it under the Winding fill rule.
            pathBuilder.EndFigure(CanvasFigureLoop.Closed);
        }

        private CanvasRenderTarget CreateRoundedImage(CanvasBitmap image)
        {
            CanvasRenderTarget target = null;
            try
            {
                // The target is a square of the shorter pixel side plus one, so a 200×150 image
                // gives a 151×151 target.
                var side = ((int)image.SizeInPixels.Width < (int)image.SizeInPixels.Height
                    ? (int)image.SizeInPixels.Width : (int)image.SizeInPixels.Height);
                side += 1;
                target = new CanvasRenderTarget(SwapChain.Device, side, side, 96f);
                using (var ds = target.CreateDrawingSession())
                {
                    // Tło
                    ds.FillRectangle(0, 0, (float)target.SizeInPixels.Width, (float)target.SizeInPixels.Height, Colors.Transparent);
                    // Narysowanie przycinającej figury
                    // * okrągła figura
                    using (var brush = new CanvasImageBrush(ds, image) { SourceRectangle = new Windows.Foundation.Rect(0, 0, image.Bounds.Width, image.Bounds.Height) })
                    {
                        // The circle fills the whole square, and only the image pixels inside it
                        // are painted; the rest stays transparent.
                        using (var geometry = CanvasGeometry.CreateCircle(ds, side / 2f, side / 2f, side / 2f))
                        {
                            ds.FillGeometry(geometry, brush);
                        }
                    }
                }
                return target;
            }
            catch
            {
                // Any failure, such as a null input or a device error, releases the partly built
                // target and returns null, and both callers accept null.
                target?.Dispose();
                return null;
            }
        }

        private void DrawEdgeBars(CanvasDrawingSession ds, float radius)
        {
            float angle = angleShift - 60;
            if (angle > 180)
                angle -= 180;
            // Same normalisation and folding of the angle as DrawEdgeWaves, so both edge styles
            // place their bands identically.
            double maxSpectrum = spectrum.Max() / 0.15;
            if (maxSpectrum < 1.0)
                maxSpectrum = 1.0;
            for (int i = 0; i < spectrum.Length; ++i)
            {
                float freq = (float)(spectrum[i] / maxSpectrum);
                if (i == 0) // Bass
                    freq *= 2.0f;
                if (angle > 80)
                    angle -= 160;
                // Bars are drawn from layer 6 down to 0, so the wide outer bars go underneath and
                // the narrow ones on top.
                for (int j = 6; j >= 0; --j)
                {
                    RenderEdgeBar(ds, radius, freq * (0.52f + j * 0.08f), angle, j);
                    RenderEdgeBar(ds, radius, freq * (0.52f + j * 0.08f), 180 - angle, j);
                }
                angle += 20;
            }
        }

        private void RenderEdgeBar(CanvasDrawingSession ds, float radius, float freq, float angle, int edgeIndex)
        {
            Vector2 p1 = new Vector2(
                Width / 2 + (float)Math.Cos((angle) * MathExt.D2R) * radius,
                Height / 2 + (float)Math.Sin((angle) * MathExt.D2R) * radius);
            // The bar runs outward from the circle to radius × (1 + 4·freq); freq 0.15 ends it at
            // 1.6 times the radius.
            Vector2 p2 = new Vector2(
                Width / 2 + (float)Math.Cos((angle) * MathExt.D2R) * radius * (1 + freq * 4),
                Height / 2 + (float)Math.Sin((angle) * MathExt.D2R) * radius * (1 + freq * 4)
                );
            // Width grows with the layer: for radius 180, layer 0 is 45 wide and layer 6 is 45 +
            // 24 = 69.
            ds.DrawLine(p1, p2, edgeColors[edgeIndex], (float)(radius / 4 + (radius / 45) * edgeIndex));
        }
    }
}
