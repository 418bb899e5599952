/*
 * Same rotation logic as the Windows.UI version, but it holds SharpDX colors, and the custom color
 * passed in as a Windows.UI color is converted through ColorFromUI. Repeated ComputeColor calls
 * fade the color toward a random palette entry that is re-chosen after each change period.
 */
using System;
using SharpDX;

namespace Obdera.Models
{
    public class ColorRotatorDX
    {
        private Color color;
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
        /// The palette is already in SharpDX form, and only the custom color needs conversion; the
        /// array must be non-empty because the random index is used directly.
        /// </summary>
        public ColorRotatorDX(Windows.UI.Color initColor,bool useCustomColor,double changePeriod,Color[] colors)
        {
            colorList = colors;
            colorNumber =(byte)Common.Utilities.Random.Next(0, colorList.Length);
            isCustomColor = useCustomColor;
            changeColorPeriod = changePeriod;
            color = isCustomColor ? Common.DXUtils.Tools.ColorFromUI(initColor):colorList[colorNumber];
            colorChangedTime = DateTime.Now;
        }

        /// <summary>
        /// The change timer is not reset here, so a shorter period can trigger a new target on the
        /// next ComputeColor call.
        /// </summary>
        public void UpdateSettings(Windows.UI.Color initColor, bool useCustomColor, double changePeriod)
        {
            isCustomColor = useCustomColor;
            changeColorPeriod = changePeriod;
            if(isCustomColor)
            {
                color = Common.DXUtils.Tools.ColorFromUI(initColor);
            }
        }

        public void ComputeColor()
        {
            if (!isCustomColor)
            {
                // The period is compared in seconds against the time of the last target change.
                if ((DateTime.Now - colorChangedTime).TotalSeconds >= changeColorPeriod)
                {
                    colorChangedTime = DateTime.Now;
                    colorNumber = (byte)Common.Utilities.Random.Next(0, colorList.Length);
                }

                if (!color.Equals(colorList[colorNumber]))
                {
                    Color c = colorList[colorNumber];
                    if (c.R != color.R)
                    {
                        // The sign cast to byte with wrapping addition moves the channel one step
                        // in either direction: G=3, target 0 gives 3+255, stored as 2.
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
    }
}
