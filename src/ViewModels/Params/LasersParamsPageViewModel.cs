/*
 * Generic view model for laser settings pages, for any ILasersBrushParams type T. It creates T for
 * binding, lists the selectable periods and changes the brush type from a command parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class LasersParamsPageViewModel<T> where T : ILasersBrushParams, new()
    {
        public ICommand BackCommand { get; set; }
        public RelayCommand<object> BrushTypeCommand { get; set; }
        public T Settings { get; set; }
        public IEnumerable<TimeSpan> Periods { get; set; }

        public LasersParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.BrushTypeCommand = new RelayCommand<object>(ChangeBrushType);

            var periods = new short[] {5, 10, 20, 30, 60, 180, 300, 600, 900, 1200, 1800, 3600};
            // Seconds become TimeSpans ranging from 5 seconds to one hour. Select is lazy, so the
            // TimeSpans are rebuilt on each enumeration.
            this.Periods = periods.Select(x => TimeSpan.FromSeconds(x));

            this.Settings = new T();
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ChangeBrushType(object type)
        {
            var settings = this.Settings;
            // The parameter must be a boxed LasersBrushType, or the cast throws.
            settings.Brush = (LasersBrushType) type;
        }
    }
}
