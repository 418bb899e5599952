/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * PillarsParamsPageViewModel.
 */
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class PillarsParamsPage : Page
    {
        public PillarsParamsPage()
        {
            this.InitializeComponent();
            DataContext = new PillarsParamsPageViewModel();
        }
    }
}
