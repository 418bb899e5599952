/*
 * Holds the ripple visualization's color options and keeps each one in local app settings. The
 * constructor sets defaults and then replaces them with any stored values. Each property setter
 * raises change notification and writes the new value back under its own key.
 */
namespace Obdera.Models.Visualizations
{
    using Obdera.Common;
    using Obdera.Common.Extensions;
    using System;
    using System.Globalization;
    using Windows.Storage;
    using Windows.UI;

    public class RippleParams : BindableBase, IParams
    {
        #region Variables

        bool isColorUserDefined;
        Color userColor;
        TimeSpan changeColorPeriod;

        #endregion

        #region Properties

        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set
            {
                SetProperty(ref isColorUserDefined, value);
                ApplicationData.Current.LocalSettings.Values["ripple.cstmc"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                ApplicationData.Current.LocalSettings.Values["ripple.c"] = value.ToString();
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                ApplicationData.Current.LocalSettings.Values["ripple.cperiod"] = value.TotalSeconds;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Fields are assigned directly, so loading raises no notifications and writes nothing back
        /// to settings.
        /// </summary>
        public RippleParams()
        {
            //Defaults
            this.changeColorPeriod = TimeSpan.FromSeconds(30);
            this.isColorUserDefined = false;
            this.userColor = Colors.DodgerBlue;

            //Load
            var settings = ApplicationData.Current.LocalSettings.Values;
            // The period is stored as total seconds and read back with the invariant culture.
            if (settings.ContainsKey("ripple.cperiod")) { this.changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["ripple.cperiod"], CultureInfo.InvariantCulture)); }
            settings.TryGetBool("ripple.cstmc", ref this.isColorUserDefined);
            settings.TryGetColor("ripple.c", ref this.userColor);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Unlike the constructor, this goes through the property setters, so bound views are
        /// notified and the defaults overwrite the stored values.
        /// </summary>
        public void ResetDefaults()
        {
            this.ChangeColorPeriod = TimeSpan.FromSeconds(30);
            this.IsColorUserDefined = false;
            this.UserColor = Colors.DodgerBlue;
        }

        #endregion
    }
}
