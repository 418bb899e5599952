/*
 * Maps a boolean to Visible or Collapsed for XAML bindings and back, treating anything that is not
 * exactly true or Visible as the hidden or false case.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace Obdera.Common.Converters
{
   public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Null or non-bool values collapse.
            if (value is bool && ((bool)value)) return Visibility.Visible;
            else return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            if (value is Visibility && (Visibility)value == Visibility.Visible) return true;
            else return false;
        }
    }
}
