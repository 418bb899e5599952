/*
 * Holds the eclipse visualization's settings: whether a custom logo is used and its file path, a
 * seven-entry set of edge colors, the edge style, and whether spots are shown. Each setter writes
 * its value to local settings under an "eclipse." key. The edge colors are saved by SaveEdgeColors
 * as one comma-joined string and come back through LoadEdgeColors, which overwrites the default
 * array in place. ContinueChooseLogo takes a file picker result, keeps access to the chosen file
 * and stores its path.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.UI;
namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Eclipse visualizaton
    /// </summary>
    public class EclipseParams : BindableBase, IParams
    {
        private bool isCustomLogo;
        private string logoFileName;
        private Color[] edgeColors;
        private EclipseEdgeType edgeType;
        private bool spotsEnabled;
        /// <summary>
        /// Uses the setters, so every default is written back; EdgeColors receives a fresh array,
        /// which replaces the stored list as a whole.
        /// </summary>
        public void ResetDefaults()
        {
            IsCustomLogo = false;
            LogoFileName = "";
            EdgeColors = new[]
            {
                Colors.White,
                Colors.Yellow,
                Colors.Red,
                Colors.Violet,
                Colors.Blue,
                Colors.Aqua,
                Colors.Lime,
            };
            EdgeType = EclipseEdgeType.Wave;
            SpotsEnabled = true;
        }

        public bool IsCustomLogo
        {
            get { return isCustomLogo; }
            set
            {
                SetProperty(ref isCustomLogo, value);
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["eclipse.isCustomLogo"] = value;
            }
        }
        public string LogoFileName
        {
            get { return logoFileName; }
            set
            {
                SetProperty(ref logoFileName, value);
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["eclipse.logoFileName"] = value;
            }
        }
        public Color[] EdgeColors
        {
            get { return edgeColors; }
            set
            {
                SetProperty(ref edgeColors, value);
                // Only assigning an array saves it; an element changed in place in the returned
                // array is not stored until SaveEdgeColors is called.
                SaveEdgeColors();
            }
        }
        public EclipseEdgeType EdgeType
        {
            get { return edgeType; }
            set
            {
                SetProperty(ref edgeType, value);
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["eclipse.edgeType"] = (int)value;
            }
        }
        public bool SpotsEnabled
        {
            get { return spotsEnabled; }
            set
            {
                SetProperty(ref spotsEnabled, value);
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["eclipse.spts"] = value;
            }
        }
        public EclipseParams()
        {

            this.isCustomLogo = false;
            this.logoFileName = "";
            // The defaults must exist before LoadEdgeColors runs, because it writes into this
            // array by index rather than creating one.
            this.edgeColors = new[]
            {
                Colors.White,
                Colors.Yellow,
                Colors.Red,
                Colors.Violet,
                Colors.Blue,
                Colors.Aqua,
                Colors.Lime,
            };
            this.edgeType = EclipseEdgeType.Wave;
            this.spotsEnabled = true;



            var settings = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
            settings.TryGetBool("eclipse.isCustomLogo", ref isCustomLogo);
            settings.TryGetString("eclipse.logoFileName", ref logoFileName);
            LoadEdgeColors(settings);
            if (settings.ContainsKey("eclipse.edgeType"))
            {
                edgeType = (EclipseEdgeType)Convert.ToInt32(settings["eclipse.edgeType"], System.Globalization.CultureInfo.InvariantCulture);
            }
            settings.TryGetBool("eclipse.spts", ref spotsEnabled);
        }

        public void SaveEdgeColors()
        {
            // Each Color becomes its string form and the parts are joined with commas, so seven
            // colors give seven comma-separated entries.
            Windows.Storage.ApplicationData.Current.LocalSettings.Values["eclipse.clrs"] = string.Join(",", edgeColors);
        }

        /// <summary>
        /// Load edge colors
        /// If there isn't, use default values
        /// </summary>
        /// <param name="set"></param>
        private void LoadEdgeColors(Windows.Foundation.Collections.IPropertySet set)
        {
            // With no stored list the default colors stay untouched.
            if (set.ContainsKey("eclipse.clrs"))
            {
                var dataString = Convert.ToString(set["eclipse.clrs"], System.Globalization.CultureInfo.InvariantCulture);
                // Empty pieces are dropped, so doubled or trailing commas do not push colors into
                // later slots.
                var colorStrings = dataString.Split(",".ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < colorStrings.Length; i++)
                {
                    // Stored entries fill slots from the start: a list of three colors replaces
                    // slots 0 to 2 and keeps the other four defaults, while entries past the
                    // seventh are ignored.
                    if (i >= edgeColors.Length)
                    {
                        break;
                    }

                    edgeColors[i] = Utilities.GetColorFromString(colorStrings[i]);
                }
            }
        }
        /// <summary>
        /// Handler for choose logo action
        /// </summary>
        /// <param name="args"></param>
        public void ContinueChooseLogo(Windows.ApplicationModel.Activation.FileOpenPickerContinuationEventArgs args)
        {
            // An empty file list, as when the picker is dismissed, leaves the logo settings
            // unchanged.
            if (args.Files.Count > 0)
            {
                var file = args.Files[0];
                // Only the first picked file is used. The future-access list keeps the app's
                // permission to open it later, and the fixed token makes each new pick replace the
                // previous entry.
                Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.AddOrReplace("EclipseLogoToken", file);
                // IsCustomLogo is left as it is; the path is persisted through the LogoFileName
                // setter.
                LogoFileName = file.Path;
            }
        }

    }
}
