// Stand-in for Windows.ApplicationModel: the package (its version and install folder = the output
// folder) and the suspending arguments.
using System;
using System.Reflection;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private static readonly Lazy<Package> current = new Lazy<Package>(() => new Package());

        private Package() { }

        public static Package Current => current.Value;

        public PackageId Id { get; } = new PackageId();

        /// <summary>The app's output folder.</summary>
        public StorageFolder InstalledLocation { get; } = new StorageFolder(AppContext.BaseDirectory);
    }

    public sealed class PackageId
    {
        internal PackageId()
        {
            // The version comes from the entry assembly here, not from the package manifest as on
            // Windows.
            var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
            Version = new PackageVersion { Major = (ushort)v.Major, Minor = (ushort)v.Minor, Build = (ushort)Math.Max(v.Build, 0), Revision = (ushort)Math.Max(v.Revision, 0) };
        }

        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major, Minor, Build, Revision;
    }

    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs() { }
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }

    public sealed class SuspendingOperation
    {
        internal SuspendingOperation() { }
        public SuspendingDeferral GetDeferral() => new SuspendingDeferral();
    }

    public sealed class SuspendingDeferral
    {
        internal SuspendingDeferral() { }
        /// <summary>Nothing waits for suspension here, so completing is a no-op.</summary>
        public void Complete() { }
    }
}
