// Stand-in for Windows.ApplicationModel.Activation: launch and Windows Phone 8.1 picker-continuation arguments.
using System.Collections.Generic;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind
    {
        Launch = 0,
        PickFileContinuation = 1002,
        PickFolderContinuation = 1004,
    }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }

    public interface IContinuationActivatedEventArgs : IActivatedEventArgs
    {
        ValueSet ContinuationData { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        internal LaunchActivatedEventArgs() { }
        public ActivationKind Kind => ActivationKind.Launch;
    }

    public sealed class FileOpenPickerContinuationEventArgs : IContinuationActivatedEventArgs
    {
        internal FileOpenPickerContinuationEventArgs(ValueSet continuationData, IReadOnlyList<StorageFile> files)
        {
            ContinuationData = continuationData;
            Files = files;
        }

        public ActivationKind Kind => ActivationKind.PickFileContinuation;
        public ValueSet ContinuationData { get; }
        /// <summary>The picked file; empty when the pick was cancelled.</summary>
        public IReadOnlyList<StorageFile> Files { get; }
    }

    public sealed class FolderPickerContinuationEventArgs : IContinuationActivatedEventArgs
    {
        internal FolderPickerContinuationEventArgs(ValueSet continuationData, StorageFolder folder)
        {
            ContinuationData = continuationData;
            Folder = folder;
        }

        public ActivationKind Kind => ActivationKind.PickFolderContinuation;
        public ValueSet ContinuationData { get; }
        /// <summary>The picked folder; null when the pick was cancelled.</summary>
        public StorageFolder Folder { get; }
    }
}
