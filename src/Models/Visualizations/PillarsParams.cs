using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Params for Pillars visualization: an optional skybox of the user's (a .dds cube map).
    /// </summary>
    public class PillarsParams : BindableBase, IParams
    {
        private bool isCustomSkybox;
        private string skyboxFileName;

        public bool IsCustomSkybox
        {
            get { return isCustomSkybox; }
            set
            {
                SetProperty(ref isCustomSkybox, value);
                ApplicationData.Current.LocalSettings.Values["pillars.isCustomSkybox"] = value;
            }
        }

        public string SkyboxFileName
        {
            get { return skyboxFileName; }
            set
            {
                SetProperty(ref skyboxFileName, value);
                ApplicationData.Current.LocalSettings.Values["pillars.skyboxFileName"] = value;
            }
        }

        /// <summary>
        /// Fields are assigned directly, so loading writes nothing back.
        /// </summary>
        public PillarsParams()
        {
            this.isCustomSkybox = false;
            this.skyboxFileName = "";

            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.TryGetBool("pillars.isCustomSkybox", ref isCustomSkybox);
            settings.TryGetString("pillars.skyboxFileName", ref skyboxFileName);
        }

        public void ResetDefaults()
        {
            IsCustomSkybox = false;
            SkyboxFileName = "";
        }

        /// <summary>
        /// Handler for choose skybox action; a cancelled pick leaves the skybox unchanged.
        /// </summary>
        public void ContinueChooseSkybox(Windows.ApplicationModel.Activation.FileOpenPickerContinuationEventArgs args)
        {
            if (args.Files.Count > 0)
            {
                var file = args.Files[0];
                Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.AddOrReplace("PillarsSkyboxToken", file);
                SkyboxFileName = file.Path;
            }
        }
    }
}
