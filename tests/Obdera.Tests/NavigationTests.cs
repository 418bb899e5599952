/*
 * Checks NavigationService over a plain Frame: generic and Type-based navigation, the mode and
 * parameter a page receives in OnNavigatedTo, and TryGoBack, which goes back only when a page is
 * in the history and reports whether it did.
 */
using System.Threading.Tasks;
using Obdera.Common;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Xunit;

namespace Obdera.Tests
{
    public class NavigationTests
    {
        private class FirstPage : Page
        {
        }

        private class SecondPage : Page
        {
            public NavigationEventArgs Arrival { get; private set; }

            protected override void OnNavigatedTo(NavigationEventArgs e)
            {
                // Kept so the test can read the mode and parameter after navigation has finished.
                Arrival = e;
            }
        }

        [Fact]
        public async Task NavigatesWithAParameterAndGoesBackOnlyWithHistory()
        {
            var frame = new Frame();
            var navigation = new NavigationService(frame);

            await navigation.NavigateAsync<FirstPage>();
            // The first page has nothing behind it, so going back is refused.
            Assert.False(navigation.TryGoBack());
            // The parameter is a plain string and arrives unchanged.
            await navigation.NavigateAsync(typeof(SecondPage), "Obdera.Models.Visualizations.BarsVisualization");

            var second = Assert.IsType<SecondPage>(frame.Content);
            Assert.Equal(NavigationMode.New, second.Arrival.NavigationMode);
            Assert.Equal("Obdera.Models.Visualizations.BarsVisualization", second.Arrival.Parameter);
            Assert.True(navigation.CanGoBack);
            Assert.True(navigation.TryGoBack());
            Assert.IsType<FirstPage>(frame.Content);
            // Going back used up the only history entry.
            Assert.False(navigation.CanGoBack);
        }
    }
}
