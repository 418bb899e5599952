/*
 * Draws an audio-reactive snowfall. Start loads 15 flake bitmaps and renders 90 tinted copies of
 * them, loads a spot image, seeds three particle sets and a ColorRotator, then starts the base
 * timer. Each TimerTick turns resampled audio into a 16-band spectrum, moves and spins back
 * flakes, front flakes and spots, wraps any that fall past the bottom back to the top with new
 * random values, advances the color, and runs Draw on the UI thread through HandleDeviceLost. Draw
 * paints the background, then back flakes, front flakes and spots, and sizes flakes by their
 * spectrum band. Start is async void, so Stop can run while Start is still loading; the shared
 * isStopRequested flag then keeps the timer from starting.
 */
using Obdera.Common;
using Obdera.Views.Params;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Krásný sníh a vločky.
    /// </summary>
    public class SnowflakesVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Read again from a fresh SnowflakesParams in both Start and Resume.
        /// </summary>
        private SnowflakesParams parameters;
        
        /// <summary>
        /// Délka spektra.
        /// </summary>
        private const int spectrumLength = 16;

        /// <summary>
        /// Spektrum z FFT.
        /// </summary>
        private double[] spectrum;

        /// <summary>
        /// FFT bins averaged into each spectrum band. PopulateSpectrum gets its FFT length as 16 ×
        /// 8 × 2 = 256, which must match the FFT(256) created in Start.
        /// </summary>
        private const int samplesPerMag = 8;

        /// <summary>
        /// FFT instance.
        /// </summary>
        private FFT FFT;

        /// <summary>
        /// Obrázky vloček.
        /// </summary>
        private List<CanvasBitmap> snowflakeImages;

        /// <summary>
        /// Obrázek skvrny.
        /// </summary>
        private CanvasBitmap spotImage;

        /// <summary>
        /// Měřítko.
        /// </summary>
        private float scale;

        /// <summary>
        /// Set by Stop and checked at the end of Start, so a Stop that arrives during the awaited
        /// loading keeps the timer from starting.
        /// </summary>
        private bool isStopRequested;

        /// <summary>
        /// Vločky.
        /// </summary>
        private IList<Snowflake> snowflakes;

        /// <summary>
        /// Vločky v pozadí.
        /// </summary>
        private IList<Snowflake> backSnowflakes;

        /// <summary>
        /// Skvrny.
        /// </summary>
        private IList<SnowflakeParticle> spots;

        /// <summary>
        /// Rotátor barev.
        /// </summary>
        private ColorRotator colorRotator;

        /// <summary>
        /// Vlastní pozadí.
        /// </summary>
        private CustomBackground customBackground;
        
        /// <summary>
        /// Získá cestu k ikoně vizualizace.
        /// </summary>
        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Snowflakes/Snowflakes.png"); }
        }

        /// <summary>
        /// Získá hodnotu indikující, zda je možnost prémiové vizualizace.
        /// </summary>
        public bool IsPremium
        {
            get { return true; }
        }

        /// <summary>
        /// Získá jméno vizualizace.
        /// </summary>
        public string Name
        {
            get { return "Snowflakes"; }
        }

        /// <summary>
        /// Získá typ stránky parametrů.
        /// </summary>
        public override Type ParamsPage
        {
            get { return typeof(SnowflakesParamsPage); }
        }

        /// <summary>
        /// Zahájí zobrazování vizualizace.
        /// </summary>
        /// <param name="width">Šířka.</param>
        /// <param name="height">Výška.</param>
        public override async void Start(float width, float height)
        {
            // Cleared before any await, so only a Stop that comes after this point can cancel the
            // timer start.
            this.isStopRequested = false;

            base.Start(width, height);

            this.parameters = new SnowflakesParams();

            this.spectrum = new double[SnowflakesVisualization.spectrumLength];
            // The size must equal spectrumLength × samplesPerMag × 2. PopulateSpectrum indexes
            // bins 0..127 and the HammingTable by that layout.
            this.FFT = new FFT(256);

            this.customBackground = new CustomBackground(this.SwapChain.Device);

            this.snowflakeImages = new List<CanvasBitmap>();

            List<Task<CanvasBitmap>> imageLoadingTasks = new List<Task<CanvasBitmap>>();

            for (int i = 0; i < 15; i++)
            {
                // Loads snowflake0.png to snowflake14.png. Task.WhenAll keeps the results in task
                // order, so list index i holds file i.
                imageLoadingTasks.Add(CanvasBitmap.LoadAsync(this.SwapChain, "Visual-resources/Snowflakes/snowflake" + i + ".png").AsTask());
            }

            // ConfigureAwait(false) lets the rest of Start continue off the calling context.
            this.snowflakeImages.AddRange(await Task.WhenAll(imageLoadingTasks).ConfigureAwait(false));

            // Each Matrix5x4 scales red, green and blue by 0.75 and keeps alpha. Row 5 (M51, M52,
            // M53) adds a 0.5 offset to red, green or blue. This gives six tints: red+green,
            // green+blue, red+blue, red, green, blue.
            var effects = new[]
            {
                new Matrix5x4() { M11 = 0.75f, M22 = 0.75f, M33 = 0.75f, M44 = 1, M51 = 0.5f, M52 = 0.5f },
                new Matrix5x4() { M11 = 0.75f, M22 = 0.75f, M33 = 0.75f, M44 = 1, M52 = 0.5f, M53 = 0.5f },
                new Matrix5x4() { M11 = 0.75f, M22 = 0.75f, M33 = 0.75f, M44 = 1, M51 = 0.5f, M53 = 0.5f },
                new Matrix5x4() { M11 = 0.75f, M22 = 0.75f, M33 = 0.75f, M44 = 1, M51 = 0.5f },
                new Matrix5x4() { M11 = 0.75f, M22 = 0.75f, M33 = 0.75f, M44 = 1, M52 = 0.5f },
                new Matrix5x4() { M11 = 0.75f, M22 = 0.75f, M33 = 0.75f, M44 = 1, M53 = 0.5f },
            };

            // After both loops the list holds 15 + 6 × 15 = 105 bitmaps. The tinted copy of image
            // i under matrix j lands at index 15 × (j + 1) + i.
            for (int j = 0; j < effects.Length; j++)
            {
                // Reads only indices 0..14, the loaded originals, even though the list grows
                // during the loop.
                for (int i = 0; i < 15; i++)
                {
                    ColorMatrixEffect cme = new ColorMatrixEffect();
                    cme.Source = this.snowflakeImages[i];
                    cme.ColorMatrix = effects[j];

                    // 256 × 256 at 96 DPI. Draw relies on this size through its 256 × 256 source
                    // rectangle.
                    var renderTarget = new CanvasRenderTarget(this.SwapChain.Device, 256, 256, 96);
                    using (var ds = renderTarget.CreateDrawingSession())
                    {
                        ds.Clear(Colors.Transparent);
                        ds.DrawImage(cme);
                    }

                    // The effect is disposed right away. The render target stays in
                    // snowflakeImages, and Stop disposes it with the other bitmaps.
                    cme.Dispose();
                    this.snowflakeImages.Add(renderTarget);
                }
            }

            this.spotImage = await CanvasBitmap.LoadAsync(this.SwapChain, "Visual-resources/Snowflakes/spot.png");

            // Must come before InitSnowflakes, which places particles using scale.
            this.scale = this.CalculateScale();

            // Must follow the image setup, because ImageId is drawn from snowflakeImages.Count
            // (105).
            this.InitSnowflakes();
            
            // Setup the colors.
            var colors = new []
            {
                Colors.DodgerBlue,
                Colors.RoyalBlue,
                    
                Color.FromArgb(255, 150, 150, 50),
                Color.FromArgb(255, 180, 50, 50),
                Color.FromArgb(255, 50, 140, 50),
                Color.FromArgb(255, 0, 0, 180),
                Color.FromArgb(255, 180, 100, 0),
                Color.FromArgb(255, 200, 50, 150),
                Color.FromArgb(255, 180, 180, 180),
                Color.FromArgb(255, 150, 50, 200),
                Color.FromArgb(255, 50, 180, 150)
            };

            // ColorRotator receives the period in seconds.
            var changeColorPeriod = this.parameters.ChangeColorPeriod.TotalSeconds;
            this.colorRotator = new ColorRotator(this.parameters.UserColor, this.parameters.IsColorUserDefined, changeColorPeriod, colors);
            
            if (!this.isStopRequested)
            {
                // Reached only if Stop did not run while the awaits were pending.
                this.StartTimer();
            }
        }

        /// <summary>
        /// Okamžitě zastaví probíhající zobrazování vizualizace.
        /// </summary>
        public override void Stop()
        {
            // Set first, so a Start that is still loading sees the flag and does not start the
            // timer.
            this.isStopRequested = true;
            this.customBackground?.Close();
            // Disposes all loaded and rendered bitmaps. If the list is still null, the lifted
            // comparison with a null Count is false and the loop is skipped.
            for (int i = 0; i < this.snowflakeImages?.Count; i++)
                this.snowflakeImages[i].Dispose();
            this.spotImage?.Dispose();

            base.Stop();
        }

        /// <summary>
        /// Obnoví probíhající zobrazování vizualizace (například po přerušení hovorem v telefonu).
        /// </summary>
        public override void Resume()
        {
            base.Resume();

            // Settings may have changed while paused. The rotator is updated in place rather than
            // rebuilt, and the null-conditional covers a Resume that comes before Start has
            // created it.
            this.parameters = new SnowflakesParams();

            this.colorRotator?.UpdateSettings(
                this.parameters.UserColor,
                this.parameters.IsColorUserDefined,
                this.parameters.ChangeColorPeriod.TotalSeconds);
        }

        /// <summary>
        /// Provede reakci na změnu rozměrů vizualizace.
        /// </summary>
        /// <param name="width">Šířka.</param>
        /// <param name="height">Výška.</param>
        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);

            // Recomputed first, because InitSnowflakes uses the new scale for margins and speeds.
            this.scale = this.CalculateScale();

            // Re-seeds every particle, so all current positions are discarded on each resize.
            this.InitSnowflakes();
        }

        private float CalculateScale()
        {
            // One percent of the shorter side. For example, 1920 × 1080 gives 10.8, so a front
            // flake's base size of 20 × scale is 216 px.
            return Math.Min(this.Width, this.Height) / 100f;
        }

        private void InitSnowflakes()
        {
            // 32 background flakes with a 5 × scale margin. They fall at Height/2000 to Height/800
            // per tick, slower than the front flakes.
            this.backSnowflakes = new List<Snowflake>();
            for (int i = 0; i < 32; i++)
            {
                this.backSnowflakes.Add(new Snowflake
                {
                    X = Utilities.RandomBetween(this.scale * 5, this.Width - this.scale * 5),
                    Y = Utilities.RandomBetween(0, this.Height - this.scale * 5),
                    SpeedY = Utilities.RandomBetween(this.Height / 2000, this.Height / 800),
                    ImageId = Utilities.Random.Next(this.snowflakeImages.Count),

                    AngleZ = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationZ = Utilities.RandomBetween(-0.02f, 0.02f),

                    AngleX = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationX = Utilities.RandomBetween(0.01f, 0.02f),

                    AngleY = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationY = Utilities.RandomBetween(-0.02f, 0.02f)
                });
            }

            // One front flake per spectrum band, so in Draw front flake i is always sized by band
            // i.
            this.snowflakes = new List<Snowflake>();
            for (int i = 0; i < SnowflakesVisualization.spectrumLength; i++)
            {
                this.snowflakes.Add(new Snowflake
                {
                    X = Utilities.RandomBetween(this.scale * 10, this.Width - this.scale * 10),
                    Y = Utilities.RandomBetween(0, this.Height - this.scale * 10),
                    SpeedY = Utilities.RandomBetween(this.Height / 1000, this.Height / 400),
                    ImageId = Utilities.Random.Next(this.snowflakeImages.Count),

                    AngleZ = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationZ = Utilities.RandomBetween(-0.02f, 0.02f),

                    AngleX = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationX = Utilities.RandomBetween(0.01f, 0.02f),

                    AngleY = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationY = Utilities.RandomBetween(-0.02f, 0.02f)
                });
            }

            // Spots do not rotate. They only sway sideways through AngleX.
            this.spots = new List<SnowflakeParticle>();
            for (int i = 0; i < 32; i++)
            {
                this.spots.Add(new SnowflakeParticle
                {
                    X = Utilities.RandomBetween(this.scale * 5, this.Width - this.scale * 5),
                    Y = Utilities.RandomBetween(0, this.Height - this.scale * 5),
                    SpeedY = Utilities.RandomBetween(this.Height / 1000, this.Height / 400),
                    
                    AngleX = Utilities.RandomBetween(0, (float)(2 * Math.PI)),
                    RotationX = Utilities.RandomBetween(0.01f, 0.02f),
                });
            }
        }

        /// <summary>
        /// Provede aktualizaci a vykreslení dat vizualizace v rámci jednoho volání časovače.
        /// </summary>
        /// <returns>Až bude dokončeno, vrací objekt úlohy.</returns>
        protected async override Task TimerTick()
        {
            // Runs before the particles move. Draw reads the resulting spectrum later in this
            // tick.
            this.PopulateSpectrum(SnowflakesVisualization.samplesPerMag);

            foreach (var flake in this.backSnowflakes)
            {
                flake.Y += flake.SpeedY;
                
                flake.AngleZ += flake.RotationZ;
                flake.AngleX += flake.RotationX;
                flake.AngleY += flake.RotationY;

                // Wraps once the flake is a full margin below the bottom and re-enters a margin
                // above the top, so it never pops in or out in view. Every random property is
                // drawn again with the same ranges as InitSnowflakes.
                if (flake.Y > this.Height + this.scale * 5)
                {
                    flake.Y = -this.scale * 5;
                    flake.X = Utilities.RandomBetween(this.scale * 5, this.Width - this.scale * 5);

                    flake.ImageId = Utilities.Random.Next(this.snowflakeImages.Count);

                    flake.SpeedY = Utilities.RandomBetween(this.Height / 2000, this.Height / 800);

                    flake.AngleZ = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    flake.RotationZ = Utilities.RandomBetween(-0.02f, 0.02f);

                    flake.AngleX = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    flake.RotationX = Utilities.RandomBetween(0.01f, 0.02f);

                    flake.AngleY = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    flake.RotationY = Utilities.RandomBetween(-0.02f, 0.02f);
                }
            }

            foreach (var flake in this.snowflakes)
            {
                flake.Y += flake.SpeedY;
                
                flake.AngleZ += flake.RotationZ;
                flake.AngleX += flake.RotationX;
                flake.AngleY += flake.RotationY;

                // Uses the 10 × scale margin to match the larger front flakes.
                if (flake.Y > this.Height + this.scale * 10)
                {
                    flake.Y = -this.scale * 10;
                    flake.X = Utilities.RandomBetween(this.scale * 10, this.Width - this.scale * 10);

                    flake.ImageId = Utilities.Random.Next(this.snowflakeImages.Count);

                    flake.SpeedY = Utilities.RandomBetween(this.Height / 1000, this.Height / 400);

                    flake.AngleZ = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    flake.RotationZ = Utilities.RandomBetween(-0.02f, 0.02f);

                    flake.AngleX = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    flake.RotationX = Utilities.RandomBetween(0.01f, 0.02f);

                    flake.AngleY = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    flake.RotationY = Utilities.RandomBetween(-0.02f, 0.02f);
                }
            }

            foreach (var spot in this.spots)
            {
                spot.Y += spot.SpeedY;
                spot.AngleX += spot.RotationX;

                // Unlike flakes, a wrapped spot keeps its image, since all spots share spotImage.
                if (spot.Y > this.Height + this.scale * 5)
                {
                    spot.Y = -this.scale * 5;
                    spot.X = Utilities.RandomBetween(this.scale * 5, this.Width - this.scale * 5);

                    spot.SpeedY = Utilities.RandomBetween(this.Height / 1000, this.Height / 400);
                
                    spot.AngleX = Utilities.RandomBetween(0, (float)(2 * Math.PI));
                    spot.RotationX = Utilities.RandomBetween(0.01f, 0.02f);
                }
            }

            // Advances the background color once per tick.
            this.colorRotator.ComputeColor();

            // Drawing is sent to the UI thread. HandleDeviceLost wraps Draw, and the tick awaits
            // it before finishing.
            await Obdera.Common.UI.RunAsync(() => this.HandleDeviceLost(this.Draw));
        }

        private void PopulateSpectrum(int multiplier)
        {
            // 16 bands × 8 bins × 2 = 256 samples. Only the first half of the bins, 0..127, is
            // read below.
            var FFTLength = spectrumLength * multiplier * 2;

            var samples = this.ReadResampledSamples(FFTLength, 32000);
            // With no samples the method returns early. The spectrum keeps its values and does not
            // decay on that tick.
            if (samples == null || samples.Length == 0)
            {
                return;
            }

            var complexArray = this.FFT.fft(samples);

            // The damping factor is a user setting when enabled, otherwise 0.8.
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;

            if (this.SkippedFrames > 0)
            {
                // Applies the decay of every missed frame at once. For example, 0.8 with 2 skipped
                // frames gives 0.8³ = 0.512.
                dampingRatio = Math.Pow(dampingRatio, this.SkippedFrames + 1);
            }

            for (int i = 0; i < this.spectrum.Length; i++)
            {
                // Peak decay. A value of 0.1 or less snaps to 0, so a band at 0.5 with ratio 0.8
                // becomes 0.4.
                this.spectrum[i] = this.spectrum[i] > 0.1 ? this.spectrum[i] * dampingRatio : 0;

                double avg = 0;

                // Band i averages the magnitudes of bins i × 8 through i × 8 + 7. For example,
                // band 2 uses bins 16 to 23.
                for (int j = 0; j < multiplier; j++)
                {
                    var index = i * multiplier + j;
                    var val = complexArray[index] * this.FFT.HammingTable[index];
                    avg += val.Magnitude;
                }

                avg /= multiplier;

                // Peak hold: a band rises at once to a louder average but falls only by damping.
                if (this.spectrum[i] < avg)
                {
                    this.spectrum[i] = avg;
                }
            }
        }

        private void Draw()
        {
            // Clears the frame to black first.
            using (var ds = this.SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (this.customBackground.IsActive)
                {
                    this.customBackground.Draw(ds, this.Width, this.Height);
                }
                else
                {
                    // The start point is left at its default, so the gradient runs from black at
                    // the top to the rotated color at the bottom edge.
                    using (var backgroundGradientBrush = new Microsoft.Graphics.Canvas.Brushes.CanvasLinearGradientBrush(
                        ds,
                        Colors.Black,
                        this.colorRotator.Color))
                    {
                        backgroundGradientBrush.EndPoint = new Vector2(0, this.Height);
                        ds.FillRectangle(0, 0, this.Width, this.Height, backgroundGradientBrush);
                    }
                }

                for (int i = 0; i < this.backSnowflakes.Count; i++)
                {
                    var flake = this.backSnowflakes[i];

                    // Base size 10 × scale times a factor of 0.5 + 2.5 × band, capped at 2.5. A
                    // band of 0 gives 5 × scale, and a band of 0.8 or more gives 25 × scale. There
                    // are 32 back flakes, so i % 16 puts two flakes on each band.
                    float dims = this.scale * 10 * (float)Math.Min(2.5, 0.5 + this.spectrum[i % SnowflakesVisualization.spectrumLength] * 2.5);
                    // Horizontal sway of up to ±10 × scale around X, driven by AngleX.
                    float fx = flake.X + (float)Math.Sin(flake.AngleX) * this.scale * 10;
                    float fy = flake.Y;
                    // Rotates in-plane by AngleZ and about Y by sin(AngleY) radians (±1), both
                    // around the flake's own centre, which makes it tumble in place.
                    var matrix = Matrix4x4.CreateRotationZ(
                        flake.AngleZ,
                        new Vector3(fx, fy, 0)) *
                        Matrix4x4.CreateRotationY(
                            (float)Math.Sin(flake.AngleY),
                            new Vector3(fx, fy, 0));

                    // Opacity 0.45 dims the background layer. Nearest-neighbor sampling is used
                    // when scaling.
                    ds.DrawImage(
                        this.snowflakeImages[flake.ImageId],
                        new Rect(
                            fx - dims / 2,
                            fy - dims / 2,
                            dims,
                            dims),
                        new Rect(0, 0, 256, 256),
                        0.45f,
                        CanvasImageInterpolation.NearestNeighbor,
                        matrix);
                }

                for (int i = 0; i < this.snowflakes.Count; i++)
                {
                    var flake = this.snowflakes[i];

                    // Front flakes use twice the back base size (20 × scale), so the size ranges
                    // from 10 × scale to 50 × scale.
                    float dims = this.scale * 20 * (float)Math.Min(2.5, 0.5 + this.spectrum[i % SnowflakesVisualization.spectrumLength] * 2.5);
                    float fx = flake.X + (float)Math.Sin(flake.AngleX) * this.scale * 20;
                    float fy = flake.Y;
                    var matrix = Matrix4x4.CreateRotationZ(
                        flake.AngleZ,
                        new Vector3(fx, fy, 0)) *
                        Matrix4x4.CreateRotationY(
                            (float)Math.Sin(flake.AngleY),
                            new Vector3(fx, fy, 0));

                    ds.DrawImage(
                        this.snowflakeImages[flake.ImageId],
                        new Rect(
                            fx - dims / 2,
                            fy - dims / 2,
                            dims,
                            dims),
                        new Rect(0, 0, 256, 256),
                        1,
                        CanvasImageInterpolation.NearestNeighbor,
                        matrix);
                }

                for (int i = 0; i < this.spots.Count; i++)
                {
                    var spot = this.spots[i];

                    // Spots keep a fixed 2.5 × scale size and do not react to the spectrum.
                    float dims = this.scale * 2.5f;
                    float fx = spot.X + (float)Math.Sin(spot.AngleX) * this.scale * 10;
                    float fy = spot.Y;

                    ds.DrawImage(
                        this.spotImage,
                        new Rect(
                            fx - dims / 2,
                            fy - dims / 2,
                            dims,
                            dims),
                        new Rect(0, 0, 128, 128),
                        0.8f);
                }
            }

            // Presents after the drawing session is disposed, with a sync interval of 0.
            this.SwapChain.Present(0);
        }
    }
}
