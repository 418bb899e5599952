/*
 * Code-behind of a parameters page: it loads its XAML, then binds it to a new
 * BasicParamsPageViewModel over StringsParams.
 */
using Obdera.Models.Visualizations;
using Obdera.ViewModels.Params;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views.Params
{
    public sealed partial class StringsParamsPage : Page
    {
        public StringsParamsPage()
        {
            this.InitializeComponent();
            DataContext = new BasicParamsPageViewModel<StringsParams>();
        }
    }
}
