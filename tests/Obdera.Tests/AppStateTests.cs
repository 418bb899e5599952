/*
 * Checks that app state written through one object is read back by a fresh object of the same
 * type, and that ResetDefaults writes the defaults back. Each test points STUB_APPDATA at a new
 * temporary folder. Settings, Favorites and BackgroundRotator are built directly rather than
 * through the running app. The "env" collection name is shared with AppTests, so xUnit never runs
 * these tests alongside the ones that also change process-wide environment variables.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Windows.Storage;
using Windows.UI;
using Xunit;

namespace Obdera.Tests
{
    /// <summary>
    /// Settings, visualization parameters, favourites and the premium purchase, each kept in a
    /// local folder of this class's own.
    /// </summary>
    [Collection("env")]
    public class AppStateTests
    {
        public AppStateTests()
        {
            // xUnit builds one instance of the class per test, so a new GUID folder per
            // constructor gives each test an empty STUB_APPDATA.
            var folder = Path.Combine(Path.GetTempPath(), "obdera-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STUB_APPDATA", folder);
        }

        [Fact]
        public void ParamsPersistAndReset()
        {
            var eclipse = new EclipseParams();
            eclipse.IsCustomLogo = true;
            eclipse.EdgeType = EclipseEdgeType.Bars;
            eclipse.EdgeColors[2] = Color.FromArgb(0x80, 0x12, 0x34, 0x56);
            // Writing an element of EdgeColors does not go through a property setter, so the
            // colours are saved by this explicit call.
            eclipse.SaveEdgeColors();

            var loaded = new EclipseParams();
            Assert.True(loaded.IsCustomLogo);
            Assert.Equal(EclipseEdgeType.Bars, loaded.EdgeType);
            Assert.Equal(Color.FromArgb(0x80, 0x12, 0x34, 0x56), loaded.EdgeColors[2]);
            // Slot 1 was never written and keeps its default of Yellow, so the save kept the other
            // entries as they were.
            Assert.Equal(Colors.Yellow, loaded.EdgeColors[1]);

            // The reset is done through the loaded instance and checked through a third one, which
            // proves the defaults were stored and not only set in memory.
            loaded.ResetDefaults();
            var reset = new EclipseParams();
            Assert.False(reset.IsCustomLogo);
            Assert.Equal(EclipseEdgeType.Wave, reset.EdgeType);
            Assert.Equal(Colors.Red, reset.EdgeColors[2]);
        }

        [Fact]
        public void PeriodsAndEnumsOfParamsRoundTrip()
        {
            // Unlike the edge colours, plain property setters save at once: a new instance reads
            // back the period, the colour and the enum with no save call.
            var shuffle = new ShuffleParams();
            shuffle.ChangeColorPeriod = TimeSpan.FromSeconds(180);
            shuffle.UserColor = Colors.Orange;
            var bars = new BarsParams();
            bars.Brush = BarsBrushType.Custom;

            Assert.Equal(TimeSpan.FromSeconds(180), new ShuffleParams().ChangeColorPeriod);
            Assert.Equal(Colors.Orange, new ShuffleParams().UserColor);
            Assert.Equal(BarsBrushType.Custom, new BarsParams().Brush);
        }

        [Fact]
        public void SettingsPersistRaiseEventsAndReset()
        {
            var settings = new Settings();
            int deviceChanges = 0, switchChanges = 0, backgroundChanges = 0;
            settings.SystemDeviceIdChanged += (s, e) => deviceChanges++;
            settings.ChangeVisualizationsChanged += (s, e) => switchChanges++;
            settings.CustomBackgroundChanged += (s, e) => backgroundChanges++;

            settings.SoundSource = SoundSource.Player;
            // Tuple equality compares items, so setting an equal pair a second time must raise no
            // event: deviceChanges ends at 1, not 2.
            settings.SystemDeviceId = Tuple.Create("device-1", "Speakers");
            settings.SystemDeviceId = Tuple.Create("device-1", "Speakers");
            settings.ChangeVisualizationsPeriod = TimeSpan.FromMinutes(5);
            settings.ChangeVisualizationsEnabled = true;
            settings.BackgroundType = BackgroundType.Folder;
            settings.Multiplier = 2.5f;

            Assert.Equal(1, deviceChanges);
            // Both the period and the enabled flag raise ChangeVisualizationsChanged, hence 2.
            Assert.Equal(2, switchChanges);
            // Only BackgroundType raises CustomBackgroundChanged here; SoundSource and Multiplier
            // raise none of the three events counted.
            Assert.Equal(1, backgroundChanges);

            var loaded = new Settings();
            Assert.Equal(SoundSource.Player, loaded.SoundSource);
            Assert.Equal(Tuple.Create("device-1", "Speakers"), loaded.SystemDeviceId);
            Assert.Equal(TimeSpan.FromMinutes(5), loaded.ChangeVisualizationsPeriod);
            Assert.True(loaded.ChangeVisualizationsEnabled);
            Assert.Equal(BackgroundType.Folder, loaded.BackgroundType);
            Assert.Equal(2.5f, loaded.Multiplier);

            loaded.ResetDefaults();
            var reset = new Settings();
            // After a reset the device id is a tuple whose first item is empty.
            Assert.Equal(string.Empty, reset.SystemDeviceId.Item1);
            Assert.False(reset.ChangeVisualizationsEnabled);
            Assert.Equal(BackgroundType.Picture, reset.BackgroundType);
            Assert.Equal(1f, reset.Multiplier);
        }

        [Fact]
        public async Task FavoritesToggleAndSurviveARestart()
        {
            var favorites = new Favorites();
            await favorites.InitAsync();
            // Bars is toggled once and ends as a favourite; Wave is toggled twice and ends as not
            // one.
            await favorites.ToggleFavorite("Obdera.Models.Visualizations.BarsVisualization");
            await favorites.ToggleFavorite("Obdera.Models.Visualizations.WaveVisualization");
            await favorites.ToggleFavorite("Obdera.Models.Visualizations.WaveVisualization");

            var restarted = new Favorites();
            // A new Favorites knows nothing until InitAsync has read the saved list.
            Assert.False(restarted.IsFavorite("Obdera.Models.Visualizations.BarsVisualization"));
            await restarted.InitAsync();
            Assert.True(restarted.IsFavorite("Obdera.Models.Visualizations.BarsVisualization"));
            Assert.False(restarted.IsFavorite("Obdera.Models.Visualizations.WaveVisualization"));
        }

        [Fact]
        public async Task PremiumStaysUnpaid()
        {
            // BuyFeature completes, but Premium is false both before and after the purchase.
            Assert.False(InAppProducts.Current.Premium);
            await InAppProducts.Current.BuyFeature("premium");
            Assert.False(InAppProducts.Current.Premium);
        }

        [Fact]
        public async Task BackgroundRotatorWalksTheChosenFolder()
        {
            var folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, "backgrounds");
            Directory.CreateDirectory(folder);
            // Two images are written out of name order next to a text file. The expected sequence
            // a.jpg, b.png, a.jpg shows the images are sorted by name, the .txt file is skipped,
            // and the walk wraps back to the start.
            File.WriteAllBytes(Path.Combine(folder, "b.png"), new byte[0]);
            File.WriteAllBytes(Path.Combine(folder, "a.jpg"), new byte[0]);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
            // A 100 ms period keeps the three expected changes well inside each 5 s wait.
            var settings = new Settings { IsCustomBackground = true, BackgroundType = BackgroundType.Folder, BackgroundPeriod = TimeSpan.FromMilliseconds(100) };
            var rotator = new BackgroundRotator(settings);
            var shown = new System.Collections.Concurrent.BlockingCollection<string>();
            // ImageChanged may be raised off the test thread, so names go through a
            // BlockingCollection; a null file is queued as null.
            rotator.ImageChanged += (s, e) => shown.Add(rotator.CurrentFile == null ? null : Path.GetFileName(rotator.CurrentFile.Path));

            // The folder is set only after the handler is attached, so the first image shown is
            // not missed.
            settings.BackgroundFolderPath = folder;
            // Waits up to 5 s for the next change and gives "timeout" when none comes.
            string Next() => shown.TryTake(out var name, TimeSpan.FromSeconds(5)) ? name : "timeout";
            Assert.Equal("a.jpg", Next());
            Assert.Equal("b.png", Next());
            Assert.Equal("a.jpg", Next());

            // Turning the custom background off must end with a change to no file. The loop drains
            // names still queued from the running walk until it gets null or a timeout, and the
            // assert fails on a timeout.
            settings.IsCustomBackground = false;
            string name;
            do
            {
                name = Next();
            }
            while (name != null && name != "timeout");
            Assert.Null(name);
        }
    }
}
