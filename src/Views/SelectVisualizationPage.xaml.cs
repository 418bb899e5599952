/*
 * Shows the visualizations in a grid, where clicking an item runs the view model's select command
 * and right-tapping an item offers a menu that runs its favorite command. The view model is
 * created with the page and is told of each navigation before its selected type name is passed to
 * selectionOpacity.
 */
using Obdera.Models.Visualizations;
using Obdera.Models;
using Obdera.ViewModels;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace Obdera.Views
{
    public sealed partial class SelectVisualizationPage : Page
    {
        public SelectVisualizationPage()
        {
            this.InitializeComponent();
            // Every handler below casts DataContext back to this type.
            DataContext = new SelectVisualizationPageViewModel();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            (DataContext as SelectVisualizationPageViewModel).OnNavigatedTo(e);
            // The current visualization is shown dimmed.
            selectionOpacity.SelectedType = (DataContext as SelectVisualizationPageViewModel).SelectedTypeName;
        }

        private void VisualizationsGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            (DataContext as SelectVisualizationPageViewModel).SelectCommand.Execute(e);
        }

        private void VisualizationsGridView_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            var vis = (e.OriginalSource as FrameworkElement).DataContext as IVisualization;

            // The menu opens for a non-premium item, or for a premium item only once Premium is
            // owned. A tap on empty space has no IVisualization, so no menu opens.
            if (vis != null && ((!vis.IsPremium) || InAppProducts.Current.Premium))
            {
                GridItemMenuFlyout.ShowAt(e.OriginalSource as FrameworkElement);
            }
        }

        private void FavoriteFlyoutItem_Click(object sender, RoutedEventArgs e)
        {
            var dc = (e.OriginalSource as FrameworkElement).DataContext as IVisualization;

            // Without an IVisualization, the click does nothing.
            if (dc != null)
            {
                (DataContext as SelectVisualizationPageViewModel).FavoriteCommand.Execute(dc);
            }
        }
    }
}
