/*
 * Holds the night visualization's color settings: a flag for using a custom color, the color
 * itself (default white) and a color-change period (default 30 seconds). The values live in local
 * settings under night-prefixed keys. The constructor loads any stored values straight into the
 * fields, while each setter calls SetProperty and then writes storage. As a result, ResetDefaults
 * saves the defaults as well as assigning them.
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
    public class NightParams : BindableBase, IParams
    {
        private bool isColorUserDefined;
        private Color userColor;
        private TimeSpan changeColorPeriod;

        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set 
            {
                SetProperty(ref isColorUserDefined, value);
                ApplicationData.Current.LocalSettings.Values["night.cstmc"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set 
            {
                SetProperty(ref userColor, value);
                // The color is saved in its string form under night.c, the key the constructor
                // passes to TryGetColor.
                ApplicationData.Current.LocalSettings.Values["night.c"] = value.ToString();
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            { 
                SetProperty(ref changeColorPeriod, value);
                ApplicationData.Current.LocalSettings.Values["night.cperiod"] = value.TotalSeconds;
            }
        }

        public NightParams()
        {
            changeColorPeriod = TimeSpan.FromSeconds(30);
            isColorUserDefined = false;
            userColor = Colors.White;

            var settings = ApplicationData.Current.LocalSettings.Values;
            if (settings.ContainsKey("night.cperiod"))
                changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["night.cperiod"], global::System.Globalization.CultureInfo.InvariantCulture));
            settings.TryGetBool("night.cstmc", ref isColorUserDefined);
            settings.TryGetColor("night.c", ref userColor);
        }

        public void ResetDefaults()
        {
            this.ChangeColorPeriod = TimeSpan.FromSeconds(30);
            this.IsColorUserDefined = false;
            this.UserColor = Colors.White;
        }
    }
}
