/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * DecibelParamsPageViewModel.
 */
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class DecibelParamsPage : Page
    {
        public DecibelParamsPage()
        {
            this.InitializeComponent();
            DataContext = new DecibelParamsPageViewModel();
        }
    }
}
