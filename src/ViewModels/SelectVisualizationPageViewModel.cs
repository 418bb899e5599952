/*
 * Drives the visualization chooser. It holds the list of visualizations, filtered to favorites
 * when ShowFavorite is on, and persists that flag in local settings so a later page instance
 * starts with the same filter. Clicking an item either navigates to VisualizationPage with the
 * item's type name or shows a dialog. The dialog appears for a premium item without a premium
 * purchase and offers a demo or the purchase. A separate command toggles an item's favorite state
 * and reports access errors in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Obdera.Common;
using Obdera.Common.Extensions;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Obdera.Views;
using Obdera.Views.Params;

namespace Obdera.ViewModels
{
    public class SelectVisualizationPageViewModel : BindableBase
    {
        /// <summary>
        /// Local settings key for the favorites filter, read in the constructor and written by
        /// ShowFavorite.
        /// </summary>
        private const string ShowFavoriteSettingKey = "selectVisualization.showFavorite";

        private IList<IVisualization> visualizations;
        private bool showFavorite;

        public ICommand BackCommand { get; set; }
        public RelayCommand<ItemClickEventArgs> SelectCommand { get; set; }

        public IList<IVisualization> Visualizations
        {
            get { return this.visualizations; }
            private set
            {
                // The list is replaced and the change notified only when the new value does not
                // Equals the current one.
                if (!value.Equals(this.visualizations))
                {
                    SetProperty(ref this.visualizations, value);
                }
            }
        }

        private InAppProducts Purchases { get; }
        public double PremiumTextWidth { get; set; }
        public string SelectedTypeName { get; set; }

        public RelayCommand<IVisualization> FavoriteCommand { get; set; }

        public bool ShowFavorite
        {
            get
            {
                return this.showFavorite;
            }
            set
            {
                SetProperty(ref this.showFavorite, value);
                // Each change is written to local settings, and the list is rebuilt from
                // VisualizationList for the new filter.
                var localSettings = ApplicationData.Current.LocalSettings;
                localSettings.Values[ShowFavoriteSettingKey] = value;
                Visualizations = VisualizationList.GetList(this.showFavorite);
            }
        }

        /// <summary>
        /// The favorite button is disabled only on Xbox.
        /// </summary>
        public bool IsFavoriteButtonEnabled => Utilities.GetPlatform() != DevicePlatform.Xbox;

        public SelectVisualizationPageViewModel()
        {
            this.Purchases = InAppProducts.Current;

            this.BackCommand = new RelayCommand(Back);
            // Both lambdas start the async work and return without waiting for it.
            this.SelectCommand = new RelayCommand<ItemClickEventArgs>(args => Select(args).ConfigureAwait(false));
            this.FavoriteCommand = new RelayCommand<IVisualization>(v => SelectFavorite(v).ConfigureAwait(false));

            string premiumText = Utilities.GetResourceString("PremiumTextBlock/Text");
            // The width is measured once, from the localized premium label.
            this.PremiumTextWidth = Utilities.CalculateTextLineWidth(premiumText, 16, "Segoe UI", 10);

            var localSettings = ApplicationData.Current.LocalSettings;
            // Reads into the backing field and bypasses the ShowFavorite setter, so construction
            // neither writes the setting back nor raises notifications.
            localSettings.Values.TryGetBool(ShowFavoriteSettingKey, ref this.showFavorite);
            this.visualizations = VisualizationList.GetList(this.showFavorite);
        }

        public void OnNavigatedTo(NavigationEventArgs e)
        {
            var mode = e.NavigationMode;
            var parameter = e.Parameter as string;
            // Only fresh navigations carrying a string change SelectedTypeName; going back keeps
            // the earlier value.
            if (mode == NavigationMode.New && parameter != null)
            {
                this.SelectedTypeName = parameter;
            }
        }

        private async Task Select(ItemClickEventArgs args)
        {
            var clickedItem = (IVisualization)args.ClickedItem;
            // Type.ToString yields the full type name, which VisualizationPage receives as its
            // navigation parameter.
            var typeName = clickedItem.GetType() + "";
            if (clickedItem.IsPremium && !this.Purchases.Premium)
            {
                // Premium items need a purchase; without one, the dialog lets the user try a demo
                // or buy.
                await GetPremiumDialog(typeName).ShowAsync();
            }
            else
            {
                await App.NavigationService.NavigateAsync<VisualizationPage>(typeName)
                    .ConfigureAwait(false);
            }
        }

        private MessageDialog GetPremiumDialog(string typeName)
        {
            string message = Utilities.GetResourceString("PremiumDialogMessage");
            string title = Utilities.GetResourceString("PremiumDialogTitle");
            var alert = new MessageDialog(message, title);
            // The demo command navigates exactly as a normal selection would, with the same type
            // name.
            alert.Commands.Add(new UICommand(
                Utilities.GetResourceStringOrDefault("Demo"),
                e => App.NavigationService.NavigateAsync<VisualizationPage>(typeName)
                    .ConfigureAwait(false)));
            alert.Commands.Add(new UICommand(
                Utilities.GetResourceStringOrDefault("Buy Premium"),
                e => this.Purchases.BuyFeature("premium")
                    .ConfigureAwait(false)));
            return alert;
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private async Task SelectFavorite(IVisualization visualization)
        {
            try
            {
                // Resumes on the UI thread, where the dialog below can be shown.
                await visualization.ToggleFavorite();
            }
            catch (UnauthorizedAccessException exception)
            {
                // Only UnauthorizedAccessException is reported here, and its message is shown as
                // is.
                await new MessageDialog(exception.Message).ShowAsync();
            }
        }
    }
}
