/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * LasersParamsPageViewModel over RoseParams.
 */
using Obdera.Models.Visualizations;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class RoseParamsPage : Page
    {
        public RoseParamsPage()
        {
            this.InitializeComponent();
            DataContext = new LasersParamsPageViewModel<RoseParams>();
        }
    }
}
