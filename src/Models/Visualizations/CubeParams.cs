/*
 * Holds the cube visualization's settings: whether a user-chosen color is used, that color
 * (default RoyalBlue) and the color-change period (default 30 seconds). Each value is mirrored in
 * the app's local settings. The constructor writes the fields directly when it loads stored
 * values, so loading never writes back to storage. Each setter calls SetProperty and then stores
 * the value every time, so ResetDefaults, which goes through the setters, also persists the
 * defaults.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml.Media;
using Obdera.Common;
using Obdera.Common.Extensions;

namespace Obdera.Models.Visualizations
{
    public class CubeParams : BindableBase, IParams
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
                ApplicationData.Current.LocalSettings.Values["cube.isColorDefined"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                // The color is kept as its string form under this key, and the constructor passes
                // that key to TryGetColor.
                ApplicationData.Current.LocalSettings.Values["cube.color"] = value.ToString();
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                // The period is stored as a double count of seconds, so a 90-second period becomes
                // 90.0, which the constructor reads back with the invariant culture.
                ApplicationData.Current.LocalSettings.Values["cube.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        public CubeParams()
        {
            changeColorPeriod = TimeSpan.FromSeconds(30);
            isColorUserDefined = false;
            userColor = Colors.RoyalBlue;

            var settings = ApplicationData.Current.LocalSettings.Values;
            if (settings.ContainsKey("cube.changeColorPeriod"))
            {
                changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["cube.changeColorPeriod"], global::System.Globalization.CultureInfo.InvariantCulture));
            }
            settings.TryGetBool("cube.isColorDefined", ref isColorUserDefined);
            settings.TryGetColor("cube.color", ref userColor);
        }

        public void ResetDefaults()
        {
            this.ChangeColorPeriod = TimeSpan.FromSeconds(30);
            this.IsColorUserDefined = false;
            this.UserColor = Colors.RoyalBlue;
        }
    }
}
