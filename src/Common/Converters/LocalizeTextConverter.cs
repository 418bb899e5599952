using System;
using Windows.UI.Xaml.Data;

namespace Obdera.Common.Converters
{
    /// <summary>
    /// Shows the localized text of a key, e.g. a visualization's name; the key itself when there is none.
    /// </summary>
    public class LocalizeTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return value?.ToString().GetResourceStringOrDefault();
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotImplementedException();
        }
    }
}
