/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * ParamsWithPeriodPageViewModel over BrokenLineParams.
 */
using Obdera.Models.Visualizations.Params;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class BrokenLineParamsPage : Page
    {
        public BrokenLineParamsPage()
        {
            this.InitializeComponent();
            DataContext = new ParamsWithPeriodPageViewModel<BrokenLineParams>();
        }
    }
}
