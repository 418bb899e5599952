/*
 * Holds the neon visualization's color settings: whether a user color is used, that color, and the
 * period between automatic color changes. Defaults go into the backing fields and are then
 * overridden from the "neon." keys in local settings. Every setter, and so ResetDefaults, writes
 * the new value back.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Neon visualizaton
    /// </summary>
    public class NeonParams : BindableBase, IParams
    {
        private bool isColorUserDefined;
        private Color userColor;
        private TimeSpan changeColorPeriod;
        public void ResetDefaults()
        {
            ChangeColorPeriod = TimeSpan.FromSeconds(30.0);
            IsColorUserDefined = false;
            UserColor = Colors.White;
        }

        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set
            {
                SetProperty(ref isColorUserDefined, value);
                ApplicationData.Current.LocalSettings.Values["neon.isColorDefined"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                ApplicationData.Current.LocalSettings.Values["neon.color"] = value.ToString();
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                // The period is stored as a number of seconds (the 30-second default as 30.0) and
                // is rebuilt with TimeSpan.FromSeconds in the constructor.
                ApplicationData.Current.LocalSettings.Values["neon.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        public NeonParams()
        {
            this.changeColorPeriod = TimeSpan.FromSeconds(30.0);
            this.isColorUserDefined = false;
            this.userColor = Colors.White;



            var settings = ApplicationData.Current.LocalSettings.Values;
            // The 30-second default is replaced only when the key is present; the stored double is
            // read with the invariant culture.
            if (settings.ContainsKey("neon.changeColorPeriod"))
            {
                this.changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["neon.changeColorPeriod"], System.Globalization.CultureInfo.InvariantCulture));
            }
            settings.TryGetBool("neon.isColorDefined", ref isColorUserDefined);
            settings.TryGetColor("neon.color", ref userColor);
        }
    }
}
