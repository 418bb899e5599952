/*
 * Holds the bars visualization's settings (brush kind, user color and bar count) and keeps them in
 * step with the app's local settings under "bars." keys. The constructor sets defaults in the
 * backing fields and then replaces them with whatever is stored. Each setter, and so
 * ResetDefaults, writes the new value straight back.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Bars visualizaton
    /// </summary>
    public class BarsParams : BindableBase, IParams
    {
        private BarsBrushType brush;
        private Color userColor;
        private int count;
        public void ResetDefaults()
        {
            Brush = BarsBrushType.Horizontal;
            UserColor = Colors.Aqua;
            Count = 64;
        }

        public BarsBrushType Brush
        {
            get { return brush; }
            set
            {
                SetProperty(ref brush, value);
                ApplicationData.Current.LocalSettings.Values["bars.brush"] = (int)value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                // The color is saved as its string form, which TryGetColor reads back in the
                // constructor.
                ApplicationData.Current.LocalSettings.Values["bars.color"] = value.ToString();
            }
        }

        public int Count
        {
            get { return count; }
            set
            {
                SetProperty(ref count, value);
                // The count is stored as given, with no range check.
                ApplicationData.Current.LocalSettings.Values["bars.count"] = value;
            }
        }

        public BarsParams()
        {
            this.brush = BarsBrushType.Horizontal;
            this.userColor = Colors.Aqua;
            this.count = 64;



            var settings = ApplicationData.Current.LocalSettings.Values;
            // The default Horizontal is replaced only when the key exists; the stored integer is
            // cast to the enum unchecked.
            if (settings.ContainsKey("bars.brush"))
            {
                this.brush = (BarsBrushType)Convert.ToInt32(settings["bars.brush"], System.Globalization.CultureInfo.InvariantCulture);
            }
            settings.TryGetColor("bars.color", ref userColor);
            settings.TryGetInt32("bars.count", ref count);
        }
    }
}
