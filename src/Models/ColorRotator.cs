/*
 * Keeps a current display color that is either a fixed custom color or, in rotating mode, drifts
 * one step per channel per ComputeColor call toward a randomly chosen entry of the supplied
 * palette. A new random target is picked each time the change period in seconds has elapsed, so
 * callers are expected to call ComputeColor repeatedly and then read Color.
 */
using System;
using Windows.UI;

namespace Obdera.Models
{
    public class ColorRotator
    {
         Color color;
        private readonly Color[] colorList;
        double changeColorPeriod;
        private bool isCustomColor;
        private DateTime colorChangedTime;
        byte colorNumber;

        public Color Color
        {
            get { return color; }
        }

        /// <summary>
        /// The colors array is stored by reference and indexed as 0..Length-1, so it must hold at
        /// least one color; the random index starts as the first target.
        /// </summary>
        public ColorRotator(Color initColor, bool useCustomColor, double changePeriod, Color[] colors)
        {
            colorList = colors;
            colorNumber = (byte)Common.Utilities.Random.Next(0, colorList.Length);
            isCustomColor = useCustomColor;
            changeColorPeriod = changePeriod;
            color = isCustomColor ? initColor: colorList[colorNumber];
            colorChangedTime = DateTime.Now;
        }

        /// <summary>
        /// Switching to custom mode sets the color at once, while switching back keeps the current
        /// color, which then fades toward the current target on later ComputeColor calls.
        /// </summary>
        public void UpdateSettings(Color initColor, bool useCustomColor, double changePeriod)
        {
            isCustomColor = useCustomColor;
            changeColorPeriod = changePeriod;
            if (isCustomColor)
            {
                color =  initColor;
            }
        }

        public void ComputeColor()
        {
            if (!isCustomColor)
            {
                // The new random index may equal the old one, in which case the target does not
                // change.
                if ((DateTime.Now - colorChangedTime).TotalSeconds >= changeColorPeriod)
                {
                    colorChangedTime = DateTime.Now;
                    colorNumber = (byte)Common.Utilities.Random.Next(0, colorList.Length);
                }

                // Only red, green and blue are stepped, so each call moves every channel by at
                // most one, and a full fade can take up to 255 calls.
                if (!color.Equals(colorList[colorNumber]))
                {
                    Color c = colorList[colorNumber];
                    if (c.R != color.R)
                    {
                        // A negative sign cast to byte is 255, and the byte addition wraps, so it
                        // subtracts one: R=10, target 7 gives 10+255=265, stored as 9.
                        color.R += (byte)Math.Sign(c.R - color.R);
                    }
                    if (c.G != color.G)
                    {
                        color.G += (byte)Math.Sign(c.G - color.G);
                    }
                    if (c.B != color.B)
                    {
                        color.B += (byte)Math.Sign(c.B - color.B);
                    }
                }
            }
        }

        public Color[] GetColorList()
        {
            // Returns a copy so callers cannot change the palette that the rotator indexes.
            return (Color[]) colorList.Clone();
        }
    }
}
