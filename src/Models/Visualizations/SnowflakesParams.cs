/*
 * Holds the snowflakes visualization's color settings: whether the user color is used, that color,
 * and the period between automatic color changes. The constructor puts defaults in the backing
 * fields and then overrides them from the "snowflakes." keys in local settings. Every setter, and
 * so ResetDefaults, writes its new value back.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Snowflakes visualizaton
    /// </summary>
    public class SnowflakesParams : BindableBase, IParams
    {
        private bool isColorUserDefined;
        private Color userColor;
        private TimeSpan changeColorPeriod;
        public void ResetDefaults()
        {
            ChangeColorPeriod = TimeSpan.FromSeconds(30.0);
            // The default is to use the user color, RoyalBlue, with a 30-second change period.
            IsColorUserDefined = true;
            UserColor = Colors.RoyalBlue;
        }

        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set
            {
                SetProperty(ref isColorUserDefined, value);
                ApplicationData.Current.LocalSettings.Values["snowflakes.isColorDefined"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                ApplicationData.Current.LocalSettings.Values["snowflakes.color"] = value.ToString();
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                // Stored as seconds so that the constructor can rebuild it with
                // TimeSpan.FromSeconds; 30 seconds is saved as 30.0.
                ApplicationData.Current.LocalSettings.Values["snowflakes.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        public SnowflakesParams()
        {
            this.changeColorPeriod = TimeSpan.FromSeconds(30.0);
            this.isColorUserDefined = true;
            this.userColor = Colors.RoyalBlue;



            var settings = ApplicationData.Current.LocalSettings.Values;
            // Without the key the 30-second default stays.
            if (settings.ContainsKey("snowflakes.changeColorPeriod"))
            {
                this.changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["snowflakes.changeColorPeriod"], System.Globalization.CultureInfo.InvariantCulture));
            }
            settings.TryGetBool("snowflakes.isColorDefined", ref isColorUserDefined);
            settings.TryGetColor("snowflakes.color", ref userColor);
        }
    }
}
