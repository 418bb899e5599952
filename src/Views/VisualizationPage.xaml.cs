/*
 * Code-behind of the visualization page: it forwards navigation, size changes, finished
 * manipulations and taps to the VisualizationPageViewModel it creates as its DataContext. The
 * music folder button goes to that model's SoundPlayer. Each handler passes its event arguments
 * through unchanged, so the view model decides what to do with them.
 */
using Obdera.ViewModels;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace Obdera.Views
{
    public sealed partial class VisualizationPage : Page
    {
        public VisualizationPage()
        {
            this.InitializeComponent();
            // Cached, so the view model starts capture, timers and the visualization only once.
            this.NavigationCacheMode = NavigationCacheMode.Required;
            DataContext = new VisualizationPageViewModel();
        }

        /// <summary>
        /// DataContext is cast on each access, so if DataContext is replaced with another type,
        /// every handler below throws InvalidCastException.
        /// </summary>
        private VisualizationPageViewModel ViewModel
        {
            get { return (VisualizationPageViewModel)DataContext; }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            ViewModel.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            ViewModel.OnNavigatedFrom();
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewModel.PageSizeChangedCommand.Execute(e);
        }

        private void Page_ManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
        {
            ViewModel.ManipulationCompletedCommand.Execute(e);
        }

        private void Page_Tapped(object sender, TappedRoutedEventArgs e)
        {
            ViewModel.ImageTappedCommand.Execute(e);
        }

        private void MusicFolderButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SoundPlayer.ChooseFolder();
        }
    }
}
