/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * BasicParamsPageViewModel over BubblesParams.
 */
using Obdera.Models.Visualizations;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class BubblesParamsPage : Page
    {
        public BubblesParamsPage()
        {
            this.InitializeComponent();
            DataContext = new BasicParamsPageViewModel<BubblesParams>();
        }
    }
}
