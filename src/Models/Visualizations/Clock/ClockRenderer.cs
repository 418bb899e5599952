using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.UI;

namespace Obdera.Models.Visualizations.Clock
{
    /// <summary>
    /// Draws an analogue clock centred on the screen: a dial with twelve hour marks and the hour, minute and second
    /// hands. Calculate reads the time on the timer thread; Render draws the last result on the UI thread.
    /// </summary>
    public class ClockRenderer
    {
        private Vector2 center;
        private float radius;
        private float resolutionScale;
        private Vector2 hourHand;
        private Vector2 minuteHand;
        private Vector2 secondHand;

        public ClockRenderer(float width, float height)
        {
            SizeChanged(width, height);
            Calculate();
        }

        public void SizeChanged(float width, float height)
        {
            center = new Vector2(width / 2.0f, height / 2.0f);
            // Inside the innermost arc ring of the visualization, whose radius is half the shorter side.
            radius = Math.Min(width, height) / 3.0f;
            // The same 1440-pixel reference as the visualization uses for its strokes.
            resolutionScale = (float)Math.Sqrt(width * height) / 1440.0f;
        }

        public void Calculate()
        {
            var now = DateTime.Now;
            float seconds = now.Second + now.Millisecond / 1000.0f;
            float minutes = now.Minute + seconds / 60.0f;
            float hours = now.Hour % 12 + minutes / 60.0f;
            secondHand = Hand(seconds / 60.0f, 0.9f);
            minuteHand = Hand(minutes / 60.0f, 0.8f);
            hourHand = Hand(hours / 12.0f, 0.5f);
        }

        /// <summary>
        /// A hand as an offset from the centre: the part of a full turn clockwise from twelve o'clock, and the length
        /// as a part of the radius.
        /// </summary>
        private Vector2 Hand(float turn, float length)
        {
            double angle = turn * 2 * Math.PI - Math.PI / 2;
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * radius * length;
        }

        /// <summary>
        /// Size multiplies the stroke widths: the glow pass draws thicker strokes under the sharp pass at size 1.
        /// </summary>
        public void Render(CanvasDrawingSession ds, float size)
        {
            var color = Color.FromArgb(192, 255, 255, 255);
            float stroke = 4.0f * resolutionScale * size;
            ds.DrawCircle(center, radius, color, stroke);
            for (int i = 0; i < 12; i++)
            {
                var mark = Hand(i / 12.0f, 1.0f);
                ds.DrawLine(center + mark * 0.9f, center + mark, color, stroke);
            }
            ds.DrawLine(center, center + hourHand, color, 3.0f * stroke);
            ds.DrawLine(center, center + minuteHand, color, 2.0f * stroke);
            ds.DrawLine(center, center + secondHand, Color.FromArgb(192, 255, 64, 64), stroke);
            ds.FillCircle(center, 2.0f * stroke, color);
        }
    }
}
