/*
 * Generic settings page view model for any IParams type with a parameterless constructor. It
 * creates T for binding and wires back navigation plus a reset that calls ResetDefaults on that
 * same instance.
 */
using System.Windows.Input;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class BasicParamsPageViewModel<T> where T : IParams, new()
    {
        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public T Settings { get; set; }

        public BasicParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.ResetDefaultsCommand = new RelayCommand(ResetDefaults);

            this.Settings = new T();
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
