/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * EclipseParamsPageViewModel.
 */
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class EclipseParamsPage : Page
    {
        public EclipseParamsPage()
        {
            this.InitializeComponent();
            DataContext = new EclipseParamsPageViewModel();
        }
    }
}
