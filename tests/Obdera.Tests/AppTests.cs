using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Obdera.Common;
using Obdera.CoreAudio.Common;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Obdera.ViewModels;
using Obdera.ViewModels.Params;
using Obdera.Views;
using Obdera.Views.Params;
using Windows.ApplicationModel.Activation;
using Windows.Devices.Input;
using Windows.Foundation;
using Windows.Phone.UI.Input;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Xunit;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace Obdera.Tests
{
    /// <summary>
    /// The app launched once in this process, as the host launches it; each test starts on the visualization
    /// page showing Bars and drives the pages' view models.
    /// </summary>
    public class LaunchedApp : IDisposable
    {
        /// <summary>
        /// One temporary folder per fixture holds the app data, the tone and every file the tests
        /// pick; Dispose deletes it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "obdera-app-" + Guid.NewGuid().ToString("N"));

        public LaunchedApp()
        {
            Directory.CreateDirectory(Folder);
            // Set before the app is made, so the app's first reads use this folder.
            Environment.SetEnvironmentVariable("STUB_APPDATA", Path.Combine(Folder, "appdata"));
            Tone = Path.Combine(Folder, "tone.wav");
            // 44100 samples at 44100 Hz make one second of 16-bit mono audio. Each sample is a 440
            // Hz sine at half amplitude, passed as a float in -1..1 and written as 16-bit.
            using (var writer = new WaveFileWriter(Tone, new WaveFormat(44100, 16, 1)))
            {
                for (int i = 0; i < 44100; i++)
                    writer.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 44100)));
            }
            // Starts from an empty window, as a new process would.
            Window.Current.Content = null;
            Instance = MakeApp();
            Launch(Instance);
        }

        public Application Instance { get; }

        /// <summary>
        /// OnLaunched is protected, so it is found by reflection, picking the overload that takes
        /// exactly LaunchActivatedEventArgs.
        /// </summary>
        public static void Launch(Application app) =>
            AppType.GetMethod("OnLaunched", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(LaunchActivatedEventArgs) }, null)
                .Invoke(app, new object[] { new LaunchActivatedEventArgs() });

        /// <summary>App is internal; the host makes it as Main does.</summary>
        public static readonly Type AppType = typeof(VisualizationPage).Assembly.GetType("Obdera.App");

        public static Application MakeApp() => (Application)Activator.CreateInstance(AppType);

        /// <summary>
        /// NavigationService is a public static property of the internal App type, so it is read by
        /// reflection.
        /// </summary>
        public static NavigationService Navigation => (NavigationService)AppType.GetProperty("NavigationService").GetValue(null);

        public string Tone { get; }
        /// <summary>
        /// The cast throws if the window holds anything but a Frame.
        /// </summary>
        public Frame Frame => (Frame)Window.Current.Content;

        public void Dispose()
        {
            // Returns to the visualization page and, on the UI thread, moves input to the player
            // and stops the visualization, so audio input and rendering are switched off before
            // the folder is deleted.
            Navigation.NavigateAsync<VisualizationPage>().Wait();
            var vm = (VisualizationPageViewModel)((Page)Frame.Content).DataContext;
            UI.RunAsync(() =>
            {
                vm.SetSoundSourceCommand.Execute(SoundSource.Player);
                vm.Visualization.Stop();
            }).Wait();
            Window.Current.Content = null;
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Shares the "env" collection with AppStateTests, so the two classes' changes to process-wide
    /// environment variables never overlap.
    /// </summary>
    [Collection("env")]
    public class AppTests : IClassFixture<LaunchedApp>, IDisposable
    {
        private readonly LaunchedApp app;
        private readonly VisualizationPageViewModel vm;

        public AppTests(LaunchedApp app)
        {
            this.app = app;
            // Both variables are set again for every test, because AppStateTests in the same
            // collection repoints STUB_APPDATA and this class's Dispose clears STUB_AUDIO_INPUT.
            Environment.SetEnvironmentVariable("STUB_APPDATA", Path.Combine(app.Folder, "appdata"));
            Environment.SetEnvironmentVariable("STUB_AUDIO_INPUT", app.Tone);
            // When Application.Current is not an App, a new App is made; its constructor sets
            // Application.Current.
            if (Application.Current?.GetType() != LaunchedApp.AppType)
                LaunchedApp.MakeApp();
            Settings.Current.ResetDefaults();
            // Smooth transitions are off, so a swipe switches the visualization at once unless a
            // test turns them on.
            Settings.Current.IsSmoothTransition = false;
            // The navigation parameter is the full type name of the visualization to show.
            LaunchedApp.Navigation.NavigateAsync<VisualizationPage>(typeof(BarsVisualization).ToString()).Wait();
            vm = (VisualizationPageViewModel)Page<VisualizationPage>().DataContext;
        }

        public void Dispose()
        {
            // Stops periodic switching so no switch starts during the next test.
            Settings.Current.ChangeVisualizationsEnabled = false;
            // A switch already under way ends before the next test.
            Thread.Sleep(50);
            // An empty dispatcher call returns only after the work queued before it has run.
            UI.RunAsync(() => { }).Wait();
            foreach (var name in new[] { "STUB_AUDIO_INPUT", "STUB_PICK", "STUB_DIALOG_CHOICE" })
                Environment.SetEnvironmentVariable(name, null);
        }

        [Fact]
        public void ProgramStartsOnTheVisualizationPagePresentingFrames()
        {
            // Runs the built app assembly as a separate dotnet process, with its own app data
            // folder under "start" and the tone as input.
            var start = new ProcessStartInfo("dotnet", "\"" + LaunchedApp.AppType.Assembly.Location + "\"") { RedirectStandardOutput = true };
            start.Environment["STUB_APPDATA"] = Path.Combine(app.Folder, "start");
            start.Environment["STUB_AUDIO_INPUT"] = app.Tone;
            var lines = new BlockingCollection<string>();
            using (var process = Process.Start(start))
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                var seen = new List<string>();
                var clock = Stopwatch.StartNew();
                // Collects output lines until one reports a positive frame count for some swap
                // chain, or about 10 s in total pass. Each wait is shortened by the time already
                // spent, and Math.Max keeps it from going negative, which TryTake rejects.
                while (!seen.Any(l => Regex.IsMatch(l, @"^swap chain \d+ \(\w+\): [1-9]\d* frames$"))
                    && lines.TryTake(out var line, TimeSpan.FromSeconds(Math.Max(0, 10 - clock.Elapsed.TotalSeconds))))
                    seen.Add(line);
                process.Kill();

                Assert.Contains("navigated: Obdera.Views.VisualizationPage", seen);
                // On success the last line collected is the frame-count line; after a timeout it
                // is some other line and this assert fails.
                Assert.Matches(@"^swap chain \d+ \(\w+\): [1-9]\d* frames$", seen.Last());
            }
        }

        [Fact]
        public void EveryVisualizationComputesAndPresentsFramesOfATone()
        {
            // 8820 bytes are 4410 16-bit mono samples, which is 0.1 s of the tone. The reader
            // skips the WAV header and returns sample data only.
            var bytes = new byte[8820];
            using (var reader = new WaveFileReader(app.Tone))
                reader.Read(bytes, 0, bytes.Length);
            var format = new CoreAudio.Common.WaveFormat { BitsPerSample = 16, Channels = 1, SampleRate = 44100 };
            // Makes new instances of every listed visualization type, separate from the ones the
            // list holds.
            var all = VisualizationList.GetList().Select(v => (IVisualization)Activator.CreateInstance(v.GetType())).ToList();
            try
            {
                Ui(() => all.ForEach(v => v.Start(480, 800)));
                // Each visualization gets the same buffer once, from the test thread.
                all.ForEach(v => v.ProcessData(new AudioBufferCapturedEventArgs(bytes, bytes.Length), format));
                // Waits up to 10 s for at least 3 presented frames from each visualization. The
                // assert then names the ones that fell short.
                SpinWait.SpinUntil(() => all.All(v => Presented(v) >= 3), 10000);
                Assert.Empty(all.Where(v => Presented(v) < 3).Select(v => v.Name));
            }
            finally
            {
                // Stops every visualization even after a failure, so none keeps presenting into
                // later tests.
                Ui(() => all.ForEach(v => v.Stop()));
            }
        }

        [Fact]
        public void ChoosingAFreeVisualizationOpensAndSavesIt_APremiumOneRunsAsADemoOnly()
        {
            var select = OpenSelectPage();
            var names = select.Visualizations.Select(v => v.Name.GetResourceStringOrDefault()).ToList();
            // The select page lists 40 visualizations, sorted by their resource names, and marks
            // Bars as selected.
            Assert.Equal(40, names.Count);
            Assert.Equal(names.OrderBy(n => n), names);
            Assert.Equal(typeof(BarsVisualization).ToString(), select.SelectedTypeName);

            // Wave is free, so choosing it both shows it and saves it as the selected
            // visualization.
            Ui(() => select.SelectCommand.Execute(Click(select, typeof(WaveVisualization))));
            Assert.IsType<WaveVisualization>(vm.Visualization);
            Assert.IsType<WaveVisualization>(SelectedVisualization.Load());

            // Dismissed: nothing opens.
            select = OpenSelectPage();
            // With STUB_DIALOG_CHOICE unset, the stub dialog returns no command. Tesla, which is
            // premium, does not open and the select page stays.
            Ui(() => select.SelectCommand.Execute(Click(select, typeof(TeslaVisualization))));
            Assert.IsType<SelectVisualizationPage>(app.Frame.Content);

            // Choosing the command labelled "Demo" shows Tesla but leaves Wave as the saved
            // selection.
            Environment.SetEnvironmentVariable("STUB_DIALOG_CHOICE", "Demo");
            Ui(() => select.SelectCommand.Execute(Click(select, typeof(TeslaVisualization))));
            Assert.IsType<TeslaVisualization>(vm.Visualization);
            Assert.IsType<WaveVisualization>(SelectedVisualization.Load());

            // The 20 s demo timer is running; its tick returns to the last free visualization.
            var field = typeof(VisualizationPageViewModel).GetField("demoTimer", BindingFlags.Instance | BindingFlags.NonPublic);
            var timer = (Windows.System.Threading.ThreadPoolTimer)field.GetValue(vm);
            // The timer is cancelled so it cannot fire later. Its tick method is then invoked
            // directly, which avoids waiting 20 s, and must go back to Wave, which then renders
            // again.
            timer.Cancel();
            typeof(VisualizationPageViewModel).GetMethod("DemoTimerTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, new object[] { timer });
            Assert.IsType<WaveVisualization>(vm.Visualization);
            Assert.True(SpinWait.SpinUntil(() => Presented(vm.Visualization) > 0, 3000));
        }

        [Fact]
        public void FavouritesToggleFromTheMenu_TheListAndSwitchingFollowThem()
        {
            var select = OpenSelectPage();
            // Wave is toggled three times (on, off, on) and Plasma once, so both end as
            // favourites. Each wait allows up to 3 s for the toggle to take effect.
            foreach (var type in new[] { typeof(WaveVisualization), typeof(WaveVisualization), typeof(WaveVisualization), typeof(PlasmaVisualization) })
            {
                var item = select.Visualizations.First(v => v.GetType() == type);
                // The expected state is read before the toggle, so the wait checks for the flip
                // and not for a fixed value.
                var wanted = !item.IsFavorite;
                Ui(() => select.FavoriteCommand.Execute(item));
                Assert.True(SpinWait.SpinUntil(() => item.IsFavorite == wanted, 3000));
            }

            select.ShowFavorite = true;
            // The favourites filter shows only Plasma and Wave, in name order like the full list.
            Assert.Equal(new[] { typeof(PlasmaVisualization), typeof(WaveVisualization) }, select.Visualizations.Select(v => v.GetType()));
            select.ShowFavorite = false;
            Assert.Equal(40, select.Visualizations.Count);
            Ui(() => select.BackCommand.Execute(null));

            // With favourite switching on, a long left swipe from Bars goes to Plasma, then to
            // Wave, skipping every visualization that is not a favourite.
            Settings.Current.IsChangeVisualizationsFavorite = true;
            Swipe(-0.7, 0.1);
            Assert.IsType<PlasmaVisualization>(vm.Visualization);
            Swipe(-0.7, 0.1);
            Assert.IsType<WaveVisualization>(vm.Visualization);
        }

        [Fact]
        public void SwitchingRunsOnItsPeriodInOrderOrAtRandom()
        {
            // The expected next visualization after Bars, in order, with neither random nor
            // favourites mode.
            var expected = VisualizationList.GetNextVisualization(typeof(BarsVisualization).ToString(), false, false).GetType();
            var shown = new List<Type>();
            // PropertyChanged may be raised off the test thread, so the list is only touched under
            // its lock.
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.Visualization)) lock (shown) shown.Add(vm.Visualization.GetType()); };
            Settings.Current.ChangeVisualizationsPeriod = TimeSpan.FromMilliseconds(300);
            Settings.Current.ChangeVisualizationsEnabled = true;
            Assert.True(SpinWait.SpinUntil(() => { lock (shown) return shown.Count > 0; }, 3000));
            // The first periodic switch, 300 ms after enabling, must be the in-order successor of
            // Bars.
            Assert.Equal(expected, shown[0]);

            Settings.Current.IsChangeVisualizationsRandom = true;
            var seen = new HashSet<Type>();
            // In random mode, the types shown after the first switch are collected until there are
            // 4 distinct ones or 5 s pass. None of them may be premium.
            SpinWait.SpinUntil(() => { lock (shown) { seen.UnionWith(shown.Skip(1)); return seen.Count >= 4; } }, 5000);
            Settings.Current.ChangeVisualizationsEnabled = false;

            Assert.True(seen.Count >= 4);
            Assert.Empty(seen.Intersect(VisualizationList.GetList().Where(v => v.IsPremium).Select(v => v.GetType())));
        }

        [Fact]
        public void ALongTouchSwipeLeftChangesTheVisualization_WithASmoothFade()
        {
            // Three swipes must be ignored: one of only half the width, one with a vertical part
            // of 0.3 of the height, and one made with a mouse. Bars stays shown.
            Swipe(-0.5, 0.1);
            Swipe(-0.7, 0.3);
            Swipe(-0.7, 0.1, PointerDeviceType.Mouse);
            Assert.IsType<BarsVisualization>(vm.Visualization);

            var next = VisualizationList.GetNextVisualization(typeof(BarsVisualization).ToString(), false, false).GetType();
            // A touch swipe of 0.7 of the width with a small vertical part moves to the next
            // visualization in order.
            Swipe(-0.7, 0.1);
            Assert.IsType(next, vm.Visualization);

            Settings.Current.IsSmoothTransition = true;
            var after = VisualizationList.GetNextVisualization(next.ToString(), false, false).GetType();
            double highest = 0;
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.TransitionOpacity)) highest = Math.Max(highest, vm.TransitionOpacity); };
            Type shown = null, fading = null;
            // Read in the same dispatcher call as the swipe. At that moment the old visualization
            // is still Visualization and the new one is fading in as TransitionVisualization.
            Swipe(-0.7, 0.1, then: () => { shown = vm.Visualization.GetType(); fading = vm.TransitionVisualization?.GetType(); });
            Assert.Equal(next, shown);
            Assert.Equal(after, fading);
            // The fade must pass an opacity above 0.9, then clear the transition and set the
            // opacity back to 0. After that the new visualization is shown and saved.
            Assert.True(SpinWait.SpinUntil(() => vm.TransitionVisualization == null && vm.TransitionOpacity == 0 && highest > 0.9, 3000));
            Assert.IsType(after, vm.Visualization);
            Assert.IsType(after, SelectedVisualization.Load());
        }

        [Fact]
        public void SoundSourceSwitchMovesTheInput_AndADeviceChangeRestartsSystemCapture()
        {
            Ui(() => vm.SetSoundSourceCommand.Execute(SoundSource.Microphone));
            // The microphone input is the tone from STUB_AUDIO_INPUT, and it must reach
            // CapturedAudioBuffer within 3 s.
            Assert.True(SpinWait.SpinUntil(() => Heard(vm.Visualization) != null, 3000));

            Ui(() => vm.SetSoundSourceCommand.Execute(SoundSource.Player));
            Assert.Equal(SoundSource.Player, Settings.Current.SoundSource);
            Assert.False(vm.IsCapturing);
            // The 100 ms pause lets buffers already under way arrive before clearing. No folder
            // has been chosen yet, so the next 200 ms must bring nothing.
            Thread.Sleep(100);
            ClearHeard(vm.Visualization);
            Thread.Sleep(200);
            Assert.Null(Heard(vm.Visualization));

            // The player's folder comes from the picker started on the page, through App.OnActivated.
            var music = Path.Combine(app.Folder, "music");
            Directory.CreateDirectory(music);
            File.Copy(app.Tone, Path.Combine(music, "tone.wav"), true);
            // The folder picker answers with a folder holding a copy of the tone. The player then
            // plays it, and audio is heard again.
            Environment.SetEnvironmentVariable("STUB_PICK", music);
            Ui(() => vm.SoundPlayer.ChooseFolder());
            Assert.True(SpinWait.SpinUntil(() => Heard(vm.Visualization) != null, 3000));

            Ui(() => vm.SetSoundSourceCommand.Execute(SoundSource.System));
            Assert.True(vm.IsCapturing);
            var capturing = new List<bool>();
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.IsCapturing)) capturing.Add(vm.IsCapturing); };
            // Changing the device while capturing system audio must stop and restart capture, so
            // IsCapturing goes false then true during this setter. Audio then arrives again.
            Settings.Current.SystemDeviceId = new SettingsPageViewModel().SystemAudioDevices.Last();
            Assert.Equal(new[] { false, true }, capturing);
            ClearHeard(vm.Visualization);
            Assert.True(SpinWait.SpinUntil(() => Heard(vm.Visualization) != null, 3000));
        }

        [Fact]
        public void EachCaptureHasOneConsumer_WhichEndsWhenCaptureStops()
        {
            // Capture started inside InTask starts its consumer task on the same scheduler.
            var tasks = new ThreadPerTask();
            // Each InTask action runs on a task of ThreadPerTask and is waited for, so any thread
            // still alive afterwards belongs to a task the action started.
            void InTask(Action action) => Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, tasks).Wait();
            InTask(() => Ui(() => vm.SetSoundSourceCommand.Execute(SoundSource.System)));
            InTask(() => Settings.Current.SystemDeviceId = new SettingsPageViewModel().SystemAudioDevices.Last());
            ClearHeard(vm.Visualization);
            Assert.True(SpinWait.SpinUntil(() => Heard(vm.Visualization) != null, 3000));
            // The two InTask threads end with their actions. Exactly one other thread may still
            // run after a 1 s join: the consumer of the current capture. The consumer of the
            // capture the device change replaced must already have ended.
            Assert.Equal(1, tasks.Threads.Count(t => !t.Join(1000)));

            Ui(() => vm.SetSoundSourceCommand.Execute(SoundSource.Player));
            // Moving to the player stops capture, and every thread, the last consumer included,
            // must end within 3 s.
            Assert.All(tasks.Threads, t => Assert.True(t.Join(3000)));
        }

        [Fact]
        public void ALaunchAgainInTheSameProcess_BackGoesOnePagePerPress()
        {
            // Launches the same App a second time, then pushes the settings and about pages.
            LaunchedApp.Launch(app.Instance);
            LaunchedApp.Navigation.NavigateAsync<SettingsPage>().Wait();
            LaunchedApp.Navigation.NavigateAsync<AboutPage>().Wait();
            // A field-like event keeps its handlers in a private static field of the same name,
            // read here to raise BackPressed by hand.
            var pressed = (Delegate)typeof(HardwareButtons).GetField("BackPressed", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var args = new BackPressedEventArgs();
            // Only the handlers whose target is this app are invoked. One press must go back
            // exactly one page, from AboutPage to SettingsPage, and mark the press handled.
            Ui(() => pressed.GetInvocationList().Where(h => h.Target == app.Instance).ToList().ForEach(h => h.DynamicInvoke(null, args)));
            Assert.True(args.Handled);
            Assert.IsType<SettingsPage>(app.Frame.Content);
        }

        [Fact]
        public void APickAnsweredAfterTheAppWasTerminated_LaunchesItAndKeepsTheFile()
        {
            var logo = Path.Combine(app.Folder, "terminated.png");
            File.WriteAllBytes(logo, new byte[0]);
            LaunchedApp.Navigation.NavigateAsync<EclipseParamsPage>().Wait();
            var eclipse = (EclipseParamsPageViewModel)Page<EclipseParamsPage>().DataContext;
            var frame = app.Frame;
            var navigation = LaunchedApp.Navigation;
            // Terminated while the picker is open: the next process has a new app and an empty window.
            Window.Current.Content = null;
            LaunchedApp.MakeApp();
            try
            {
                Environment.SetEnvironmentVariable("STUB_PICK", logo);
                Ui(() => eclipse.ChooseLogoCommand.Execute(null));
                Assert.Equal(logo, new EclipseParams().LogoFileName);
                Assert.IsType<VisualizationPage>(((Frame)Window.Current.Content).Content);
            }
            finally
            {
                // Stops and disposes the view model of the relaunched page, then puts back the
                // fixture's frame and navigation service for the tests that follow.
                if ((Window.Current.Content as Frame)?.Content is Page { DataContext: VisualizationPageViewModel relaunched })
                    Ui(() => { relaunched.Visualization.Stop(); relaunched.Dispose(); });
                Window.Current.Content = frame;
                LaunchedApp.AppType.GetProperty("NavigationService").SetValue(null, navigation);
            }
        }

        [Fact]
        public void SettingsPageChangesSettings_ResetRestoresThem_PickersReachThem()
        {
            Ui(() => vm.OpenSettingsCommand.Execute(null));
            var settings = (SettingsPageViewModel)Page<SettingsPage>().DataContext;
            // Takes the last option of each list. The saved values checked below show these are a
            // one-hour period, a canvas scale of 0.2 and the Folder background.
            settings.Settings.ChangeVisualizationsPeriod = settings.Periods.Last();
            settings.Settings.SystemDeviceId = settings.SystemAudioDevices.Last();
            settings.Settings.CanvasScale = settings.CanvasScales.Last();
            settings.Settings.BackgroundType = settings.BackgroundTypes.Last();
            var picture = Path.Combine(app.Folder, "picture.png");
            File.WriteAllBytes(picture, new byte[0]);
            // The file picker answers with the picture, then the folder picker with the fixture
            // folder.
            Environment.SetEnvironmentVariable("STUB_PICK", picture);
            Ui(() => settings.ChooseBackgroundCommand.Execute(null));
            Environment.SetEnvironmentVariable("STUB_PICK", app.Folder);
            Ui(() => settings.ChooseBackgroundFolderCommand.Execute(null));

            // A new Settings reads what was saved, not the page's instance.
            var saved = new Settings();
            Assert.Equal(TimeSpan.FromHours(1), saved.ChangeVisualizationsPeriod);
            Assert.Equal(settings.SystemAudioDevices.Last(), saved.SystemDeviceId);
            Assert.Equal(0.2f, saved.CanvasScale);
            Assert.Equal(BackgroundType.Folder, saved.BackgroundType);
            Assert.Equal(picture, saved.BackgroundFileName);
            Assert.Equal(app.Folder, saved.BackgroundFolderPath);

            // After a reset the period is 60 s, the device is the first in the list and the
            // background file name is empty.
            Ui(() => settings.ResetDefaultsCommand.Execute(null));
            saved = new Settings();
            Assert.Equal(TimeSpan.FromSeconds(60), saved.ChangeVisualizationsPeriod);
            Assert.Equal(settings.SystemAudioDevices.First(), saved.SystemDeviceId);
            Assert.Equal("", saved.BackgroundFileName);

            Ui(() => settings.BackCommand.Execute(null));
            Assert.IsType<VisualizationPage>(app.Frame.Content);
        }

        [Fact]
        public void ParamsPageChangeIsUsedWhenTheVisualizationResumes()
        {
            Ui(() => vm.OpenParamsCommand.Execute(null));
            var bars = (BarsParamsPageViewModel)Page<BarsParamsPage>().DataContext;
            // 64 bars are set on the params page. After going back, the Bars visualization's
            // private visibleFreqCount holds 64 and it presents frames again.
            bars.Settings.Count = 64;
            Ui(() => bars.BackCommand.Execute(null));

            Assert.IsType<VisualizationPage>(app.Frame.Content);
            Assert.Equal(64, typeof(BarsVisualization).GetField("visibleFreqCount", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vm.Visualization));
            Assert.True(SpinWait.SpinUntil(() => Presented(vm.Visualization) > 0, 3000));
        }

        [Fact]
        public void ParamsPickersReachTheOpenPage()
        {
            var logo = Path.Combine(app.Folder, "logo.png");
            var skybox = Path.Combine(app.Folder, "sky.dds");
            // Empty files are enough, since only the picked paths are checked.
            File.WriteAllBytes(logo, new byte[0]);
            File.WriteAllBytes(skybox, new byte[0]);

            LaunchedApp.Navigation.NavigateAsync<EclipseParamsPage>().Wait();
            var eclipse = (EclipseParamsPageViewModel)Page<EclipseParamsPage>().DataContext;
            Environment.SetEnvironmentVariable("STUB_PICK", logo);
            Ui(() => eclipse.ChooseLogoCommand.Execute(null));
            Assert.Equal(logo, eclipse.Settings.LogoFileName);

            LaunchedApp.Navigation.NavigateAsync<PillarsParamsPage>().Wait();
            var pillars = (PillarsParamsPageViewModel)Page<PillarsParamsPage>().DataContext;
            Environment.SetEnvironmentVariable("STUB_PICK", skybox);
            Ui(() => pillars.ChooseSkyboxCommand.Execute(null));
            Assert.Equal(skybox, pillars.Settings.SkyboxFileName);

            LaunchedApp.Navigation.NavigateAsync<ShuffleParamsPage>().Wait();
            var shuffle = (ShuffleParamsPageViewModel)Page<ShuffleParamsPage>().DataContext;
            Environment.SetEnvironmentVariable("STUB_PICK", app.Folder);
            Ui(() => shuffle.ChooseFolderCommand.Execute(null));
            Assert.Equal(app.Folder, shuffle.Settings.FolderPath);
            // Picking a shuffle folder also sets and saves IsCustomFolder.
            Assert.True(new ShuffleParams().IsCustomFolder);
        }

        [Fact]
        public void ShuffleShowsThePickedFolderInTurn_ElseItsOwnImages()
        {
            var images = typeof(ShuffleVisualization).GetField("shuffleImages", BindingFlags.Instance | BindingFlags.NonPublic);
            var index = typeof(ShuffleVisualization).GetField("imageIndex", BindingFlags.Instance | BindingFlags.NonPublic);
            var own = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Visual-resources", "Shuffle", "background"));
            var folder = Path.Combine(app.Folder, "shuffle");
            Directory.CreateDirectory(folder);
            // Copies the first three of the visualization's own images, reusing them in turn if
            // there are fewer, and adds a text file that must not be counted.
            for (int i = 0; i < 3; i++)
                File.Copy(own[i % own.Length], Path.Combine(folder, i + ".png"), true);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

            foreach (var custom in new[] { false, true })
            {
                // The object is made only so its initializer saves these values; ImagePeriod 50
                // makes the images change quickly.
                new ShuffleParams { IsCustomFolder = custom, FolderPath = folder, ImagePeriod = 50 };
                var shuffle = new ShuffleVisualization();
                Ui(() => shuffle.Start(480, 800));
                try
                {
                    // The expected count is 3 from the picked folder, or the number of the
                    // visualization's own images when the custom folder is off.
                    var expected = custom ? 3 : own.Length;
                    Assert.True(SpinWait.SpinUntil(() => (images.GetValue(shuffle) as System.Collections.ICollection)?.Count == expected, 3000));
                    var shown = new HashSet<int>();
                    // Samples imageIndex modulo the count until every position has been seen, for
                    // at most 3 s. Add short-circuits on a repeat. With 3 images and indices 0, 0,
                    // 1, 2 the loop stops on the third distinct value.
                    SpinWait.SpinUntil(() => shown.Add((int)index.GetValue(shuffle) % expected) && shown.Count == expected, 3000);
                    Assert.Equal(expected, shown.Count);
                }
                finally
                {
                    Ui(() => shuffle.Stop());
                }
            }
        }

        [Fact]
        public void AboutShowsTheVersion_AndBuyingPremiumStaysUnpaid()
        {
            Ui(() => vm.OpenAboutCommand.Execute(null));
            var about = (AboutPageViewModel)Page<AboutPage>().DataContext;
            // The version must be three dot-separated numbers.
            Assert.Matches(@"^\d+\.\d+\.\d+$", about.AppVersion);

            Ui(() => about.BuyPremiumCommand.Execute(null));
            Assert.False(about.Purchases.Premium);
            Ui(() => about.BackCommand.Execute(null));
            Assert.IsType<VisualizationPage>(app.Frame.Content);
        }

        /// <summary>
        /// Runs on the dispatcher, as the page's events and commands do in the app.
        /// </summary>
        private static void Ui(Action action)
        {
            // Blocks the test thread until the action has run on the dispatcher.
            UI.RunAsync(() => action()).Wait();
        }

        private T Page<T>() where T : Page
        {
            // Fails the test if the frame shows any other page, and otherwise returns it typed.
            return Assert.IsType<T>(app.Frame.Content);
        }

        private SelectVisualizationPageViewModel OpenSelectPage()
        {
            Ui(() => vm.OpenSelectVisualizationCommand.Execute(null));
            return (SelectVisualizationPageViewModel)Page<SelectVisualizationPage>().DataContext;
        }

        private static ItemClickEventArgs Click(SelectVisualizationPageViewModel select, Type type)
        {
            // The clicked item is the list's own instance of that type; First throws if the type
            // is not listed.
            return new ItemClickEventArgs { ClickedItem = select.Visualizations.First(v => v.GetType() == type) };
        }

        /// <summary>
        /// A swipe across the given parts of the window; then runs in the same dispatcher call, before any timer.
        /// </summary>
        private void Swipe(double width, double height, PointerDeviceType device = PointerDeviceType.Touch, Action then = null)
        {
            // With the 480x800 window, a swipe of -0.7 by 0.1 is -336 by 80 pixels.
            var bounds = Window.Current.Bounds;
            Ui(() =>
            {
                vm.ManipulationCompletedCommand.Execute(new ManipulationCompletedRoutedEventArgs
                {
                    PointerDeviceType = device,
                    Cumulative = new ManipulationDelta { Translation = new Point(bounds.Width * width, bounds.Height * height) }
                });
                // Runs in the same dispatcher call, so it sees the state the swipe left before any
                // timer tick.
                then?.Invoke();
            });
        }

        /// <summary>
        /// Runs each task on a thread of its own, so a test can see whether the task ended.
        /// </summary>
        private sealed class ThreadPerTask : TaskScheduler
        {
            private readonly List<Thread> threads = new List<Thread>();

            public Thread[] Threads { get { lock (threads) return threads.ToArray(); } }

            protected override void QueueTask(Task task)
            {
                // Each task gets a new background thread, which cannot keep the process alive.
                var thread = new Thread(() => TryExecuteTask(task)) { IsBackground = true };
                lock (threads) threads.Add(thread);
                thread.Start();
            }

            /// <summary>
            /// Refusing inline execution makes Wait block instead of running the task on the
            /// waiting thread, so every task keeps a thread of its own.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

            protected override IEnumerable<Task> GetScheduledTasks() => null;
        }

        private static long Presented(IVisualization visualization)
        {
            // Gives 0 when the visualization has no panel yet or its panel has no frame counter.
            return visualization.SwapChainPanel?.Frames?.Presented ?? 0;
        }

        /// <summary>
        /// The non-public CapturedAudioBuffer is read to see whether audio arrived, and set to null
        /// to clear it. Heard is non-null once a buffer has arrived since the last clear.
        /// </summary>
        private static readonly PropertyInfo CapturedAudioBuffer =
            typeof(VisualizationBase).GetProperty("CapturedAudioBuffer", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object Heard(IVisualization visualization) => CapturedAudioBuffer.GetValue(visualization);

        private static void ClearHeard(IVisualization visualization) => CapturedAudioBuffer.SetValue(visualization, null);
    }
}
