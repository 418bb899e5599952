/*
 * Sets up the app when it starts or is reactivated, and passes file and folder picker results back
 * to the objects that asked for them. The parameterless OnLaunched does the shared setup: it
 * merges the common styles, starts loading favorites, creates the root Frame and the static
 * NavigationService once, and opens VisualizationPage when the frame is empty. The launch override
 * adds the hidden status bar and the hardware back handler. OnActivated makes sure that setup has
 * run, then uses the continuation kind and its "action" value to pick which settings object
 * receives the result.
 */
using System;
using System.Threading.Tasks;
using Obdera.Common;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Obdera.Views;
using Obdera.Views.Params;
using Microsoft.Xaml.Interactivity;
using NAudio.Wave;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Devices.Input;
using Windows.Graphics.Display;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace Obdera
{
    sealed partial class App
    {
        /// <summary>
        /// Инициализатор.
        /// </summary>
        public App()
        {
            InitializeComponent();
            // Suspension is the only lifecycle event subscribed here. Launch and activation come
            // in through the overrides below.
            this.Suspending += OnSuspending;
        }

        

        /// <summary>
        /// Вызывается при приостановке выполнения приложения.
        /// </summary>
        /// <param name="sender">Источник запроса приостановки.</param>
        /// <param name="e">Сведения о запросе приостановки.</param>
        private void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // The deferral is completed right away, so nothing is saved on suspend. Any
            // asynchronous saving added here has to finish before Complete is called.
            var deferral = e.SuspendingOperation.GetDeferral();
            deferral.Complete();
        }

        /// <summary>
        /// Запуск приложения
        /// </summary>
        private void OnLaunched()
        {
            InitStyles();

            // Favorites initialization is started but not awaited. The launch goes on before it
            // finishes.
            Favorites.Current.InitAsync().ConfigureAwait(false);

            var frame = Window.Current.Content as Frame;

            // NavigationService is assigned only when the window has no Frame yet. If the content
            // is already a Frame, the existing service and its page history stay in place.
            if (frame == null)
            {
                frame = new Frame();
                NavigationService = new NavigationService(frame);
                // Only one page is kept in the frame's page cache.
                frame.CacheSize = 1;
                Window.Current.Content = frame;
            }

            // Navigation to the first page happens only on an empty frame. A repeated launch that
            // finds a page already showing leaves it as it is.
            if (frame.Content == null)
            {
                NavigationService.NavigateAsync<VisualizationPage>().ConfigureAwait(false);
            }

            // Проверка текущего окна и обеспечение его активности
            Window.Current.Activate();
        }

        /// <summary>
        /// Инициализация объединенных словарей ресурсов
        /// </summary>
        private void InitStyles()
        {
            var defaultStylesSource = "ms-appx:///Styles/Common.xaml";

            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            mergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(defaultStylesSource) });
        }


        /// <summary>
        /// Настройка обработки быстрого запуска приложения, трассировки, инициализации среды и т. д.
        /// запуск для отображения загруженного контента в окне.
        /// </summary>
        /// <param name="args">Сведения о запросе, в результате которого было выполнено запуск приложения.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // The shared setup runs first, so the frame and NavigationService exist before the
            // back handler can use them.
            OnLaunched();

            // Hiding the status bar is started without awaiting its completion.
            UI.HideStatusBar().ConfigureAwait(false);

            // Removed first, so a repeated launch in the same process keeps a single handler.
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // The press is marked handled only when there is a page to go back to. Otherwise
            // Handled stays false and the system does its default back action.
            if (NavigationService.CanGoBack)
            {
                e.Handled = true;
                NavigationService.GoBack();
            }
        }

        protected override void OnActivated(IActivatedEventArgs args)
        {
            // An app terminated while the picker was open comes back here without a launch, so
            // it is launched first: the window gets its frame and the first page.
            if (!(Window.Current.Content is Frame))
                OnLaunched(null);

            // Activations that are not continuations, or that carry no "action" entry, do nothing
            // here beyond the launch check above.
            var contargs = args as IContinuationActivatedEventArgs;
            if (contargs != null && contargs.ContinuationData.ContainsKey("action"))
            {
                switch (contargs.Kind)
                {
                    case ActivationKind.PickFileContinuation:
                        if ((string)contargs.ContinuationData["action"] == "ChooseBackground")
                            Settings.Current.ContinueChooseBackground(args as FileOpenPickerContinuationEventArgs);
                        else if((string)contargs.ContinuationData["action"] == "ChooseEclipseLogo")
                        {
                            // If the Eclipse params page is still showing, the logo result goes to
                            // its view model's Settings, so the page sees the change. Otherwise a
                            // new EclipseParams receives the result.
                            var rootFrame = Window.Current.Content as Frame;
                            var currentPage = rootFrame.Content;
                            EclipseParams eSettings = null;
                            if (currentPage is Views.Params.EclipseParamsPage)
                            {
                                eSettings = ((currentPage as EclipseParamsPage).DataContext as ViewModels.Params.EclipseParamsPageViewModel).Settings;
                            }
                            else
                            {
                                eSettings = new EclipseParams();
                            }
                            eSettings.ContinueChooseLogo(contargs as FileOpenPickerContinuationEventArgs);
                        }
                        else if ((string)contargs.ContinuationData["action"] == "ChoosePillarsSkybox")
                        {
                            // Handled like the logo case: the Pillars page's own settings are used
                            // when that page is current, and a new PillarsParams is used
                            // otherwise.
                            var rootFrame = Window.Current.Content as Frame;
                            var currentPage = rootFrame.Content;
                            PillarsParams pSettings = null;
                            if (currentPage is PillarsParamsPage)
                            {
                                pSettings = ((currentPage as PillarsParamsPage).DataContext as ViewModels.Params.PillarsParamsPageViewModel).Settings;
                            }
                            else
                            {
                                pSettings = new PillarsParams();
                            }
                            pSettings.ContinueChooseSkybox(contargs as FileOpenPickerContinuationEventArgs);
                        }
                        break;

                    case ActivationKind.PickFolderContinuation:
                        if ((string)contargs.ContinuationData["action"] == "ChooseShuffleFolder")
                        {
                            // The shuffle folder is routed the same way, preferring the settings
                            // of the current ShuffleParamsPage.
                            var rootFrame = Window.Current.Content as Frame;
                            var currentPage = rootFrame.Content;
                            ShuffleParams sSettings = null;
                            if (currentPage is ShuffleParamsPage)
                            {
                                sSettings = ((currentPage as ShuffleParamsPage).DataContext as ViewModels.Params.ShuffleParamsPageViewModel).Settings;
                            }
                            else
                            {
                                sSettings = new ShuffleParams();
                            }
                            sSettings.ContinueChooseFolder(contargs as FolderPickerContinuationEventArgs);
                        }
                        else if((string)contargs.ContinuationData["action"] == "ChooseSoundFolder")
                        {
                            // The sound folder goes straight to the shared SoundPlayer instance,
                            // so no page lookup is needed.
                            SoundPlayer.Current.ContinueChooseFolder(contargs as FolderPickerContinuationEventArgs);
                        }
                        else if ((string)contargs.ContinuationData["action"] == "ChooseBackgroundFolder")
                            Settings.Current.ContinueChooseBackgroundFolder(args as FolderPickerContinuationEventArgs);
                        break;
                }
            }
        }

        /// <summary>
        /// Shared across the app: set in OnLaunched when the root frame is created, and read by the
        /// back-button handler.
        /// </summary>
        public static Common.NavigationService NavigationService { get; set; }
    }
}
