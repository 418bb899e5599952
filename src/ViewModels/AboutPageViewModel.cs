/*
 * Backs the about page with the app's version text, a store review link, the shared in-app
 * purchase state and commands to go back or buy the premium feature. The constructor wires both
 * commands and reads the package version once, so AppVersion is fixed for the life of the
 * instance.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Obdera.Common;
using Obdera.Models;

namespace Obdera.ViewModels
{
    public class AboutPageViewModel
    {
        public ICommand BackCommand { get; set; }
        public ICommand BuyPremiumCommand { get; set; }
        public string AppVersion { get; protected set; }
        public static Uri RateLink => new Uri("ms-windows-store:reviewapp?appid=00000000-0000-0000-0000-000000000000");
        public InAppProducts Purchases { get; set; }

        public AboutPageViewModel()
        {
            this.Purchases = InAppProducts.Current;

            this.BackCommand = new RelayCommand(Back);
            // The lambda starts the purchase and returns at once, so the command does not wait for
            // the store flow to finish.
            this.BuyPremiumCommand = new RelayCommand(() => BuyPremiumAsync().ConfigureAwait(false));

            var version = Package.Current.Id.Version;
            this.AppVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private async Task BuyPremiumAsync()
        {
            await this.Purchases.BuyFeature("premium")
                .ConfigureAwait(false);
        }
    }
}
