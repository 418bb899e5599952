/*
 * Code-behind of the settings page: it loads its XAML, then binds it to a new
 * SettingsPageViewModel.
 */
using Obdera.ViewModels;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views
{
    public sealed partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            this.InitializeComponent();
            DataContext = new SettingsPageViewModel();
        }
    }
}
