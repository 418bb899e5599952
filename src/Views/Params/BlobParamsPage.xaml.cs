/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * ParamsWithPeriodPageViewModel over BlobParams.
 */
using Obdera.Models.Visualizations;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class BlobParamsPage : Page
    {
        public BlobParamsPage()
        {
            this.InitializeComponent();
            DataContext = new ParamsWithPeriodPageViewModel<BlobParams>();
        }
    }
}
