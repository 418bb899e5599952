/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * LasersParamsPageViewModel over OilParams.
 */
using Obdera.Models.Visualizations;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class OilParamsPage : Page
    {
        public OilParamsPage()
        {
            this.InitializeComponent();
            DataContext = new LasersParamsPageViewModel<OilParams>();
        }
    }
}
