/*
 * Saves the chosen visualization's type name in local app settings and re-creates an instance of
 * that type on load, falling back to the bars visualization.
 */
using Obdera.Models.Visualizations;
using System;
using System.Globalization;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Obdera.Models
{
    public static class SelectedVisualization
    {
        private const string SelectedVisualizationKey = "selectedVisualization";

        public static IVisualization Load()
        {
            Type type = null;

            var values = ApplicationData.Current.LocalSettings.Values;
            if (values.ContainsKey(SelectedVisualizationKey))
            {
                // With throwOnError set to false, a stored name that cannot be resolved gives null
                // instead of an exception, which leads to the default below.
                type = Type.GetType(Convert.ToString(values[SelectedVisualizationKey], CultureInfo.InvariantCulture), false);
            }

            if (type == null)
            {
                return new BarsVisualization();
            }
            else
            {
                // The stored type must have a public parameterless constructor for the instance to
                // be created.
                return (IVisualization)Activator.CreateInstance(type);
            }
        }

        public static void Save(IVisualization visualization)
        {
            if (visualization != null)
            {
                // A premium visualization is not saved unless premium is owned, so the previously
                // saved choice stays in place.
                if (visualization.IsPremium && !InAppProducts.Current.Premium)
                {
                    // skip
                }
                else
                {
                    ApplicationData.Current.LocalSettings.Values[SelectedVisualizationKey] = visualization.GetType().ToString();
                }
            }
        }
    }
}
