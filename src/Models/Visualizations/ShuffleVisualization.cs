/*
 * Turns live audio into a 2D animation: each timer tick reads resampled samples, runs a 512-point
 * FFT into a 128-bar spectrum with decay and peak hold, caps the loudest bar at 3, advances the
 * colour rotator and then draws on the UI thread. In stroboscope mode the whole screen is filled
 * with a colour whose alpha follows loudness. Otherwise the frame has four layers: a cycling
 * background image from a folder, dark stripes that fade as bars rise, a centre circle with rings,
 * and eight figures at the sides. Start must finish building parameters, FFT, images, scale,
 * geometries and colours before the timer starts. Stop and SizeChanged dispose or rebuild the
 * shared geometry list.
 */
using Obdera.Common;
using Microsoft.Graphics.Canvas;
using Windows.UI;
using Obdera.Views.Params;
using System;
using Windows.Foundation;
using Microsoft.Graphics.Canvas.Geometry;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage.Streams;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Obdera.Models.Visualizations
{
    public class ShuffleVisualization : Visualization2D, IVisualization
    {
        private ShuffleParams parameters;
        /// <summary>
        /// Compared in Resume to decide whether the image folder changed; Start points it at the
        /// same instance as parameters.
        /// </summary>
        private ShuffleParams oldParameters;
        /// <summary>
        /// With samplesPerMag = 2 a tick reads 128 * 2 * 2 = 512 samples, which matches the FFT
        /// size of 512 set in Start.
        /// </summary>
        private const int spectrumLength = 128;
        /// <summary>
        /// Values carry over between ticks so they can decay; after TimerTick they never exceed 3.
        /// </summary>
        private double[] spectrum;
        private const int samplesPerMag = 2;
        private FFT FFT;

        //rendering
        private List<CanvasBitmap> shuffleImages;
        /// <summary>
        /// Set by Stop and checked by Start after its awaits, so a Stop during loading keeps the
        /// timer from starting.
        /// </summary>
        private bool isStopRequested;
        /// <summary>
        /// Pixel size unit, min(Width, Height) / 100; for 800x600 it is 6, so a figure spans 7 * 6
        /// = 42 px from its centre.
        /// </summary>
        private float scale;
        private ColorRotator colorRotator;
        private TimeSpan imagePeriod;
        private DateTime lastImageUpdateTime;
        /// <summary>
        /// Wraps at spectrum.Length (128), not at the image count; DrawBackground takes it modulo
        /// the count.
        /// </summary>
        private int imageIndex;

        private readonly TimeSpan figuresPeriod = TimeSpan.FromMilliseconds(100);
        private DateTime lastFiguresUpdateTime;
        /// <summary>
        /// One geometry index per figure slot; the eight slots match the eight spectrum groups in
        /// DrawFigures.
        /// </summary>
        private readonly int[] figureIndeces = new int[8];
        /// <summary>
        /// Two circle combinations plus six polygons, eight shapes in all, built in pixels for the
        /// current scale.
        /// </summary>
        private List<CanvasGeometry> geometries;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ShuffleVisualization"/>.
        /// </summary>
        public ShuffleVisualization() { }

        /// <summary>
        /// Путь к файлу иконки для списка визуализаций.
        /// </summary>
        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Shuffle/Shuffle.png"); }
        }

        /// <summary>
        /// Показывает является визуализация премиальной (платной) или нет.
        /// </summary>
        public bool IsPremium
        {
            get { return false; }
        }

        /// <summary>
        /// Возвращает имя визуализации.
        /// </summary>
        public String Name
        {
            get { return "Shuffle"; }
        }

        /// <summary>
        /// Возвращает тип страницы параметров визуализации.
        /// </summary>
        public override Type ParamsPage
        {
            get { return typeof(ShuffleParamsPage); }
        }

        /// <summary>
        /// Инициализация визуализации.
        /// </summary>
        /// <param name="width">Ширина прорисовываемой области.</param>
        /// <param name="height">Высота прорисовываемой области.</param>
        public async override void Start(float width, float height)
        {
            //чтобы колбек не вызвался до завершения инициализации - можно отменить установкой свойства
            isStopRequested = false;

            base.Start(width, height);
            parameters = new ShuffleParams();
            // Both fields hold the same settings, so the first Resume reloads images only if the
            // folder settings change afterwards.
            oldParameters = parameters;

            imagePeriod = TimeSpan.FromMilliseconds(parameters.ImagePeriod);

            spectrum = new double[spectrumLength];
            FFT = new FFT(512);
            // Images load before scale and geometries are built, and the rest of Start may
            // continue off the calling thread.
            await LoadImages().ConfigureAwait(false);
            scale = CalculateScale();
            CreateGeometries();
            InitColors();

            lastImageUpdateTime = DateTime.Now;
            lastFiguresUpdateTime = DateTime.Now;

            //обработка мог была отменена до завершения инициализации
            //естественно, что таймер уже стартовать не нужно
            if (isStopRequested == false)
            {
                StartTimer();
            }
        }

        /// <summary>
        /// остановка визуализации
        /// </summary>
        public override void Stop()
        {
            // Raised before disposal so a Start still awaiting images does not start the timer.
            isStopRequested = true;
            if (geometries != null)
                for (int i = 0; i < geometries.Count; i++)
                {
                    geometries[i].Dispose();
                    // Entries are nulled but the list is kept; DrawFigures stops at a null entry,
                    // and CreateGeometries skips nulls with ?.Dispose.
                    geometries[i] = null;
                }
            base.Stop();
        }

        /// <summary>
        /// Возобновление работы визуализации.
        /// </summary>
        public override async void Resume()
        {
            base.Resume();
            parameters = new ShuffleParams();
            // Reloads only when the custom folder is switched on or off, or its path changes while
            // it is on; before any Start oldParameters is null and nothing loads.
            if (oldParameters != null &&
                (oldParameters.IsCustomFolder != parameters.IsCustomFolder ||
                (parameters.IsCustomFolder && parameters.FolderPath != oldParameters.FolderPath)))
            {
                //в фоновом потоке
                await LoadImages().ConfigureAwait(false);
            }
            oldParameters = parameters;

            // colorRotator exists only after Start has called InitColors.
            if (colorRotator != null)
                colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
            imagePeriod = TimeSpan.FromMilliseconds(parameters.ImagePeriod);
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            // Geometry coordinates are baked in pixels from scale, so both must be rebuilt for the
            // new size.
            scale = CalculateScale();
            CreateGeometries();
        }

        /// <summary>
        /// Обработка события таймера.
        /// Этот колбек выполняется в контексте не UI-потока, поэтому
        /// отрисовка выполняется через RunAsync - это фактически роняет на пол все концепции синхронной/асинхронной отрисовки
        /// но намного лучше, чем постоянно контролировать попадание во флаги в каждом цикле отрисовки
        /// </summary>
        protected async override Task TimerTick()
        {
            //подготовка данных, потока, который слушает спектр и тд
            PopulateSpectrum(samplesPerMag);
            //отнормируем спектр
            var max = spectrum.Max();
            // Rescales so the loudest bar becomes exactly 3: with max 6 the divisor is 2 and a bar
            // of 4 becomes 2.
            if (max > 3) //масштабировать сильно громкий звук. Урезаем по 3
            {
                var difference = max / 3;
                for (var i = 0; i < spectrum.Length; i++)
                    spectrum[i] /= difference;
            }

            // The colour is advanced once per tick, so every layer of the frame reads the same
            // value.
            colorRotator.ComputeColor();
            //отрисовка
            await Common.UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        /// <summary>
        /// Заполнить массив спектра
        /// </summary>
        /// <param name="multiplier">Множитель для более грубого анализа. Огрубление получается не за счет уменьшения числа
        /// точек, которые мы получаем, а за счет огрубления в фурье-преобразовании</param>
        private void PopulateSpectrum(int multiplier)
        {
            // 128 bars * 2 bins per bar * 2, since only the lower half of the FFT output is read
            // below.
            int actualSpectrumLength = spectrumLength * multiplier * 2;

            var inData = ReadResampledSamples(actualSpectrumLength, 32000);

            // With no input the spectrum stays as it was, with no decay this tick.
            if (inData == null || inData.Length == 0)
            {
                return;
            }

            var outData = FFT.fft(inData);

            var damping = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (this.SkippedFrames > 0)
            {
                // Skipped frames compound the decay: two skipped frames with 0.85 give 0.85^3 ≈
                // 0.614, as if three ticks had passed.
                damping = Math.Pow(damping, this.SkippedFrames + 1);
            }

            //для каждого бара - свои рассчеты
            for (int i = 0; i < spectrum.Length; i++)
            {
                //плавное уменьшение предыдущего значения
                if (spectrum[i] > 0.1)
                {
                    spectrum[i] *= damping;
                }
                else
                {
                    // Bars at or below 0.1 snap to zero instead of decaying forever.
                    spectrum[i] = 0;
                }

                //найдем среднее значение для всех батчей, на которые мы делим текущий бар
                //потому что если делить то так, то малые значения начнут скакать
                double newValue = 0;
                // Bar i averages bins 2i and 2i+1, so 128 bars cover bins 0 to 255 of the 512.
                for (int k = 0; k < multiplier; k++)
                {
                    int index = i * multiplier + k;
                    newValue += (outData[index] * FFT.HammingTable[index]).Magnitude;
                }
                newValue = newValue / multiplier;

                //заменим новым значением только если оно выше
                if (spectrum[i] < newValue)
                {
                    // Peak hold: a bar jumps up at once but only falls by the damping factor.
                    spectrum[i] = newValue;
                }
            }
        }

        private void InitColors()
        {
            Color[] palette =
            {
                Colors.DodgerBlue, Colors.RoyalBlue, Color.FromArgb(255, 150, 150, 050), Color.FromArgb(255, 180, 050, 050),
                Color.FromArgb(255, 50, 140, 50), Color.FromArgb(255, 000, 000, 180), Color.FromArgb(255, 180, 100, 000),
                Color.FromArgb(255, 200, 50, 150), Color.FromArgb(255, 180, 180, 180), Color.FromArgb(255, 150, 50, 200),
                Color.FromArgb(255, 50, 180, 150), Colors.Red
            };
            double period = parameters.ChangeColorPeriod.TotalSeconds;
            // The rotator gets the user colour, the user-colour flag, the period in seconds and
            // the 12-colour palette; TimerTick calls ComputeColor and the draw methods read Color.
            this.colorRotator = new ColorRotator(parameters.UserColor, parameters.IsColorUserDefined, period, palette);
        }

        /// <summary>
        /// Подгрузить имеджи
        /// </summary>
        private async Task LoadImages()
        {
            // On the first call shuffleImages is null, so the lifted comparison is false and no
            // bitmaps are disposed.
            for (int i = 0; i < shuffleImages?.Count; i++)
                shuffleImages[i].Dispose();
            // A new empty list is assigned before loading, so frames drawn meanwhile see no images
            // and skip the background.
            shuffleImages = new List<CanvasBitmap>();
            List<Task<CanvasBitmap>> tasks = new List<Task<CanvasBitmap>>();
            string shufflePath = Package.Current.InstalledLocation.Path + "\\Visual-resources\\Shuffle\\background";
            // The user's folder replaces the packaged default only when IsCustomFolder is set.
            string path = parameters.IsCustomFolder ? parameters.FolderPath : shufflePath;
            try
            {
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(path);
                var files = (await folder.GetFilesAsync()).Where(x =>
                      x.Path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                      x.Path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                      x.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                      x.Path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase));
                foreach (var file in files)
                {
                    var resourceCreator = SwapChain;
                    IRandomAccessStream stream = await file.OpenReadAsync();
                    var task = CanvasBitmap.LoadAsync(resourceCreator, stream).AsTask();
                    // The stream is closed once its bitmap has loaded or failed.
                    _ = task.ContinueWith(t => stream.Dispose());
                    tasks.Add(task);
                }

                // Keeps the list this call created, so the loaded bitmaps go into it even if
                // shuffleImages is reassigned before WhenAll completes.
                var images = shuffleImages;
                // If the folder is missing or any bitmap fails, the catch swallows it and none of
                // this batch is added, so the background stays empty.
                CanvasBitmap[] loadedImages = await Task.WhenAll(tasks).ConfigureAwait(false);
                images.AddRange(loadedImages);
            }
            catch
            {
            }
        }

        private void CreateGeometries()
        {
            if (geometries != null)
                foreach (var geometry in geometries)
                    geometry?.Dispose();

            // Each shape is the XOR of two circles of radius 7 * scale whose centres are 3.5 *
            // scale either side of the origin, first horizontally, then vertically.
            geometries = new List<CanvasGeometry>
            {
                CanvasGeometry.CreateCircle(base.SwapChain, new Vector2(-7 * scale / 2, 0), 7 * scale)
                .CombineWith(CanvasGeometry.CreateCircle(base.SwapChain, new Vector2(7 * scale/2, 0), 7 * scale), Matrix3x2.Identity, CanvasGeometryCombine.Xor),

                CanvasGeometry.CreateCircle(base.SwapChain, new Vector2(0, -7 * scale / 2), 7 * scale)
                .CombineWith(CanvasGeometry.CreateCircle(base.SwapChain, new Vector2(0, 7 * scale/2), 7 * scale), Matrix3x2.Identity, CanvasGeometryCombine.Xor),
            };

            // Six polygons centred on the origin in a ±7 * scale box: square, upward triangle,
            // diamond, downward triangle, four-pointed star with inner points at half distance,
            // and a crossed bow-tie.
            Vector2[][] geometryCoordinates = new Vector2[][]
            {
                new [] { new Vector2(-7*scale, -7*scale), new Vector2(7*scale, -7*scale), new Vector2(7 * scale, 7 * scale), new Vector2(-7*scale, 7*scale) },
                new [] { new Vector2(0, -7*scale), new Vector2(7*scale, 7*scale), new Vector2(-7 * scale, 7 * scale) },
                new [] { new Vector2(-7*scale, 0), new Vector2(0, -7*scale), new Vector2(7 * scale, 0), new Vector2(0, 7*scale) },
                new [] { new Vector2(0, 7*scale), new Vector2(7*scale, -7*scale), new Vector2(-7 * scale, -7 * scale) },
                new [] { new Vector2(-7, -7)*scale, new Vector2(0, -7)*scale/2, new Vector2(7, -7) * scale,
                         new Vector2(7, 0)*scale/2, new Vector2(7, 7) * scale, new Vector2(0, +7)*scale/2,
                         new Vector2(-7, 7)*scale, new Vector2(-7, 0)*scale/2},
                new [] { new Vector2(-7, -7) * scale, new Vector2(7, 7) * scale, new Vector2(7, -7)*scale, new Vector2(-7, 7)*scale }
            };

            foreach (var coordinates in geometryCoordinates)
            {
                // Points are copied into the vector type that this CreatePolygon call takes.
                var list = new List<Microsoft.Graphics.Canvas.Numerics.Vector2>();
                foreach (var vector in coordinates)
                {
                    list.Add(vector);
                }
                this.geometries.Add(CanvasGeometry.CreatePolygon(base.SwapChain, list.ToArray()));
            }
        }

        /// <summary>
        /// For 1920x1080 this gives 10.8.
        /// </summary>
        private float CalculateScale() { return Math.Min(Width, Height) / 100; }

        private void Draw()
        {
            // The session clears to black, which shows wherever no image is drawn.
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                // Stroboscope mode replaces every other layer.
                if (parameters.IsStroboscope)
                {
                    DrawStroboscope(ds);
                }
                else
                {
                    // The order sets the stacking: the background and stripes first, then the
                    // circle, then the figures on top.
                    DrawBackground(ds);
                    DrawCircle(ds);
                    DrawFigures(ds);
                }
            }

            SwapChain.Present(0);
        }

        private void DrawBackground(CanvasDrawingSession ds)
        {
            // Without images neither the background nor the stripes are drawn.
            if (shuffleImages.Count > 0)
            {
                if (DateTime.Now - lastImageUpdateTime >= imagePeriod)
                {
                    lastImageUpdateTime = DateTime.Now;
                    imageIndex += 1;
                    if (imageIndex >= spectrum.Length)
                    {
                        imageIndex = 0;
                    }
                }
                // With 5 images, index 7 shows image 2; the wrap from 127 to 0 jumps from image 2
                // to image 0.
                CanvasBitmap image = shuffleImages[imageIndex % shuffleImages.Count];
                Rect sourceRect = image.Bounds;
                Rect calculatedRect = Utilities.CalculateProportionalImageRect(Width, Height, sourceRect);
                ds.DrawImage(image, calculatedRect, sourceRect);
                DrawStripes(ds);
            }
        }

        private void DrawStripes(CanvasDrawingSession ds)
        {
            // Stripe height is Height / 128 rounded up: for 1080 it is ceil(8.4375) = 9 px, and
            // bar 0 sits at the bottom.
            float sizeX = (float)Math.Ceiling(this.Height / spectrum.Length);
            
            for (int i = 0; i < spectrum.Length; i++)
            {
                // A quiet bar is almost opaque black (0 gives alpha 252), 0.2 gives 99, and 0.33
                // or more is fully transparent, so loud bars reveal the image.
                byte alpha = (byte)((Math.Max((0.99 - spectrum[i] * 3), 0)) * 255);
                ds.FillRectangle(new Rect(0, this.Height - (i + 1) * sizeX, Width, sizeX), Color.FromArgb(alpha, 0, 0, 0));
            }
        }

        private void DrawCircle(CanvasDrawingSession ds)
        {
            float average = (float)spectrum.Average();
            Vector2 center = new Vector2(Width / 2, Height / 2);

            ds.Blend = CanvasBlend.SourceOver;
            // Radius follows the average bar: an average of 0.2 at scale 6 gives 90 px.
            float r = average * scale * 75;
            Color color = colorRotator.Color;
            color.A = 195;
            ds.FillEllipse(center, r, r, color);

            // Additive blending brightens the rings over whatever is beneath them.
            ds.Blend = CanvasBlend.Add;
            int index = GetIndexOfMaxValue(spectrum);
            // Ring brightness follows the peak bar: a peak of 1 gives 127, and 2 or more gives
            // 255.
            byte valColor = (byte)(Math.Min((spectrum[index] / 2), 1) * 255);
            float strokeSize = r / 16;
            // The inner ring grows with the position of the loudest bar: at index 64 of 128 its
            // radius is r / 2.
            float offset = r * index / spectrum.Length;
            ds.DrawCircle(center, offset, Color.FromArgb(255, valColor, valColor, valColor), strokeSize);
            ds.DrawCircle(center, r + offset + scale, Color.FromArgb(255, valColor, valColor, valColor), 0.25f * scale);
        }

        private void DrawFigures(CanvasDrawingSession ds)
        {
            // Shapes are reshuffled at most every 100 ms, each slot getting a random index below
            // geometries.Count.
            if (DateTime.Now - lastFiguresUpdateTime >= figuresPeriod)
            {
                this.lastFiguresUpdateTime = DateTime.Now;
                for (int i = 0; i < figureIndeces.Length; i++)
                {
                    this.figureIndeces[i] = Utilities.Random.Next(geometries.Count);
                }
            }

            double[] values = new double[8];
            for (int x = 0; x < values.Length; x++)
            {
                double value = 0;
                // Group x averages bars 16x to 16x + 15, so the eight groups run from low to high
                // bins.
                for (int j = x * spectrumLength / values.Length; j < (x + 1) * spectrumLength / values.Length; j++)
                {
                    value += spectrum[j];
                }
                values[x] = value / (spectrumLength / values.Length);
            }

            ds.Blend = CanvasBlend.SourceOver;
            for (int x = 0; x < 8; x++)
            {
                // Opacity is 3 × the group value, full from about 0.33 up.
                byte alphaColor = (byte)(Math.Min((values[x] * 3), 1) * 255);
                // Groups 0–3 sit at Width / 8 and groups 4–7 at 7/8 of the width.
                float cordX = (x >= 4) ? Width - Width / 8 : Width / 8;
                // Random horizontal jitter of up to ±20 * scale * value, so silent groups stay
                // still.
                float offset = Utilities.RandomBetween(-scale * 20 * (float)values[x], scale * 20 * (float)values[x]);
                Color color = colorRotator.Color;
                color.A = alphaColor;
                CanvasGeometry geometry = this.geometries[this.figureIndeces[x]];
                if (geometry != null)
                {
                    // Rows sit at 2/16, 6/16, 10/16 and 14/16 of the height.
                    ds.FillGeometry(geometry, new Vector2(cordX + offset, Height / 16 * ((x % 4) * 4 + 2)), color);
                }
                else
                {
                    // A null shape means Stop has disposed the geometries, so the remaining
                    // figures are skipped.
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the first index of the largest value; ties keep the earlier index, and an empty
        /// array gives 0.
        /// </summary>
        private static int GetIndexOfMaxValue(double[] array)
        {
            int index = 0;
            double max = double.MinValue;
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] > max)
                {
                    max = array[i];
                    index = i;
                }
            }
            return index;
        }

        private void DrawStroboscope(CanvasDrawingSession ds)
        {
            Color color = colorRotator.Color;
            // Alpha is average × 128 plus the first four bars' average × 128, capped at 255: 0.5
            // and 1.0 give 64 + 128 = 192.
            double overall = spectrum.Average() * 128;
            double lows = spectrum.Take(4).DefaultIfEmpty().Average() * 128;
            color.A = (byte)Math.Min(overall + lows, 255);
            ds.FillRectangle(0, 0, Width, Height, color);
        }
    }
}
