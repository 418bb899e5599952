/*
 * Adds a list of selectable periods to the basic settings page view model. The base constructor
 * has already created Settings and the commands by the time this one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class
        ParamsWithPeriodPageViewModel<T> : BasicParamsPageViewModel<T>
        where T : IParams, new()
    {
        public IEnumerable<TimeSpan> Periods { get; set; }

        public ParamsWithPeriodPageViewModel()
        {
            var periods = new short[] {5, 10, 20, 30, 60, 180, 300, 600, 900, 1200, 1800, 3600};
            // Twelve periods from 5 seconds to one hour, built lazily.
            this.Periods = periods.Select(x => TimeSpan.FromSeconds(x));
        }
    }
}
