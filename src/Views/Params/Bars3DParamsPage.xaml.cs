/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * Bars3DParamsPageViewModel.
 */
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class Bars3DParamsPage : Page
    {
        public Bars3DParamsPage()
        {
            this.InitializeComponent();
            DataContext = new Bars3DParamsPageViewModel();
        }
    }
}
