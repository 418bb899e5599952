using System;
using Windows.UI.Xaml.Data;

namespace Obdera.Common.Converters
{
    /// <summary>
    /// A star glyph for a favourite visualization, nothing for the others.
    /// </summary>
    public class FavoriteIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is bool && ((bool)value)) return "\u2605";
            else return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotImplementedException();
        }
    }
}
