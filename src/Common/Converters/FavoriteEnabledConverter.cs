using System;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Windows.UI.Xaml.Data;

namespace Obdera.Common.Converters
{
    /// <summary>
    /// Whether a visualization can be made a favourite: free ones always, premium ones only once premium
    /// is owned (the same rule as the page's menu).
    /// </summary>
    public class FavoriteEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            var visualization = value as IVisualization;
            return visualization != null && (!visualization.IsPremium || InAppProducts.Current.Premium);
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotImplementedException();
        }
    }
}
