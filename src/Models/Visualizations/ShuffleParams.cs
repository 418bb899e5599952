using System;
using System.Globalization;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Shuffle visualization: the image folder, how long each image stays, and the colour.
    /// </summary>
    public class ShuffleParams : BindableBase, IParams
    {
        private bool isCustomFolder;
        private string folderPath;
        private int imagePeriod;
        private bool isStroboscope;
        private bool isColorUserDefined;
        private Color userColor;
        private TimeSpan changeColorPeriod;

        /// <summary>
        /// Images come from FolderPath when set, else from the app's own folder.
        /// </summary>
        public bool IsCustomFolder
        {
            get { return isCustomFolder; }
            set
            {
                SetProperty(ref isCustomFolder, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.isCustomFolder"] = value;
            }
        }

        public string FolderPath
        {
            get { return folderPath; }
            set
            {
                SetProperty(ref folderPath, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.folderPath"] = value;
            }
        }

        /// <summary>
        /// How long each image is shown, in milliseconds.
        /// </summary>
        public int ImagePeriod
        {
            get { return imagePeriod; }
            set
            {
                SetProperty(ref imagePeriod, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.imagePeriod"] = value;
            }
        }

        public bool IsStroboscope
        {
            get { return isStroboscope; }
            set
            {
                SetProperty(ref isStroboscope, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.isStroboscope"] = value;
            }
        }

        public bool IsColorUserDefined
        {
            get { return isColorUserDefined; }
            set
            {
                SetProperty(ref isColorUserDefined, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.isColorDefined"] = value;
            }
        }

        public Color UserColor
        {
            get { return userColor; }
            set
            {
                SetProperty(ref userColor, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.color"] = value.ToString();
            }
        }

        public TimeSpan ChangeColorPeriod
        {
            get { return changeColorPeriod; }
            set
            {
                SetProperty(ref changeColorPeriod, value);
                ApplicationData.Current.LocalSettings.Values["shuffle.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Fields are assigned directly, so loading writes nothing back.
        /// </summary>
        public ShuffleParams()
        {
            this.isCustomFolder = false;
            this.folderPath = "";
            this.imagePeriod = 500;
            this.isStroboscope = false;
            this.isColorUserDefined = false;
            this.userColor = Colors.DodgerBlue;
            this.changeColorPeriod = TimeSpan.FromSeconds(30);

            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetBool("shuffle.isCustomFolder", ref isCustomFolder);
            settings.TryGetString("shuffle.folderPath", ref folderPath);
            settings.TryGetInt32("shuffle.imagePeriod", ref imagePeriod);
            settings.TryGetBool("shuffle.isStroboscope", ref isStroboscope);
            settings.TryGetBool("shuffle.isColorDefined", ref isColorUserDefined);
            settings.TryGetColor("shuffle.color", ref userColor);
            if (settings.ContainsKey("shuffle.changeColorPeriod"))
            {
                changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["shuffle.changeColorPeriod"], CultureInfo.InvariantCulture));
            }
        }

        public void ResetDefaults()
        {
            IsCustomFolder = false;
            FolderPath = "";
            ImagePeriod = 500;
            IsStroboscope = false;
            IsColorUserDefined = false;
            UserColor = Colors.DodgerBlue;
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Handler for choose folder action: the picked folder becomes the image folder; a
        /// cancelled pick leaves it unchanged.
        /// </summary>
        public void ContinueChooseFolder(Windows.ApplicationModel.Activation.FolderPickerContinuationEventArgs args)
        {
            if (args.Folder != null)
            {
                Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.AddOrReplace("ShuffleFolderToken", args.Folder);
                FolderPath = args.Folder.Path;
                IsCustomFolder = true;
            }
        }
    }
}
