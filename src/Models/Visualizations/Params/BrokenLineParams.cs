/*
 * Holds the Broken line settings in memory and copies every change into the app's local settings
 * under fixed keys. The constructor puts defaults in the fields, then overwrites them with any
 * stored values. The setters notify bindings and write the new value back, and ResetDefaults goes
 * through those setters.
 */
using System;
using System.Globalization;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations.Params
{
    /// <summary>
    /// Params for Broken line visualization: the colours of its two lines.
    /// </summary>
    public class BrokenLineParams : BindableBase, IParams
    {
        private Color color1;
        private Color color2;
        private bool isColorUserDefined;
        private TimeSpan changeColorPeriod;

        public Color Color1
        {
            get { return color1; }
            set
            {
                SetProperty(ref color1, value);
                // Stored as the colour's string form, which the constructor reads back with
                // TryGetColor under the same key.
                ApplicationData.Current.LocalSettings.Values["brokenLine.color1"] = value.ToString();
            }
        }

        public Color Color2
        {
            get { return color2; }
            set
            {
                SetProperty(ref color2, value);
                ApplicationData.Current.LocalSettings.Values["brokenLine.color2"] = value.ToString();
            }
        }

        /// <summary>
        /// When false both colours rotate through the palette every ChangeColorPeriod.
        /// </summary>
        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set
            {
                SetProperty(ref isColorUserDefined, value);
                // The key differs from the property name, and the constructor reads the same key,
                // so the two must change together.
                ApplicationData.Current.LocalSettings.Values["brokenLine.isColorDefined"] = value;
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                // Stored as a double number of seconds. For example, 30 seconds is saved as 30 and
                // rebuilt with TimeSpan.FromSeconds.
                ApplicationData.Current.LocalSettings.Values["brokenLine.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Fields are assigned directly, so loading writes nothing back.
        /// </summary>
        public BrokenLineParams()
        {
            this.color1 = Color.FromArgb(0xFF, 0xFF, 0x00, 0x00);
            this.color2 = Color.FromArgb(0xFF, 0x00, 0x80, 0xFF);
            this.isColorUserDefined = false;
            this.changeColorPeriod = TimeSpan.FromSeconds(30);

            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetColor("brokenLine.color1", ref color1);
            settings.TryGetColor("brokenLine.color2", ref color2);
            settings.TryGetBool("brokenLine.isColorDefined", ref isColorUserDefined);
            if (settings.ContainsKey("brokenLine.changeColorPeriod"))
            {
                // The invariant culture keeps the conversion independent of the user's number
                // format when the stored value is a string.
                changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["brokenLine.changeColorPeriod"], CultureInfo.InvariantCulture));
            }
        }

        public void ResetDefaults()
        {
            // These are the same defaults as in the constructor. Going through the properties also
            // raises change notifications and overwrites the stored values.
            Color1 = Color.FromArgb(0xFF, 0xFF, 0x00, 0x00);
            Color2 = Color.FromArgb(0xFF, 0x00, 0x80, 0xFF);
            IsColorUserDefined = false;
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
        }
    }
}
