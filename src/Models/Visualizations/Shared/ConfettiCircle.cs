/*
 * Creates and moves bouncing confetti circles. GenerateList makes count circles at random spots
 * inside width × height. Each circle gets a random signed speed per axis and a gradient brush from
 * a random half-transparent color to white. Move is then called each step: it adds speed to
 * position and reverses any speed component that carries the circle further past an edge.
 */
using System;
using System.Collections.Generic;

using Windows.UI;

using Obdera.Common;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;

namespace Obdera.Models.Visualizations.Shared
{
    public class ConfettiCircle
    {
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float SpeedX { get; set; }
        public float SpeedY { get; set; }
        public float Radius { get; set; }

        public CanvasLinearGradientBrush Brush { get; set; }

        /// <summary>
        /// The edges are 0 and maxX or maxY. A speed flips only when the circle is past an edge and
        /// still heading outward. A circle that overshoots by several steps therefore turns back
        /// once rather than flipping on every call.
        /// </summary>
        public void Move(float maxX, float maxY)
        {
            PosX += SpeedX;
            PosY += SpeedY;

            if (PosX < 0 && SpeedX < 0)
            {
                SpeedX *= -1;
            }

            if (PosX > maxX && SpeedX > 0)
            {
                SpeedX *= -1;
            }

            if (PosY < 0 && SpeedY < 0)
            {
                SpeedY *= -1;
            }

            if (PosY > maxY && SpeedY > 0)
            {
                SpeedY *= -1;
            }
        }

        public static IList<ConfettiCircle> GenerateList(int count, float width, float height, ICanvasResourceCreator resourceCreator)
        {
            var result = new List<ConfettiCircle>();

            for (var i = 0; i < count; i ++)
            {
                // The magnitude NextDouble() * 2 + 0.1 lies in [0.1, 2.1). Next(2) * 2 - 1 gives
                // -1 or +1. For example, 0.5 and 0 give (1.0 + 0.1) * -1 = -1.1.
                var signSpeedX = (float) ((Utilities.Random.NextDouble() * 2 + 0.1) * (Utilities.Random.Next(2) * 2 - 1));
                var signSpeedY = (float) ((Utilities.Random.NextDouble() * 2 + 0.1) * (Utilities.Random.Next(2) * 2 - 1));

                // The gradient starts at the random color with alpha 128 (RandomColor(128, 128))
                // and ends at white.
                var brush = new CanvasLinearGradientBrush(resourceCreator, new[]
                    {
                        new CanvasGradientStop { Color = RandomColor(128, 128), Position = 0.0f },
                        new CanvasGradientStop { Color = Colors.White, Position = 2.0f }
                    });

                var item = new ConfettiCircle
                {
                    PosX = Utilities.RandomBetween(0, width),
                    PosY = Utilities.RandomBetween(0, height),
                    SpeedX = signSpeedX,
                    SpeedY = signSpeedY,
                    Brush = brush,
                };

                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Draws three random channels. If all of them are below min, one randomly chosen channel
        /// is replaced with min + Next(256 - min), which is at least min. One pass therefore always
        /// ends the loop. With min 128, the new channel lies in 128 to 255. The alpha is passed
        /// through as a byte.
        /// </summary>
        private static Color RandomColor(int min, int alfa)
        {
            var red = (byte)Utilities.Random.Next(256);
            var green = (byte)Utilities.Random.Next(256);
            var blue = (byte)Utilities.Random.Next(256);

            while (red < min && green < min && blue < min)
            {
                var res = (byte) (min + Utilities.Random.Next(256 - min));
                switch (Utilities.Random.Next(3))
                {
                    case 0:
                        red = res;
                        break;
                    case 1:
                        green = res;
                        break;
                    case 2:
                        blue = res;
                        break;
                }
            }

            return Color.FromArgb((byte)alfa, red, green, blue);
        }
    }
}
