/*
 * Drives the pillars settings page: it binds a new PillarsParams, resets its defaults, and lets
 * the user pick a skybox texture file. The pick uses PickSingleFileAndContinue, so the chosen file
 * is not returned here. It is handled after the app resumes, matched by the "ChoosePillarsSkybox"
 * action tag.
 */
using System.Windows.Input;
using Windows.Storage.Pickers;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class PillarsParamsPageViewModel : BindableBase
    {
        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public ICommand ChooseSkyboxCommand { get; set; }
        public PillarsParams Settings { get; set; }

        public PillarsParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.ResetDefaultsCommand = new RelayCommand(ResetDefaults);
            this.ChooseSkyboxCommand = new RelayCommand(ChooseSkybox);

            this.Settings = new PillarsParams();
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ResetDefaults()
        {
            this.Settings.ResetDefaults();
        }

        private void ChooseSkybox()
        {
            var picker = GetDDSPicker();
            picker.ContinuationData["action"] = "ChoosePillarsSkybox";
            picker.PickSingleFileAndContinue();
        }

        private static FileOpenPicker GetDDSPicker()
        {
            // Opens in the pictures library with thumbnails and lists only .dds files, so other
            // image formats cannot be chosen.
            var filePicker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            filePicker.FileTypeFilter.Add(".dds");
            return filePicker;
        }
    }
}
