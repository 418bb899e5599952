/*
 * View model for the decibel settings page. It binds a new DecibelParams with back and reset
 * commands and supplies the channel counts a picker offers.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class DecibelParamsPageViewModel
    {
        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public DecibelParams Settings { get; set; }
        public IEnumerable<int> ChannelCounts { get; set; }

        public DecibelParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.ResetDefaultsCommand = new RelayCommand(ResetDefaults);

            this.Settings = new DecibelParams();

            // Offered counts run from 0 to 8 in steps of two.
            this.ChannelCounts = new[] {0, 2, 4, 6, 8};
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ResetDefaults()
        {
            this.Settings.ResetDefaults();
        }
    }
}
