/*
 * View model for the 3D bars settings page. It creates a fresh Bars3DParams for binding and lists
 * the layout orders a picker can show. It also wires back navigation and a reset that restores
 * defaults on that same settings instance.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class Bars3DParamsPageViewModel : BindableBase
    {
        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public Bars3DParams Settings { get; set; }
        public IEnumerable<Bars3DOrderType> OrderTypes { get; }

        public Bars3DParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.ResetDefaultsCommand = new RelayCommand(ResetDefaults);

            this.Settings = new Bars3DParams();
            // Square and Circle are the only orders offered.
            this.OrderTypes = new[] {Bars3DOrderType.Square, Bars3DOrderType.Circle};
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
