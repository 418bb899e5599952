// Stand-in for Windows.Storage: real files and folders behind StorageFile/StorageFolder, FileIO, and
// ApplicationData (local folder = $STUB_APPDATA or ~/.obdera; local settings saved to a file there on each change).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using IOPath = System.IO.Path;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }

    public interface IStorageItem
    {
        string Path { get; }
        string Name { get; }
    }

    public interface IStorageFile : IStorageItem
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);

        /// <summary>Opens an existing file by its absolute path; fails with FileNotFoundException when it is missing.</summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => Task.Run(() =>
        {
            path = StorageFolder.FullPath(path);
            if (!File.Exists(path))
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            return new StorageFile(path);
        }).AsAsyncOperation();

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.Run(() => (IRandomAccessStreamWithContentType)new FileRandomAccessStream(File.OpenRead(Path))).AsAsyncOperation();
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path) { Path = IOPath.TrimEndingDirectorySeparator(path); }

        public string Path { get; }
        public string Name => IOPath.GetFileName(Path);

        /// <summary>Windows paths may use backslashes; an absolute path is required as on the device.</summary>
        internal static string FullPath(string path)
        {
            path = path?.Replace('\\', '/');
            if (string.IsNullOrEmpty(path) || !IOPath.IsPathRooted(path))
                throw new ArgumentException("The specified path is not absolute.", nameof(path));
            return IOPath.GetFullPath(path);
        }

        /// <summary>Opens an existing folder by its absolute path; fails with FileNotFoundException when it is missing.</summary>
        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => Task.Run(() =>
        {
            path = FullPath(path);
            if (!Directory.Exists(path))
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            return new StorageFolder(path);
        }).AsAsyncOperation();

        /// <summary>The files directly in this folder, in name order.</summary>
        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync() => Task.Run(() =>
            (IReadOnlyList<StorageFile>)Directory.GetFiles(Path).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => new StorageFile(f)).ToList()).AsAsyncOperation();

        /// <summary>
        /// desiredName is not checked here: a name holding a separator lands in a subfolder, and a
        /// rooted one replaces this folder's path in IOPath.Combine, whereas the Windows Runtime
        /// rejects anything but a plain file name.
        /// </summary>
        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => Task.Run(() =>
        {
            var path = IOPath.Combine(Path, desiredName);
            if (File.Exists(path))
            {
                switch (options)
                {
                    case CreationCollisionOption.OpenIfExists:
                        return new StorageFile(path);
                    case CreationCollisionOption.FailIfExists:
                        throw new IOException("Cannot create a file when that file already exists.");
                    case CreationCollisionOption.GenerateUniqueName:
                        var stem = IOPath.GetFileNameWithoutExtension(desiredName);
                        var extension = IOPath.GetExtension(desiredName);
                        for (int i = 2; File.Exists(path); i++)
                            path = IOPath.Combine(Path, $"{stem} ({i}){extension}");
                        break;
                }
            }
            File.WriteAllBytes(path, Array.Empty<byte>());
            return new StorageFile(path);
        }).AsAsyncOperation();
    }

    public static class FileIO
    {
        public static IAsyncOperation<IList<string>> ReadLinesAsync(IStorageFile file) =>
            Task.Run(() => (IList<string>)File.ReadAllLines(file.Path).ToList()).AsAsyncOperation();

        public static IAsyncAction WriteLinesAsync(IStorageFile file, IEnumerable<string> lines) =>
            File.WriteAllLinesAsync(file.Path, lines).AsAsyncAction();
    }

    public sealed class ApplicationData
    {
        private static ApplicationData current;
        private readonly Lazy<ApplicationDataContainer> localSettings;

        private ApplicationData(string folder)
        {
            Directory.CreateDirectory(folder);
            LocalFolder = new StorageFolder(folder);
            localSettings = new Lazy<ApplicationDataContainer>(() => new ApplicationDataContainer(new SettingsValues(IOPath.Combine(folder, "settings.json"))));
        }

        /// <summary>Follows the current value of STUB_APPDATA, so each test can point it at its own folder.</summary>
        public static ApplicationData Current
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("STUB_APPDATA");
                if (string.IsNullOrEmpty(folder))
                    folder = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".obdera");
                folder = IOPath.GetFullPath(folder);
                lock (typeof(ApplicationData))
                {
                    if (current == null || current.LocalFolder.Path != IOPath.TrimEndingDirectorySeparator(folder))
                        current = new ApplicationData(folder);
                    return current;
                }
            }
        }

        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings => localSettings.Value;
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values) { Values = values; }
        public IPropertySet Values { get; }
    }

    /// <summary>
    /// Settings values (a missing key reads as null, as on the device), loaded from their file at first use and
    /// written back after each change, each with its type name so a value comes back as the type it was stored as.
    /// </summary>
    internal sealed class SettingsValues : Dictionary<string, object>, IPropertySet
    {
        private readonly string file;

        internal SettingsValues(string file)
        {
            this.file = file;
            if (!File.Exists(file))
                return;
            foreach (var item in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)))
                base[item.Key] = Convert.ChangeType(item.Value[1], Type.GetType("System." + item.Value[0]), CultureInfo.InvariantCulture);
        }

        object IDictionary<string, object>.this[string key]
        {
            get { lock (this) return TryGetValue(key, out var value) ? value : null; }
            set
            {
                lock (this)
                {
                    // Unlike the Windows Runtime, this setter enforces no limit on key length or
                    // value size. Check also rejects value types the platform accepts, such as
                    // DateTimeOffset, TimeSpan, Guid, Point and composite values.
                    if (value == null)
                        Remove(key);
                    else
                        this[key] = Check(value);
                    Save();
                }
            }
        }

        bool IDictionary<string, object>.ContainsKey(string key) { lock (this) return ContainsKey(key); }
        bool IDictionary<string, object>.TryGetValue(string key, out object value) { lock (this) return TryGetValue(key, out value); }
        void IDictionary<string, object>.Add(string key, object value) { lock (this) { Add(key, Check(value)); Save(); } }
        bool IDictionary<string, object>.Remove(string key) { lock (this) { var removed = Remove(key); Save(); return removed; } }
        void ICollection<KeyValuePair<string, object>>.Clear() { lock (this) { Clear(); Save(); } }

        /// <summary>Only the Windows Runtime's simple value types may be stored.</summary>
        private static object Check(object value) =>
            value is string || (value.GetType().IsPrimitive && value is not IntPtr && value is not UIntPtr) ? value
                : throw new ArgumentException($"Data of type {value.GetType()} is not supported.");

        private void Save()
        {
            var data = this.ToDictionary(x => x.Key, x => new[] { x.Value.GetType().Name, Convert.ToString(x.Value, CultureInfo.InvariantCulture) });
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(data));
            File.Move(file + ".tmp", file, true);
        }
    }
}

namespace Windows.Storage.AccessCache
{
    public static class StorageApplicationPermissions
    {
        public static StorageItemAccessList FutureAccessList { get; } = new StorageItemAccessList();
    }

    /// <summary>Every path is reachable here, so the list only remembers the items by token.</summary>
    public sealed class StorageItemAccessList
    {
        private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, IStorageItem> items = new global::System.Collections.Concurrent.ConcurrentDictionary<string, IStorageItem>();

        internal StorageItemAccessList() { }

        /// <summary>
        /// The list lives only in memory here, so tokens do not survive a restart as they do on
        /// Windows. The platform's limit of 1000 entries is not enforced either.
        /// </summary>
        public void AddOrReplace(string token, IStorageItem file) => items[token] = file;
    }
}
