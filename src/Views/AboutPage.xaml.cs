using Obdera.ViewModels;
using Windows.UI.Xaml.Controls;

namespace Obdera.Views
{
    public sealed partial class AboutPage : Page
    {
        public AboutPage()
        {
            this.InitializeComponent();
            DataContext = new AboutPageViewModel();
            // A binding does not reach a static property, so the link is set here.
            RateLinkButton.NavigateUri = AboutPageViewModel.RateLink;
        }
    }
}
