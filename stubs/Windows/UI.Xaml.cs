// Stand-in for the Windows Runtime XAML host: Windows.UI.Xaml (Application, Window, dependency objects),
// .Data, .Input, .Navigation and .Media. The app runs on one UI thread driven by the CoreDispatcher loop.
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Input;

namespace Windows.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);
    public delegate void WindowVisibilityChangedEventHandler(object sender, VisibilityChangedEventArgs e);
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public sealed class ApplicationInitializationCallbackParams
    {
        internal ApplicationInitializationCallbackParams() { }
    }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event SuspendingEventHandler Suspending;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }
        protected virtual void OnActivated(IActivatedEventArgs args) { }

        /// <summary>Runs OnActivated on the UI thread (at once where no loop runs).</summary>
        internal void RaiseActivated(IActivatedEventArgs args) =>
            _ = CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => OnActivated(args));

        /// <summary>Makes the app on this thread, launches it, then runs the dispatcher loop until the process ends.</summary>
        public static void Start(ApplicationInitializationCallback callback) =>
            CoreApplication.MainView.CoreWindow.Dispatcher.Run(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Current.OnLaunched(new LaunchActivatedEventArgs());
            });
    }

    /// <summary>Keeps its Source; the file itself is never loaded, so a missing one is fine.</summary>
    public class ResourceDictionary : DependencyObject
    {
        public Uri Source { get; set; }
        public IList<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
    }

    /// <summary>The one 480x800 window, always visible.</summary>
    public sealed class Window
    {
        public static Window Current { get; } = new Window();
        public UIElement Content { get; set; }
        public Rect Bounds => new Rect(0, 0, 480, 800);
        /// <summary>
        /// Visible is fixed at true and VisibilityChanged is never raised here. In Windows the
        /// event fires when the window is hidden or shown again.
        /// </summary>
        public bool Visible => true;
        public event WindowVisibilityChangedEventHandler VisibilityChanged;
        /// <summary>
        /// Does nothing here. In Windows, activating the window is what shows it and ends the
        /// splash screen.
        /// </summary>
        public void Activate() { }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        public object GetValue(DependencyProperty dp) => values.TryGetValue(dp, out var value) ? value : dp.DefaultValue;
        /// <summary>
        /// Stores any value with no check and no notice. In Windows, SetValue also runs the
        /// PropertyChangedCallback of the property's metadata when the value changes, and this
        /// stub's PropertyMetadata has no such callback.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value) => values[dp] = value;
    }

    public sealed class DependencyProperty
    {
        internal object DefaultValue;
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata) =>
            new DependencyProperty { DefaultValue = typeMetadata?.DefaultValue };
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public object DefaultValue { get; }
    }

    public class UIElement : DependencyObject
    {
        public event Input.RightTappedEventHandler RightTapped;
        public event Input.TappedEventHandler Tapped;
        public event Input.ManipulationCompletedEventHandler ManipulationCompleted;
    }

    public class FrameworkElement : UIElement
    {
        private Size size;

        public object DataContext { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event SizeChangedEventHandler SizeChanged;

        /// <summary>Layout: gives the element its size and raises SizeChanged when the size changed.</summary>
        internal void Arrange(Size newSize)
        {
            if (newSize.Width == size.Width && newSize.Height == size.Height) return;
            size = newSize;
            SizeChanged?.Invoke(this, new SizeChangedEventArgs { NewSize = newSize, OriginalSource = this });
        }
    }

    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, string language);
        object ConvertBack(object value, Type targetType, object parameter, string language);
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void RightTappedEventHandler(object sender, RightTappedRoutedEventArgs e);

    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public delegate void ManipulationCompletedEventHandler(object sender, ManipulationCompletedRoutedEventArgs e);

    public sealed class RightTappedRoutedEventArgs : RoutedEventArgs { }

    public sealed class TappedRoutedEventArgs : RoutedEventArgs { }

    public sealed class ManipulationCompletedRoutedEventArgs : RoutedEventArgs
    {
        public PointerDeviceType PointerDeviceType { get; internal set; }
        public ManipulationDelta Cumulative { get; internal set; }
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh }

    public enum NavigationCacheMode { Disabled, Required, Enabled }

    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs(NavigationMode mode, object parameter, Type sourcePageType)
        {
            NavigationMode = mode;
            Parameter = parameter;
            SourcePageType = sourcePageType;
        }

        public NavigationMode NavigationMode { get; }
        public object Parameter { get; }
        public Type SourcePageType { get; }
    }

    public sealed class PageStackEntry
    {
        internal PageStackEntry(Type sourcePageType, object parameter)
        {
            SourcePageType = sourcePageType;
            Parameter = parameter;
        }

        public Type SourcePageType { get; }
        public object Parameter { get; }
    }
}

namespace Windows.UI.Xaml.Media
{
    /// <summary>Holds the namespace, which files import without using a type from it.</summary>
    internal static class Placeholder { }
}
