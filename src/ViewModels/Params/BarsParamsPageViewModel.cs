/*
 * View model for the bars settings page. It binds a new BarsParams and the bar counts to choose
 * from, with commands for going back and switching the brush type.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class BarsParamsPageViewModel
    {
        public ICommand BackCommand { get; set; }
        public RelayCommand<object> BrushTypeCommand { get; set; }
        public BarsParams Settings { get; set; }
        public IEnumerable<int> Counts { get; set; }

        public BarsParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.BrushTypeCommand = new RelayCommand<object>(ChangeBrushType);

            this.Settings = new BarsParams();

            // Five choices, from 24 to 256 bars.
            this.Counts = new List<int> {24, 32, 64, 128, 256};
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ChangeBrushType(object type)
        {
            // The command parameter must be a boxed BarsBrushType, or the cast throws.
            this.Settings.Brush = (BarsBrushType) type;
        }
    }
}
