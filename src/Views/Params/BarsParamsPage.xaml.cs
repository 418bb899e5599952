/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * BarsParamsPageViewModel.
 */
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class BarsParamsPage : Page
    {
        public BarsParamsPage()
        {
            this.InitializeComponent();
            DataContext = new BarsParamsPageViewModel();
        }
    }
}
