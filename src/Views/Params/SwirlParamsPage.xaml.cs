/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * BasicParamsPageViewModel over SwirlParams.
 */
using Obdera.Models.Visualizations;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class SwirlParamsPage : Page
    {
        public SwirlParamsPage()
        {
            this.InitializeComponent();
            DataContext = new BasicParamsPageViewModel<SwirlParams>();
        }
    }
}
