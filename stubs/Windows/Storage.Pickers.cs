// Stand-in for Windows.Storage.Pickers (Windows Phone 8.1 "AndContinue" pickers): the host answers at once
// by activating the app with the continuation arguments and the file or folder whose path is in STUB_PICK
// (none when it is unset or names nothing suitable: cancelled).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel.Activation;
using Windows.Foundation.Collections;

namespace Windows.Storage.Pickers
{
    public enum PickerViewMode { List, Thumbnail }

    public enum PickerLocationId { PicturesLibrary = 6 }

    public sealed class FileOpenPicker
    {
        public PickerViewMode ViewMode { get; set; }
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();
        public ValueSet ContinuationData { get; } = new ValueSet();

        /// <summary>Picks the file in STUB_PICK when it exists and passes the type filter.</summary>
        public void PickSingleFileAndContinue()
        {
            var path = Picked();
            var files = new List<StorageFile>();
            if (path != null && File.Exists(path)
                && (FileTypeFilter.Contains("*") || FileTypeFilter.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)))
                files.Add(new StorageFile(path));
            Windows.UI.Xaml.Application.Current?.RaiseActivated(new FileOpenPickerContinuationEventArgs(ContinuationData, files));
        }

        internal static string Picked()
        {
            var path = Environment.GetEnvironmentVariable("STUB_PICK");
            return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
        }
    }

    public sealed class FolderPicker
    {
        public PickerViewMode ViewMode { get; set; }
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();
        public ValueSet ContinuationData { get; } = new ValueSet();

        /// <summary>Picks the folder in STUB_PICK when it exists.</summary>
        public void PickFolderAndContinue()
        {
            var path = FileOpenPicker.Picked();
            var folder = path != null && Directory.Exists(path) ? new StorageFolder(path) : null;
            Windows.UI.Xaml.Application.Current?.RaiseActivated(new FolderPickerContinuationEventArgs(ContinuationData, folder));
        }
    }
}
