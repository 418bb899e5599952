/*
 * View model for the shuffle settings page. It binds a new ShuffleParams, offers periods from 5
 * seconds to one hour, resets defaults and lets the user choose a folder. The folder is not
 * returned by the call. It arrives after the app resumes from PickFolderAndContinue, identified by
 * the "ChooseShuffleFolder" action tag in the continuation data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Windows.Storage.Pickers;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class ShuffleParamsPageViewModel : BindableBase
    {
        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public ICommand ChooseFolderCommand { get; set; }
        public ShuffleParams Settings { get; set; }
        public IEnumerable<TimeSpan> Periods { get; set; }

        public ShuffleParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.ResetDefaultsCommand = new RelayCommand(ResetDefaults);
            this.ChooseFolderCommand = new RelayCommand(ChooseFolder);

            this.Settings = new ShuffleParams();

            var periods = new short[] {5, 10, 20, 30, 60, 180, 300, 600, 900, 1200, 1800, 3600};
            // This is a lazy projection, so the TimeSpans are recreated on each enumeration.
            this.Periods = periods.Select(x => TimeSpan.FromSeconds(x));
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ResetDefaults()
        {
            this.Settings.ResetDefaults();
        }

        private void ChooseFolder()
        {
            var folderPicker = GetFolderPicker();
            folderPicker.ContinuationData["action"] = "ChooseShuffleFolder";
            folderPicker.PickFolderAndContinue();
        }

        private static FolderPicker GetFolderPicker()
        {
            var picker = new FolderPicker
            {
                ViewMode = PickerViewMode.List,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            // A folder picker needs at least one filter entry; "*" lets files of any type show
            // while browsing.
            picker.FileTypeFilter.Add("*");
            return picker;
        }
    }
}
