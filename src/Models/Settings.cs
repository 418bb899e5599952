/*
 * Holds the app-wide settings as one shared instance that is created on the first read of Current.
 * The constructor first sets every field to its default and then replaces each one with the value
 * stored under its key in local settings. Every setter updates its field through SetProperty,
 * which raises the change notification, and then writes the key. The setter writes the key even
 * when the value did not change. Three coarser events group related settings for listeners that
 * rebuild whole features. ResetDefaults and the two picker continuation handlers go through the
 * same setters, so they save and notify in the same way.
 */
using System;
using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace Obdera.Models
{
    /// <summary>
    /// App-wide settings. Each setter writes its key to local settings at once; the constructor
    /// reads them back into the fields.
    /// </summary>
    public class Settings : BindableBase
    {
        /// <summary>
        /// Built on the first read of Current, so local settings are read only once per run.
        /// </summary>
        private static Settings current;

        private SoundSource soundSource;
        /// <summary>
        /// Item1 is stored under "settings.systemDeviceId" and Item2 under
        /// "settings.systemDeviceName".
        /// </summary>
        private Tuple<string, string> systemDeviceId;
        private bool changeVisualizationsEnabled;
        /// <summary>
        /// The three TimeSpan settings are stored as a number of seconds and rebuilt by ReadPeriod.
        /// </summary>
        private TimeSpan changeVisualizationsPeriod;
        private bool isChangeVisualizationsRandom;
        private bool isChangeVisualizationsFavorite;
        private bool isSmoothTransition;
        private bool isCustomBackground;
        private BackgroundType backgroundType;
        private string backgroundFileName;
        private string backgroundFolderPath;
        private TimeSpan backgroundPeriod;
        private float multiplier;
        private bool isCustomDampingRatio;
        private double dampingRatio;
        private float canvasScale;
        private TimeSpan hidePlayerInfoPeriod;

        public static Settings Current
        {
            get { return current ?? (current = new Settings()); }
        }

        public event EventHandler SystemDeviceIdChanged;
        public event EventHandler ChangeVisualizationsChanged;
        public event EventHandler CustomBackgroundChanged;

        /// <summary>
        /// Fields are assigned directly, so loading writes nothing back and raises no events.
        /// </summary>
        public Settings()
        {
            // ResetDefaults repeats these same defaults. Each default stays in effect when its key
            // is missing from local settings.
            this.soundSource = SoundSource.Microphone;
            this.systemDeviceId = DefaultSystemDevice();
            this.changeVisualizationsEnabled = false;
            this.changeVisualizationsPeriod = TimeSpan.FromSeconds(60);
            this.isChangeVisualizationsRandom = false;
            this.isChangeVisualizationsFavorite = false;
            this.isSmoothTransition = true;
            this.isCustomBackground = false;
            this.backgroundType = BackgroundType.Picture;
            this.backgroundFileName = "";
            this.backgroundFolderPath = "";
            this.backgroundPeriod = TimeSpan.FromSeconds(10);
            this.multiplier = 1f;
            this.isCustomDampingRatio = false;
            this.dampingRatio = 0.9;
            this.canvasScale = 1f;
            this.hidePlayerInfoPeriod = TimeSpan.FromSeconds(5);

            var settings = ApplicationData.Current.LocalSettings.Values;
            // Enums are stored as their int value. The current default is passed in, so a missing
            // key keeps Microphone. A stored 2 gives Player, from the declaration order
            // Microphone, System, Player. The cast does not check the stored number.
            int number = (int)this.soundSource;
            settings.TryGetInt32("settings.soundSource", ref number);
            this.soundSource = (SoundSource)number;
            // Only the id key decides whether a saved device is loaded. If its name key is
            // missing, the name is read as "".
            if (settings.ContainsKey("settings.systemDeviceId"))
            {
                string name = "";
                settings.TryGetString("settings.systemDeviceName", ref name);
                this.systemDeviceId = new Tuple<string, string>(Convert.ToString(settings["settings.systemDeviceId"]), name);
            }
            // Each field is passed by ref with its default already in place, so the helper reads
            // straight into the field.
            settings.TryGetBool("settings.changeVisualizations", ref changeVisualizationsEnabled);
            // The current default goes in as the fallback. A stored 90 gives 90 seconds, and a
            // missing key gives 60.
            this.changeVisualizationsPeriod = ReadPeriod(settings, "settings.changeVisualizationsPeriod", this.changeVisualizationsPeriod);
            settings.TryGetBool("settings.changeVisualizationsRandom", ref isChangeVisualizationsRandom);
            settings.TryGetBool("settings.changeVisualizationsFavorite", ref isChangeVisualizationsFavorite);
            settings.TryGetBool("settings.smoothTransition", ref isSmoothTransition);
            settings.TryGetBool("settings.customBackground", ref isCustomBackground);
            number = (int)this.backgroundType;
            settings.TryGetInt32("settings.backgroundType", ref number);
            this.backgroundType = (BackgroundType)number;
            settings.TryGetString("settings.backgroundFileName", ref backgroundFileName);
            settings.TryGetString("settings.backgroundFolderPath", ref backgroundFolderPath);
            this.backgroundPeriod = ReadPeriod(settings, "settings.backgroundPeriod", this.backgroundPeriod);
            settings.TryGetFloat("settings.multiplier", ref multiplier);
            settings.TryGetBool("settings.customDampingRatio", ref isCustomDampingRatio);
            settings.TryGetDouble("settings.dampingRatio", ref dampingRatio);
            settings.TryGetFloat("settings.canvasScale", ref canvasScale);
            this.hidePlayerInfoPeriod = ReadPeriod(settings, "settings.hidePlayerInfoPeriod", this.hidePlayerInfoPeriod);
        }

        public SoundSource SoundSource
        {
            get { return soundSource; }
            set
            {
                // The key is saved after SetProperty whether or not the value changed.
                SetProperty(ref soundSource, value);
                Save("settings.soundSource", (int)value);
            }
        }

        /// <summary>
        /// The output device whose sound is captured: Item1 is its id ("" for the system
        /// default), Item2 its name.
        /// </summary>
        public Tuple<string, string> SystemDeviceId
        {
            get { return systemDeviceId; }
            set
            {
                // A cleared selection falls back to the default device, so the id is never null.
                value = value ?? DefaultSystemDevice();
                // The event follows SetProperty's result, but both keys below are written in every
                // case.
                if (SetProperty(ref systemDeviceId, value))
                {
                    SystemDeviceIdChanged?.Invoke(this, EventArgs.Empty);
                }
                // Choosing the default device saves an id of "", so the key then exists. On the
                // next start the constructor loads "" together with the saved name.
                Save("settings.systemDeviceId", value.Item1);
                Save("settings.systemDeviceName", value.Item2);
            }
        }

        public bool ChangeVisualizationsEnabled
        {
            get { return changeVisualizationsEnabled; }
            set
            {
                // The enabled flag and the period share ChangeVisualizationsChanged, so a handler
                // cannot tell which of the two changed.
                if (SetProperty(ref changeVisualizationsEnabled, value))
                {
                    ChangeVisualizationsChanged?.Invoke(this, EventArgs.Empty);
                }
                Save("settings.changeVisualizations", value);
            }
        }

        public TimeSpan ChangeVisualizationsPeriod
        {
            get { return changeVisualizationsPeriod; }
            set
            {
                if (SetProperty(ref changeVisualizationsPeriod, value))
                {
                    ChangeVisualizationsChanged?.Invoke(this, EventArgs.Empty);
                }
                // The value is saved as a double of total seconds, so fractions survive. For
                // example, 1.5 s is saved as 1.5.
                Save("settings.changeVisualizationsPeriod", value.TotalSeconds);
            }
        }

        public bool IsChangeVisualizationsRandom
        {
            get { return isChangeVisualizationsRandom; }
            set
            {
                SetProperty(ref isChangeVisualizationsRandom, value);
                Save("settings.changeVisualizationsRandom", value);
            }
        }

        public bool IsChangeVisualizationsFavorite
        {
            get { return isChangeVisualizationsFavorite; }
            set
            {
                SetProperty(ref isChangeVisualizationsFavorite, value);
                Save("settings.changeVisualizationsFavorite", value);
            }
        }

        public bool IsSmoothTransition
        {
            get { return isSmoothTransition; }
            set
            {
                SetProperty(ref isSmoothTransition, value);
                Save("settings.smoothTransition", value);
            }
        }

        public bool IsCustomBackground
        {
            get { return isCustomBackground; }
            set
            {
                // IsCustomBackground, BackgroundType and BackgroundFileName all raise
                // CustomBackgroundChanged. The folder path and the period do not raise it.
                if (SetProperty(ref isCustomBackground, value))
                {
                    CustomBackgroundChanged?.Invoke(this, EventArgs.Empty);
                }
                Save("settings.customBackground", value);
            }
        }

        public BackgroundType BackgroundType
        {
            get { return backgroundType; }
            set
            {
                if (SetProperty(ref backgroundType, value))
                {
                    CustomBackgroundChanged?.Invoke(this, EventArgs.Empty);
                }
                // The value is stored as an int, the same way as SoundSource, and the constructor
                // casts it back.
                Save("settings.backgroundType", (int)value);
            }
        }

        /// <summary>
        /// Full path of the picture shown in Picture mode.
        /// </summary>
        public string BackgroundFileName
        {
            get { return backgroundFileName; }
            set
            {
                if (SetProperty(ref backgroundFileName, value))
                {
                    CustomBackgroundChanged?.Invoke(this, EventArgs.Empty);
                }
                Save("settings.backgroundFileName", value);
            }
        }

        /// <summary>
        /// Full path of the folder whose pictures are shown in turn in Folder mode.
        /// </summary>
        public string BackgroundFolderPath
        {
            get { return backgroundFolderPath; }
            set
            {
                // This setter raises no CustomBackgroundChanged. A listener that depends on this
                // event does not react to a new folder alone.
                SetProperty(ref backgroundFolderPath, value);
                Save("settings.backgroundFolderPath", value);
            }
        }

        /// <summary>
        /// How long each picture of the background folder is shown.
        /// </summary>
        public TimeSpan BackgroundPeriod
        {
            get { return backgroundPeriod; }
            set
            {
                SetProperty(ref backgroundPeriod, value);
                // The value is saved as total seconds, the same way as ChangeVisualizationsPeriod,
                // and ReadPeriod reads it back.
                Save("settings.backgroundPeriod", value.TotalSeconds);
            }
        }

        /// <summary>
        /// Input gain applied to every sample.
        /// </summary>
        public float Multiplier
        {
            get { return multiplier; }
            set
            {
                SetProperty(ref multiplier, value);
                // The value is saved as a float. The constructor reads it back with TryGetFloat
                // under the same key.
                Save("settings.multiplier", value);
            }
        }

        public bool IsCustomDampingRatio
        {
            get { return isCustomDampingRatio; }
            set
            {
                SetProperty(ref isCustomDampingRatio, value);
                Save("settings.customDampingRatio", value);
            }
        }

        /// <summary>
        /// Share of a spectrum peak kept from one frame to the next.
        /// </summary>
        public double DampingRatio
        {
            get { return dampingRatio; }
            set
            {
                SetProperty(ref dampingRatio, value);
                Save("settings.dampingRatio", value);
            }
        }

        /// <summary>
        /// Scale of the 2D drawing surface against the screen, from 1 down to 0.2.
        /// </summary>
        public float CanvasScale
        {
            get { return canvasScale; }
            set
            {
                SetProperty(ref canvasScale, value);
                Save("settings.canvasScale", value);
            }
        }

        /// <summary>
        /// How long the player's track information stays on screen; zero hides it at once.
        /// </summary>
        public TimeSpan HidePlayerInfoPeriod
        {
            get { return hidePlayerInfoPeriod; }
            set
            {
                SetProperty(ref hidePlayerInfoPeriod, value);
                Save("settings.hidePlayerInfoPeriod", value.TotalSeconds);
            }
        }

        /// <summary>
        /// Going through the setters saves every default and raises the change events.
        /// </summary>
        public void ResetDefaults()
        {
            // Each setter saves its key and raises its own events. One reset can therefore raise
            // CustomBackgroundChanged up to three times and ChangeVisualizationsChanged up to
            // twice, once for each setting that really changes.
            SoundSource = SoundSource.Microphone;
            // A new tuple is passed here. Whether SystemDeviceIdChanged fires depends on how
            // SetProperty compares it with the stored tuple.
            SystemDeviceId = DefaultSystemDevice();
            ChangeVisualizationsEnabled = false;
            ChangeVisualizationsPeriod = TimeSpan.FromSeconds(60);
            IsChangeVisualizationsRandom = false;
            IsChangeVisualizationsFavorite = false;
            IsSmoothTransition = true;
            IsCustomBackground = false;
            BackgroundType = BackgroundType.Picture;
            BackgroundFileName = "";
            BackgroundFolderPath = "";
            BackgroundPeriod = TimeSpan.FromSeconds(10);
            Multiplier = 1f;
            IsCustomDampingRatio = false;
            DampingRatio = 0.9;
            CanvasScale = 1f;
            HidePlayerInfoPeriod = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Handler for choose background action; a cancelled pick leaves the picture unchanged.
        /// </summary>
        public void ContinueChooseBackground(FileOpenPickerContinuationEventArgs args)
        {
            // Only the first picked file is used. A null args value or an empty file list counts
            // as a cancelled pick.
            if (args != null && args.Files.Count > 0)
            {
                var file = args.Files[0];
                // The token is stored before the path is set. Handlers of CustomBackgroundChanged
                // can then already reopen the file through the access list. AddOrReplace on the
                // fixed token keeps only the latest picture.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace("BackgroundToken", file);
                BackgroundFileName = file.Path;
            }
        }

        /// <summary>
        /// Handler for choose background folder action; a cancelled pick leaves the folder unchanged.
        /// </summary>
        public void ContinueChooseBackgroundFolder(FolderPickerContinuationEventArgs args)
        {
            // A null folder means the user cancelled, and the saved path and token are left as
            // they were.
            if (args != null && args.Folder != null)
            {
                // The fixed token is replaced on each pick, so the access list holds only the
                // latest background folder.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace("BackgroundFolderToken", args.Folder);
                BackgroundFolderPath = args.Folder.Path;
            }
        }

        /// <summary>
        /// The first entry of the device list on the settings page.
        /// </summary>
        private static Tuple<string, string> DefaultSystemDevice()
        {
            // The empty id marks the system default device. The name comes from the "Default"
            // resource string, through a helper that falls back when the resource cannot be read.
            return new Tuple<string, string>(string.Empty, Utilities.GetResourceStringOrDefault("Default"));
        }

        private static TimeSpan ReadPeriod(Windows.Foundation.Collections.IPropertySet settings, string key, TimeSpan period)
        {
            // The default period is converted to seconds and used as the fallback. A missing key
            // with a 10 s default returns 10 s, and a stored 2.5 returns 2.5 s.
            double seconds = period.TotalSeconds;
            settings.TryGetDouble(key, ref seconds);
            return TimeSpan.FromSeconds(seconds);
        }

        private static void Save(string key, object value)
        {
            // The indexer adds or overwrites the key. Callers convert enums to int and periods to
            // seconds before they reach this point.
            ApplicationData.Current.LocalSettings.Values[key] = value;
        }
    }
}
