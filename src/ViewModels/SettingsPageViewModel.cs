/*
 * Backs the settings page by exposing the shared current settings and sound player, plus fixed
 * lists of choices the page can offer. The constructor wires the commands and builds every list up
 * front, including a blocking query for audio output devices. The two background commands start
 * system pickers that continue the app later instead of returning a result here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.Devices.Enumeration;
using Windows.Storage.Pickers;
using Obdera.Common;
using Obdera.Models;

namespace Obdera.ViewModels
{
    public class SettingsPageViewModel
    {
        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public ICommand ChooseBackgroundCommand { get; set; }
        public ICommand ChooseBackgroundFolderCommand { get; set; }

        public Settings Settings { get; set; }
        public IEnumerable<TimeSpan> Periods { get; set; }
        public IList<Tuple<string, string>> SystemAudioDevices { get; private set; }
        public IList<float> CanvasScales { get; }
        public SoundPlayer SoundPlayer { get; set; }
        public IEnumerable<TimeSpan> HidePlayerInfoPeriods { get; set; }
        public BackgroundType[] BackgroundTypes { get; }
        public IEnumerable<TimeSpan> BackgroundPeriods { get; set; }

        public SettingsPageViewModel()
        {
            Settings = Settings.Current;
            BackCommand = new RelayCommand(Back);
            ResetDefaultsCommand = new RelayCommand(ResetDefaults);
            ChooseBackgroundCommand = new RelayCommand(ChooseBackground);
            ChooseBackgroundFolderCommand = new RelayCommand(ChooseBackgroundFolder);
            // Choices run from 10 seconds to one hour; the query is lazy, so new TimeSpan values
            // are made on each enumeration.
            Periods = new short[] { 10, 20, 30, 60, 180, 300, 600, 900, 1200, 1800, 3600 }.Select(x => TimeSpan.FromSeconds(x));

            // Blocks until the device list is filled, so SystemAudioDevices is never null once
            // construction ends.
            Task.Run(() => GenerateSystemAudioDevicesList()).Wait();

            CanvasScales = new List<float>();
            // Steps from 100 down to 20 by 5, giving 17 scales from 1.0 down to 0.2.
            for (int i = 100; i >= 20; i -= 5)
                CanvasScales.Add(i / 100f);

            SoundPlayer = SoundPlayer.Current;

            // Zero is offered as a choice alongside the nonzero delays.
            HidePlayerInfoPeriods = new short[]
            {
                0, 3, 5, 10, 20, 30
            }.Select(x => TimeSpan.FromSeconds(x));
            // Every defined BackgroundType value, in the enum's value order.
            BackgroundTypes = (BackgroundType[])Enum.GetValues(typeof(BackgroundType));
            BackgroundPeriods = new short[]
            {
                1, 2, 3, 5, 10, 20, 30, 60, 180, 300, 600, 900, 1200, 1800, 3600
            }.Select(x => TimeSpan.FromSeconds(x));
        }

        private async Task GenerateSystemAudioDevicesList()
        {
            SystemAudioDevices = new List<Tuple<string, string>>();
            // Item1 holds the device id and Item2 the label; the first entry pairs an empty id
            // with the localized default label.
            SystemAudioDevices.Add(new Tuple<string, string>(string.Empty, Utilities.GetResourceStringOrDefault("Default")));
            DeviceInformationCollection results = await DeviceInformation.FindAllAsync(DeviceClass.AudioRender);
            foreach (DeviceInformation item in results)
            {
                SystemAudioDevices.Add(new Tuple<string, string>(item.Id, item.Name));
            }
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ResetDefaults()
        {
            Settings.ResetDefaults();
        }

        private void ChooseBackground()
        {
            FileOpenPicker picker = UI.GetImagePicker();
            // Tags the request in ContinuationData, which comes back with the picked result when
            // the app continues.
            picker.ContinuationData.Add("action", "ChooseBackground");
            picker.PickSingleFileAndContinue();
        }

        private void ChooseBackgroundFolder()
        {
            FolderPicker folderPicker = UI.GetImageFolderPicker();
            folderPicker.ContinuationData.Add("action", "ChooseBackgroundFolder");
            folderPicker.PickFolderAndContinue();
        }
    }
}
