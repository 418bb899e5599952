/*
 * Holds the rose visualization's brush settings (brush kind, color change period and user color)
 * and exposes them through ILasersBrushParams, stored under "rose." keys. The constructor sets
 * defaults in the backing fields and then replaces them with stored values. The setters, and so
 * ResetDefaults, write every change back.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Rose visualizaton
    /// </summary>
    public class RoseParams : BindableBase, ILasersBrushParams, IParams
    {
        private LasersBrushType brush;
        private TimeSpan changeColorPeriod;
        private Color userColor;
        public void ResetDefaults()
        {
            // Sets the Single brush, a five-second period and the fixed user color; each setter
            // persists its value.
            Brush = LasersBrushType.Single;
            ChangeColorPeriod = TimeSpan.FromSeconds(5.0);
            UserColor = Color.FromArgb(255, 50, 200, 255);
        }

        public LasersBrushType Brush
        {
            get { return brush; }
            set
            {
                SetProperty(ref brush, value);
                // Saved as the enum's integer; the constructor casts it back without checking that
                // it is a defined member.
                ApplicationData.Current.LocalSettings.Values["rose.brush"] = (int)value;
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                ApplicationData.Current.LocalSettings.Values["rose.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                ApplicationData.Current.LocalSettings.Values["rose.color"] = value.ToString();
            }
        }

        public RoseParams()
        {
            this.brush = LasersBrushType.Single;
            this.changeColorPeriod = TimeSpan.FromSeconds(5.0);
            this.userColor = Color.FromArgb(255, 50, 200, 255);



            var settings = ApplicationData.Current.LocalSettings.Values;
            if (settings.ContainsKey("rose.brush"))
            {
                this.brush = (LasersBrushType)Convert.ToInt32(settings["rose.brush"], System.Globalization.CultureInfo.InvariantCulture);
            }
            if (settings.ContainsKey("rose.changeColorPeriod"))
            {
                // The saved seconds become the period again, so 5.0 gives five seconds; without
                // the key the default stays.
                this.changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["rose.changeColorPeriod"], System.Globalization.CultureInfo.InvariantCulture));
            }
            settings.TryGetColor("rose.color", ref userColor);
        }
    }
}
