/*
 * Holds the nebula visualization's brush type, color-change period and user color, stored in local
 * settings under nebula-prefixed keys. The constructor sets defaults (Single brush, 30 seconds,
 * opaque ARGB 255, 50, 200, 255) and replaces each one found in storage. It assigns fields
 * directly, so nothing is written back during load. The setters forward to SetProperty and then
 * persist every time, and ResetDefaults restores the same defaults through them.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI;
using Obdera.Common;
using Obdera.Common.Extensions;

namespace Obdera.Models.Visualizations
{
    public class NebulaParams : BindableBase, ILasersBrushParams
    {
        private LasersBrushType brush;
        private TimeSpan changeColorPeriod;
        private Color userColor;

        public LasersBrushType Brush
        {
            get { return brush; }
            set
            {
                SetProperty(ref brush, value);
                // The enum is stored as its integer value, and the constructor turns it back into
                // the enum with Convert.ToInt32 and a cast.
                ApplicationData.Current.LocalSettings.Values["nebula.brsh"] = (int)value;
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                ApplicationData.Current.LocalSettings.Values["nebula.cperiod"] = value.TotalSeconds;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                ApplicationData.Current.LocalSettings.Values["nebula.c"] = value.ToString();
            }
        }

        public NebulaParams()
        {
            brush = LasersBrushType.Single;
            changeColorPeriod = TimeSpan.FromSeconds(30);
            userColor = Color.FromArgb(255, 50, 200, 255);

            var settings = ApplicationData.Current.LocalSettings.Values;
            if (settings.ContainsKey("nebula.brsh"))
                brush = (LasersBrushType)Convert.ToInt32(settings["nebula.brsh"], global::System.Globalization.CultureInfo.InvariantCulture);
            if (settings.ContainsKey("nebula.cperiod"))
                changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["nebula.cperiod"], global::System.Globalization.CultureInfo.InvariantCulture));

            // The color is read through TryGetColor by ref, so the default above is the starting
            // value the helper receives.
            settings.TryGetColor("nebula.c", ref userColor);
        }

        public void ResetDefaults()
        {
            this.Brush = LasersBrushType.Single;
            this.ChangeColorPeriod = TimeSpan.FromSeconds(30);
            this.UserColor = Color.FromArgb(255, 50, 200, 255);
        }
    }
}
