using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using Windows.UI.ViewManagement;

namespace Obdera.Common
{
    /// <summary>
    /// UI thread and system UI helpers.
    /// </summary>
    public static class UI
    {
        /// <summary>
        /// Runs the handler on the UI dispatcher; callable from any thread, including timer
        /// callbacks, where Window.Current is not available.
        /// </summary>
        public static async Task RunAsync(DispatchedHandler handler)
        {
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, handler);
        }

        public static async Task HideStatusBar()
        {
            await StatusBar.GetForCurrentView().HideAsync();
        }

        /// <summary>
        /// A picker for one background or logo image; GIFs are allowed, they animate.
        /// </summary>
        public static FileOpenPicker GetImagePicker()
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            AddImageTypes(picker.FileTypeFilter);
            return picker;
        }

        public static FolderPicker GetImageFolderPicker()
        {
            var picker = new FolderPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            AddImageTypes(picker.FileTypeFilter);
            return picker;
        }

        private static void AddImageTypes(System.Collections.Generic.IList<string> filter)
        {
            filter.Add(".jpg");
            filter.Add(".jpeg");
            filter.Add(".png");
            filter.Add(".gif");
        }
    }
}
