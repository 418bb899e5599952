// Stand-in for the small Windows Runtime shell and input types the app names: Windows.UI.ViewManagement,
// Windows.Phone.UI.Input, Windows.Graphics.Display, Windows.Devices.Input, Windows.UI.Input, Windows.UI.Text,
// and the Microsoft.Xaml.Interactivity namespace.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.ViewManagement
{
    public sealed class ApplicationView
    {
        private static readonly ApplicationView Current = new ApplicationView();
        public static ApplicationView GetForCurrentView() => Current;
    }

    /// <summary>There is no status bar here: hiding it is done at once.</summary>
    public sealed class StatusBar
    {
        private static readonly StatusBar Current = new StatusBar();
        public static StatusBar GetForCurrentView() => Current;
        public IAsyncAction HideAsync() => Task.CompletedTask.AsAsyncAction();
    }
}

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        public bool Handled { get; set; }
    }

    /// <summary>There is no back key here, so BackPressed never fires.</summary>
    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;
    }
}

namespace Windows.Graphics.Display
{
    /// <summary>Holds the namespace, which files import without using a type from it.</summary>
    internal static class Placeholder { }
}

namespace Windows.Devices.Input
{
    public enum PointerDeviceType { Touch, Pen, Mouse }
}

namespace Windows.UI.Input
{
    public struct ManipulationDelta
    {
        public Point Translation;
    }
}

namespace Windows.UI.Text
{
    public struct FontWeight
    {
        public ushort Weight;
    }

    public static class FontWeights
    {
        public static FontWeight Bold => new FontWeight { Weight = 700 };
        public static FontWeight Light => new FontWeight { Weight = 300 };
    }
}

namespace Microsoft.Xaml.Interactivity
{
    /// <summary>Holds the namespace, which App.xaml.cs imports without using a type from it.</summary>
    internal static class Placeholder { }
}
