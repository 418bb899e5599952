/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * ShuffleParamsPageViewModel.
 */
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class ShuffleParamsPage : Page
    {
        public ShuffleParamsPage()
        {
            this.InitializeComponent();
            DataContext = new ShuffleParamsPageViewModel();
        }
    }
}
