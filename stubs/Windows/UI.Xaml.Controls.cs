// Stand-in for the Windows Runtime XAML controls: Windows.UI.Xaml.Controls (Frame navigation, Page and the
// element types the XAML files name) and .Primitives. Layout and drawing are not rebuilt.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml.Controls
{
    public class Control : FrameworkElement { }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control { }

    public class Page : UserControl
    {
        public NavigationCacheMode NavigationCacheMode { get; set; }
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        internal void RaiseNavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
        internal void RaiseNavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);
    }

    /// <summary>Shows one page at a time, keeps the back stack and the pages whose NavigationCacheMode asks.</summary>
    public class Frame : ContentControl
    {
        private readonly List<Page> cache = new List<Page>();
        private object parameter;

        public int CacheSize { get; set; } = 10;
        public IList<PageStackEntry> BackStack { get; } = new List<PageStackEntry>();
        public bool CanGoBack => BackStack.Count > 0;

        public bool Navigate(Type sourcePageType, object parameter)
        {
            if (Content != null) BackStack.Add(new PageStackEntry(Content.GetType(), this.parameter));
            Show(sourcePageType, parameter, NavigationMode.New);
            return true;
        }

        public void GoBack()
        {
            var entry = BackStack[BackStack.Count - 1];
            BackStack.RemoveAt(BackStack.Count - 1);
            Show(entry.SourcePageType, entry.Parameter, NavigationMode.Back);
        }

        private void Show(Type type, object parameter, NavigationMode mode)
        {
            var page = cache.Find(p => p.GetType() == type) ?? (Page)Activator.CreateInstance(type);
            cache.Remove(page);
            if (page.NavigationCacheMode != NavigationCacheMode.Disabled) cache.Insert(0, page);
            int enabled = 0;
            cache.RemoveAll(p => p.NavigationCacheMode == NavigationCacheMode.Enabled && ++enabled > CacheSize);

            var old = Content as Page;
            Content = page;
            this.parameter = parameter;
            var args = new NavigationEventArgs(mode, parameter, type);
            old?.RaiseNavigatedFrom(args);
            Console.WriteLine("navigated: " + type.FullName);
            page.RaiseNavigatedTo(args);
            // The layout pass that follows gives the page the window's size.
            page.Arrange(new Size(Window.Current.Bounds.Width, Window.Current.Bounds.Height));
        }
    }

    public class Grid : FrameworkElement { }

    public class SwapChainPanel : Grid
    {
        /// <summary>Host side: counts the frames of the swap chain a renderer stand-in shows on this panel.</summary>
        internal FrameCounter Frames { get; set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class GridView : Control
    {
        public event ItemClickEventHandler ItemClick;
    }

    public sealed class ItemClickEventArgs : RoutedEventArgs
    {
        public object ClickedItem { get; internal set; }
    }

    public class Button : ButtonBase { }

    public sealed class AppBarButton : Button { }

    public sealed class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
    }

    public class MenuFlyout : FlyoutBase { }

    public class MenuFlyoutItem : Control
    {
        public event RoutedEventHandler Click;
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
    }

    public abstract class FlyoutBase : DependencyObject
    {
        /// <summary>Nothing is drawn, so the flyout opens nowhere.</summary>
        public void ShowAt(FrameworkElement placementTarget) { }
    }
}
