using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System.Threading;

namespace Obdera.Models
{
    /// <summary>
    /// Walks the images of the chosen background folder, one every background period, while a
    /// folder background is on.
    /// </summary>
    public class BackgroundRotator
    {
        private static readonly string[] imageTypes = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        private static BackgroundRotator current;

        private readonly Settings settings;
        private ThreadPoolTimer timer;
        private IStorageFile[] files = new IStorageFile[0];
        private int index;

        public static BackgroundRotator Current
        {
            get { return current ?? (current = new BackgroundRotator(Settings.Current)); }
        }

        public event EventHandler ImageChanged;

        /// <summary>
        /// The image to show now; null when the folder holds none or no folder is on.
        /// </summary>
        public IStorageFile CurrentFile { get; private set; }

        public BackgroundRotator(Settings settings)
        {
            this.settings = settings;
            settings.PropertyChanged += Settings_PropertyChanged;
            Restart().ConfigureAwait(false);
        }

        /// <summary>
        /// Reloads the folder and shows its first image at once, so a new choice does not wait a
        /// whole period.
        /// </summary>
        private async Task Restart()
        {
            var list = new IStorageFile[0];
            if (settings.IsCustomBackground && settings.BackgroundType == BackgroundType.Folder && !string.IsNullOrEmpty(settings.BackgroundFolderPath))
            {
                try
                {
                    var folder = await StorageFolder.GetFolderFromPathAsync(settings.BackgroundFolderPath);
                    list = (await folder.GetFilesAsync())
                        .Where(file => imageTypes.Contains(System.IO.Path.GetExtension(file.Path).ToLowerInvariant()))
                        .OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                catch (Exception)
                {
                    // A folder that is gone or can't be read shows no image.
                }
            }

            // Restarts may overlap; the last one to finish keeps the only timer.
            lock (this)
            {
                timer?.Cancel();
                timer = null;
                files = list;
                index = 0;
                CurrentFile = list.FirstOrDefault();
                if (list.Length > 1)
                {
                    timer = ThreadPoolTimer.CreatePeriodicTimer(t => Next(), settings.BackgroundPeriod);
                }
            }
            ImageChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Next()
        {
            lock (this)
            {
                // A tick already under way when a restart emptied the list shows nothing new.
                if (files.Length == 0)
                {
                    return;
                }

                index = (index + 1) % files.Length;
                CurrentFile = files[index];
            }
            ImageChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Settings.IsCustomBackground):
                case nameof(Settings.BackgroundType):
                case nameof(Settings.BackgroundFolderPath):
                case nameof(Settings.BackgroundPeriod):
                    Restart().ConfigureAwait(false);
                    break;
            }
        }
    }
}
