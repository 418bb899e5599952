/*
 * Holds the 3D bars visualization's two settings, specular lighting and bar order, and mirrors
 * each into the app's local settings under "bars3d." keys. The constructor puts defaults in the
 * backing fields and then overrides them from stored values. The setters, and so ResetDefaults,
 * write every change back.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Bars3D visualizaton
    /// </summary>
    public class Bars3DParams : BindableBase, IParams
    {
        private bool isSpecularEnabled;
        private Bars3DOrderType orderType;
        /// <summary>
        /// Goes through the setters rather than the fields, so each default is also passed to
        /// SetProperty and written back to local settings.
        /// </summary>
        public void ResetDefaults()
        {
            IsSpecularEnabled = true;
            OrderType = Bars3DOrderType.Square;
        }

        public bool IsSpecularEnabled
        {
            get { return isSpecularEnabled; }
            set
            {
                SetProperty(ref isSpecularEnabled, value);
                ApplicationData.Current.LocalSettings.Values["bars3d.isSpecularEnabled"] = value;
            }
        }

        public Bars3DOrderType OrderType
        {
            get { return orderType; }
            set
            {
                SetProperty(ref orderType, value);
                // The enum is stored as its integer value, and the constructor casts it back
                // without checking that it names a defined member.
                ApplicationData.Current.LocalSettings.Values["bars3d.orderType"] = (int)value;
            }
        }

        public Bars3DParams()
        {
            this.isSpecularEnabled = true;
            this.orderType = Bars3DOrderType.Square;



            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetBool("bars3d.isSpecularEnabled", ref isSpecularEnabled);
            if (settings.ContainsKey("bars3d.orderType"))
            {
                this.orderType = (Bars3DOrderType)Convert.ToInt32(settings["bars3d.orderType"], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
