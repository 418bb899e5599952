/*
 * Holds whether the strings visualization uses a user-defined color, and which color, in local
 * settings under "strings." keys. The constructor applies stored values over the defaults, and the
 * setters write changes back.
 */
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Strings visualizaton
    /// </summary>
    public class StringsParams : BindableBase, IParams
    {
        private bool isColorUserDefined;
        private Color userColor;
        public void ResetDefaults()
        {
            IsColorUserDefined = false;
            UserColor = Colors.BlueViolet;
        }

        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set
            {
                SetProperty(ref isColorUserDefined, value);
                ApplicationData.Current.LocalSettings.Values["strings.isColorDefined"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                // The color is saved as its string form and read back by TryGetColor in the
                // constructor.
                ApplicationData.Current.LocalSettings.Values["strings.color"] = value.ToString();
            }
        }

        public StringsParams()
        {
            // Assigning the fields rather than the properties keeps construction from writing to
            // local settings.
            this.isColorUserDefined = false;
            this.userColor = Colors.BlueViolet;



            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetBool("strings.isColorDefined", ref isColorUserDefined);
            settings.TryGetColor("strings.color", ref userColor);
        }
    }
}
