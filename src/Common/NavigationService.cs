using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;

namespace Obdera.Common
{
    /// <summary>
    /// Navigates the app's frame on the UI thread.
    /// </summary>
    public class NavigationService
    {
        private readonly Frame frame;

        public NavigationService(Frame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return this.frame.CanGoBack; }
        }

        public Task NavigateAsync<T>(object parameter = null)
        {
            return this.NavigateAsync(typeof(T), parameter);
        }

        public Task NavigateAsync(Type pageType, object parameter = null)
        {
            return UI.RunAsync(() => this.frame.Navigate(pageType, parameter));
        }

        public void GoBack()
        {
            this.frame.GoBack();
        }

        /// <summary>
        /// Goes back only when there is a page to go back to.
        /// </summary>
        public bool TryGoBack()
        {
            if (!this.frame.CanGoBack)
            {
                return false;
            }

            this.frame.GoBack();
            return true;
        }
    }
}
