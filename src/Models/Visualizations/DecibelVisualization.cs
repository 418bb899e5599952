/*
 * Renders a sound-level meter: on each timer tick it turns the captured audio buffer into one
 * decibel value, or one per channel in multi-channel mode, and draws one dial or a grid of dials
 * onto the swap chain. Start loads three bitmaps and starts the timer only if Stop was not called
 * while they loaded; Stop disposes them. Draw keeps two drawing-session fields open while
 * DrawMeter runs, so DrawNeedle and DrawDigits can write shadow and glow strokes into command
 * lists that Draw then blurs.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using System.Collections.Generic;
using Windows.UI;
using Windows.UI.Text;
using Obdera.Views.Params;
using System.Globalization;
using System.Linq;
using Obdera.Common;
using Windows.UI.Core;


namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Every meter is laid out in a 1000-unit design square that is scaled to pixels, by permille
    /// for the single meter or by the grid cell size for several meters.
    /// </summary>
    public class DecibelVisualization : Visualization2D, IVisualization
    {
        /// <summary>
        /// Replaced only in Start and Resume; TimerTick and Draw read IsMultiChannel and
        /// ChannelCount from whichever instance was created last.
        /// </summary>
        private DecibelParams parameters;

        /// <summary>
        /// Each tick refreshes only one of these two fields, depending on the mode. Draw falls back
        /// to decibel whenever decibels is null.
        /// </summary>
        private double decibel;
        private double[] decibels;

        private CanvasBitmap backgroundImage;
        private CanvasBitmap meterCenterImage;
        private CanvasBitmap meterEdgeImage;

        /// <summary>
        /// These sessions are valid only inside Draw's using blocks. DrawNeedle and DrawDigits
        /// write to them, so DrawMeter can only be called from within Draw.
        /// </summary>
        private CanvasDrawingSession digitShadowsSession;
        private CanvasDrawingSession needleShadowsSession;

        /// <summary>
        /// Pixels per design unit, so a 1920x1080 view gives 1080 / 1000 = 1.08.
        /// </summary>
        private float permille;
        /// <summary>
        /// Set by Stop so that a Start still awaiting its bitmaps does not start the timer
        /// afterwards.
        /// </summary>
        private bool isStopRequested;

        private CustomBackground customBackground;


        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Decibel/Decibel.png");
        public bool IsPremium => false;
        public string Name => "dB meter";
        public override Type ParamsPage => typeof(DecibelParamsPage);


        public override async void Start(float width, float height)
        {
            isStopRequested = false;
            base.Start(width, height);
            parameters = new DecibelParams();
            customBackground = new CustomBackground(SwapChain.Device);

            // The three loads run concurrently, and WhenAll returns results in list order, which
            // the index assignments below rely on.
            List<Task<CanvasBitmap>> tasks = new List<Task<CanvasBitmap>>();
            tasks.Add(CanvasBitmap.LoadAsync(SwapChain.Device, new Uri("ms-appx:///Visual-resources/Decibel/Decibel-meter-center.jpg")).AsTask());
            tasks.Add(CanvasBitmap.LoadAsync(SwapChain.Device, new Uri("ms-appx:///Visual-resources/Decibel/Decibel-meter-edge.png")).AsTask());
            tasks.Add(CanvasBitmap.LoadAsync(SwapChain.Device, new Uri("ms-appx:///Visual-resources/Decibel/Decibel-background.jpg")).AsTask());
            var images = await Task.WhenAll(tasks);

            meterCenterImage = images[0];
            meterEdgeImage = images[1];
            backgroundImage = images[2];
            CalculateScale();

            // Stop may have run during the await above, so the timer starts only if it has not.
            if (!isStopRequested)
            {
                StartTimer();
            }
        }

        public override void Stop()
        {
            isStopRequested = true;
            customBackground?.Close();
            backgroundImage?.Dispose();
            meterCenterImage?.Dispose();
            meterEdgeImage?.Dispose();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            parameters = new DecibelParams();
        }

        protected override async Task TimerTick()
        {
            // In multi-channel mode decibel keeps its last single-channel value, and vice versa.
            if (parameters.IsMultiChannel)
            {
                decibels = CountDecibelMultiChannel();
            }
            else
            {
                decibel = CountDecibel();
            }
            await UI.RunAsync(() => HandleDeviceLost(Draw));
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);
            CalculateScale();
        }

        private void CalculateScale()
        {
            var shorterSide = Math.Min(Width, Height);
            permille = shorterSide / 1000f;
        }

        private double CountDecibel()
        {
            // No captured data reads as 0 dB.
            if (CapturedAudioBuffer == null || CapturedAudioBuffer.BytesRecorded == 0)
            {
                return 0;
            }

            double sumSquared = 0;

            // Despite its name, this is the size of a whole frame: for example, stereo 16-bit
            // gives 2 * 16 / 8 = 4 bytes.
            var bytesPerSample = AudioWaveFormat.Channels * AudioWaveFormat.BitsPerSample / 8;
            var buffer = CapturedAudioBuffer.GetBuffer();
            byte[] helperBuffer = new byte[4];

            // The loop stops one frame short of BytesRecorded, so reading a full frame never
            // passes the recorded data.
            for (int i = 0; i <
                CapturedAudioBuffer.BytesRecorded - bytesPerSample && i < buffer.Length; i += bytesPerSample)
            {
                double sample = 0;
                for (int j = 0; j < AudioWaveFormat.Channels; j++)
                {
                    var position = i + j * AudioWaveFormat.BitsPerSample / 8;
                    if (AudioWaveFormat.BitsPerSample == 16)
                    {
                        // Dividing by 32768 maps a 16-bit sample into -1..1.
                        sample += BitConverter.ToInt16(buffer, position) / (float)(256 * 128);
                    }
                    else if (AudioWaveFormat.BitsPerSample == 24)
                    {
                        Array.Copy(buffer, position, helperBuffer, 1, 3);
                        // The three sample bytes fill the top three bytes of helperBuffer, so the
                        // sign is kept; the low byte stays 0. Dividing by 2^31 maps it into -1..1.
                        sample += BitConverter.ToInt32(helperBuffer, 0) / 2147483648f;
                    }
                    else
                    {
                        // Any other bit depth is read as 32-bit float samples.
                        sample += BitConverter.ToSingle(buffer, position);
                    }
                }

                // This divides the channel sum by Channels / Multiplier. With 2 channels and a
                // Multiplier of 2 the divisor is 1, so the sum is kept as is.
                sample /= AudioWaveFormat.Channels / Settings.Current.Multiplier;

                sumSquared += sample * sample;
            }

            var rms = Math.Sqrt(sumSquared / CapturedAudioBuffer.BytesRecorded);

            // An rms of 1 gives 92.8 dB, and an rms of 0.01 gives 92.8 - 40 = 52.8 dB.
            var decibel = 92.8 + 20 * Math.Log10(rms);
            // Silence gives rms 0 and log10(0) = -infinity, which this clamp turns into 0.
            if (decibel < 0)
            {
                decibel = 0;
            }

            return decibel;
        }

        private double[] CountDecibelMultiChannel()
        {
            if (CapturedAudioBuffer == null || CapturedAudioBuffer.BytesRecorded == 0)
            {
                // Returning null makes Draw show a single meter using the stored decibel instead.
                return null;
            }

            var data = CapturedAudioBuffer.GetBuffer();
            var size = CapturedAudioBuffer.BytesRecorded;

            var channels = AudioWaveFormat.Channels;
            var bytesPerSample = AudioWaveFormat.BitsPerSample / 8;
            var bytesPerChunk = channels * bytesPerSample;
            byte[] helperBuffer = new byte[4];

            // A positive ChannelCount below the device's channel count limits how many meters
            // appear.
            if (parameters.ChannelCount > 0 && parameters.ChannelCount < channels)
            {
                channels = (short)parameters.ChannelCount;
            }

            var sumSquaredPerChannel = new double[channels];
            // The stride still uses the full device channel count, so when channels is capped, the
            // extra channels of each frame are skipped.
            for (int i = 0; i < size - bytesPerChunk && i < data.Length - bytesPerChunk; i += bytesPerChunk)
            {
                double sample = 0;
                for (int j = 0; j < channels; j++)
                {
                    var position = i + j * bytesPerSample;
                    if (AudioWaveFormat.BitsPerSample == 16)
                    {
                        // Each channel's sample is assigned rather than added, so channels stay
                        // separate.
                        sample = BitConverter.ToInt16(data, position) / (float)(256 * 128);
                    }
                    else if (AudioWaveFormat.BitsPerSample == 24)
                    {
                        Array.Copy(data, position, helperBuffer, 1, 3);
                        sample = BitConverter.ToInt32(helperBuffer, 0) / 2147483648f;
                    }
                    else
                    {
                        sample = BitConverter.ToSingle(data, position);
                    }

                    sample *= Settings.Current.Multiplier;
                    sumSquaredPerChannel[j] += sample * sample;
                }
            }

            var decibels = new double[channels];
            for (int i = 0; i < decibels.Length; i++)
            {
                // Same level formula and zero clamp as in CountDecibel, applied per channel.
                var rms = Math.Sqrt(sumSquaredPerChannel[i] / size);

                decibels[i] = 92.8 + 20 * Math.Log10(rms);
                if (decibels[i] < 0)
                {
                    decibels[i] = 0;
                }
            }

            return decibels;
        }

        private void Draw()
        {
            using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
            {
                if (customBackground.IsActive)
                {
                    customBackground.Draw(ds, Width, Height);
                }
                else
                {
                    using (CanvasImageBrush backgroundBrush = new CanvasImageBrush(ds, backgroundImage))
                    {
                        // Wrap tiles the background bitmap across the whole view instead of
                        // stretching it.
                        backgroundBrush.ExtendX = backgroundBrush.ExtendY = CanvasEdgeBehavior.Wrap;
                        ds.FillRectangle(0, 0, Width, Height, backgroundBrush);
                    }
                }

                // Digits go into commandList and needle shadows into shadowsCommandList while the
                // meters draw directly. Both lists are then blurred and composited over the
                // meters. Win2D cannot draw a list whose session is still open, so both sessions
                // are closed before the blurs read the lists.
                using (var commandList = new CanvasCommandList(ds))
                {
                    using (digitShadowsSession = commandList.CreateDrawingSession())
                    {
                        using (var shadowsCommandList = new CanvasCommandList(ds))
                        {
                            using (needleShadowsSession = shadowsCommandList.CreateDrawingSession())
                            {
                                if (parameters.IsMultiChannel && decibels != null)
                                {
                                    // quadSize is the side of the largest square cell that still
                                    // fits decibels.Length cells on the view.
                                    var quadSize = GetQuadSizeToFillRect(Width, Height, decibels.Length);
                                    var i = 0;
                                    // Half of the leftover space goes on each side to center the
                                    // grid. For a 1000-wide view and 300-pixel cells, 1000 % 300 =
                                    // 100, so centers fall at 200, 500 and 800.
                                    var x = quadSize / 2 + Width % quadSize / 2;
                                    var y = quadSize / 2 + Height % quadSize / 2;
                                    for (; i < decibels.Length; i++)
                                    {
                                        // The meter fills 98% of its cell, leaving a small gap
                                        // between neighbors.
                                        DrawMeter(ds, decibels[i], new Vector2(x, y), quadSize * 0.98f / 1000f);
                                        x += quadSize;
                                        // When the next center would push a meter past the right
                                        // edge, it wraps to the start of the next row.
                                        if (x > Width - quadSize / 2)
                                        {
                                            x = quadSize / 2 + Width % quadSize / 2;
                                            y += quadSize;
                                        }
                                    }
                                }
                                else
                                {
                                    DrawMeter(ds, decibel, new Vector2(Width / 2, Height / 2), permille);
                                }
                                digitShadowsSession.Dispose();
                                needleShadowsSession.Dispose();

                                using (var gaussianBlur = new GaussianBlurEffect())
                                {
                                    gaussianBlur.Source = commandList;
                                    // The digit glow scales with the view through permille, while
                                    // the needle-shadow blur below stays a fixed 5.
                                    gaussianBlur.BlurAmount = 8 * permille;
                                    ds.DrawImage(gaussianBlur);
                                }

                                using (var gaussianBlur = new GaussianBlurEffect())
                                {
                                    gaussianBlur.Source = shadowsCommandList;
                                    gaussianBlur.BlurAmount = 5;
                                    ds.DrawImage(gaussianBlur);
                                }
                            }
                        }
                    }
                }
            }

            // A sync interval of 0 presents without waiting for the vertical blank.
            SwapChain.Present(0);
        }

        static float GetQuadSizeToFillRect(float width, float height, int quadNumber)
        {
            // n squares of side s need n * s² ≤ width * height, so no side larger than this can
            // fit.
            double maxWidth = (int)Math.Sqrt(width * height / quadNumber);
            IList<int> canditates = new List<int>();
            
            // Candidates are the sizes that fit exactly i cells across the width or down the
            // height.
            for (int i = 1; i <= quadNumber; i++)
            {
                canditates.Add((int)width / i);
                canditates.Add((int)height / i);
            }

            // Candidates are tried from largest to smallest. For 1000x600 with two cells: the
            // bound is 547, so 500 is tried first and 2 * 1 = 2 cells fit, giving 500.
            foreach (var x in canditates.Where(x => x <= maxWidth).Distinct().OrderByDescending(x => x))
            {
                if ((int)(width / x) * (int)(height / x) >= quadNumber)
                {
                    return x;
                }
            }

            // 0 is returned if no candidate fits quadNumber cells.
            return 0;
        }

        private void DrawMeter(CanvasDrawingSession ds, double value, Vector2 center, float scale)
        {

            // The edge ring fills the full 1000-unit square and the face fills the central 950
            // units.
            var edgeSize = 1000 * scale;
            var edgeRect = new Rect(center.X - edgeSize / 2, center.Y - edgeSize / 2, edgeSize, edgeSize);
            ds.DrawImage(meterEdgeImage, edgeRect);

            var centerSize = 950 * scale;
            var centerRect = new Rect(center.X - centerSize / 2, center.Y - centerSize / 2, centerSize, centerSize);
            ds.DrawImage(meterCenterImage, centerRect);

            // The needle and digits are drawn after both images so they appear on top of the face.
            DrawNeedle(ds, value, center, scale);

            DrawDigits(ds, value, center, scale);
        }

        private void DrawNeedle(CanvasDrawingSession ds, double value, Vector2 center, float scale)
        {
            // The value is used as degrees, so each dB turns the needle one degree from a fixed
            // starting angle.
            var alpha = value * Math.PI / 180 - 2.607521902479528;
            var startX = center.X;
            // The pivot sits 100 units above the bottom edge of the meter, that is 400 units below
            // its center.
            var startY = center.Y + 1000 * scale / 2 - 100 * scale;

            // The needle is 450 units long. Screen y grows downward, so a larger angle turns the
            // needle clockwise.
            var endX = (float)(startX + 450 * scale * Math.Cos(alpha));
            var endY = (float)(startY + 450 * scale * Math.Sin(alpha));

            var thickness = 5 * scale;
            var shadowOffset = 8 * scale;

            using (CanvasStrokeStyle style = new CanvasStrokeStyle() { EndCap = CanvasCapStyle.Round })
            {
                // The shadow's start is shifted only in x and its end in both x and y, so the
                // shadow fans out toward the tip.
                needleShadowsSession.DrawLine(startX + shadowOffset, startY, 
                    endX + shadowOffset, endY + shadowOffset, Colors.Black, thickness, style);
                ds.DrawLine(startX, startY, endX, endY, 
                    Color.FromArgb(255, 180, 30, 30), thickness, style);
            }
        }

        private void DrawDigits(CanvasDrawingSession ds, double value, Vector2 center, float scale)
        {
            // The value is rounded to a whole number of at least two digits: 52.8 shows "53" and 7
            // shows "07".
            var text = value.ToString("00", CultureInfo.InvariantCulture);
            using (CanvasTextFormat textFormat = new CanvasTextFormat())
            {
                textFormat.FontSize = 60 * scale;
                textFormat.FontFamily = "/Visual-resources/Decibel/Digital System.ttf#Digital System";
                textFormat.WordWrapping = CanvasWordWrapping.NoWrap;

                Rect textRect;
                // Measuring a fixed "00" rather than the actual text keeps the readout from
                // shifting as the digits change.
                using (CanvasTextLayout textLayout = new CanvasTextLayout(ds, "00", textFormat, 0.0f, 0.0f))
                {
                    textRect = textLayout.DrawBounds;
                }

                // The text is vertically centered 55 units above the meter's bottom edge and
                // horizontally centered on the meter.
                var textY = center.Y + 1000 * scale / 2 - 55 * scale - (float)textRect.Height / 2;
                var textX = center.X - (float)textRect.Width / 2;

                textFormat.FontWeight = FontWeights.Bold;
                // A bold bright-red copy goes into the list that Draw blurs into a glow.
                digitShadowsSession.DrawText(text, textX, textY, Colors.Red, textFormat);

                textFormat.FontWeight = FontWeights.Light;
                // A light, darker-red copy is drawn sharply at the same spot onto the meter.
                ds.DrawText(text, textX, textY, Color.FromArgb(255, 220, 30, 30), textFormat);
            }
        }

    }
}
