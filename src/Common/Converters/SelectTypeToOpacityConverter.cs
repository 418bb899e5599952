using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace Obdera.Common.Converters
{
    /// <summary>
    /// Derives from DependencyObject so SelectedType can be bound in XAML.
    /// </summary>
    public class SelectTypeToOpacityConverter : DependencyObject, IValueConverter
    {
        public string SelectedType
        {
            get { return (string)GetValue(SelectedTypeProperty); }
            set { SetValue(SelectedTypeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectedType.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedTypeProperty =
            DependencyProperty.Register("SelectedType", typeof(string), typeof(SelectTypeToOpacityConverter), new PropertyMetadata(null));


        public object Convert(object value, System.Type targetType, object parameter, string language)
        {
            // Compares the full type name of the bound item against SelectedType, so SelectedType
            // must hold a namespace-qualified name; a null value never matches.
            if (value?.GetType().ToString() == SelectedType) return 0.4;
            // Boxed as a double, as the dimmed case, for the double Opacity property.
            return 1.0;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, string language)
        {
            throw new System.NotImplementedException();
        }
    }
}
