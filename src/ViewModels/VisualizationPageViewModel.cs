/*
 * Drives a full-screen audio visualization page: it keeps the display on, chooses which
 * visualization is shown, feeds it audio and swaps it on navigation, a left swipe or a periodic
 * timer. Audio arrives either from SoundPlayer's AudioBufferCaptured event or from an
 * AudioCaptureStream, whose callbacks enqueue buffers into a BlockingCollection that a background
 * task drains into the visualizations. With smooth transitions on, the next visualization runs
 * alongside the current one while TransitionOpacity climbs on a 20 ms timer, then takes its place.
 * Timer callbacks run on the thread pool and hop to the UI thread through UI.RunAsync. Dispose
 * stops capture, cancels the timers and unhooks the Settings and Window events.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Input;
using Obdera.Common;
using Obdera.CoreAudio.Common;
using Obdera.Models;
using Obdera.Models.Visualizations;
using Obdera.Services;
using Obdera.Services.Interfaces;
using Obdera.Views;
using Windows.Devices.Input;
using Windows.System.Display;
using Windows.System.Threading;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace Obdera.ViewModels
{
	public class VisualizationPageViewModel : BindableBase, IDisposable
	{
		private ICommand imageTappedCommand;
		public ICommand ImageTappedCommand => imageTappedCommand ?? (imageTappedCommand = new RelayCommand(ImageTapped));

		private Visibility commandBarVisibility = Visibility.Collapsed;
		public Visibility CommandBarVisibility
		{
			get { return commandBarVisibility; }
			set { SetProperty(ref commandBarVisibility, value); }
		}

		/// <summary>
		/// Activated in the constructor and released in Dispose, so the screen stays on for the
		/// whole life of the view model.
		/// </summary>
		private readonly DisplayRequest KeepScreenOnRequest = new DisplayRequest();

		private void ImageTapped()
		{
			CommandBarVisibility = Utilities.InverseVisibility(commandBarVisibility);
		}

		public ICommand OpenAboutCommand { get; set; }
		public ICommand OpenSelectVisualizationCommand { get; set; }
		public ICommand OpenSettingsCommand { get; set; }
		public ICommand OpenParamsCommand { get; set; }
		public RelayCommand<object> SetSoundSourceCommand { get; set; }
		public RelayCommand<SizeChangedEventArgs> PageSizeChangedCommand { get; set; }
		public RelayCommand<ManipulationCompletedRoutedEventArgs> ManipulationCompletedCommand { get; set; }

		public Settings Settings { get; set; }

		private IAudioCaptureStream _audioCaptureStream;
		/// <summary>
		/// One queue per capture session; SetSoundSource creates a fresh one because a queue
		/// completed by StopCapturing accepts no more items.
		/// </summary>
		private BlockingCollection<AudioBufferCapturedEventArgs> _recordedAudioBuffer;
		private bool _isCapturing;
		public bool IsCapturing
		{
			get { return _isCapturing; }
			set { SetProperty(ref _isCapturing, value); }
		}

		private IVisualization visualization;
		public IVisualization Visualization
		{
			get { return visualization; }
			set
			{
				SetProperty(ref visualization, value);
				// Every assignment through this setter persists the choice, which the constructor
				// later restores through SelectedVisualization.Load.
				SelectedVisualization.Save(visualization);
			}
		}

		/// <summary>
		/// Set only by PageSizeChanged, so they stay zero until the page first reports its size;
		/// the constructor uses the window bounds instead.
		/// </summary>
		private float windowWidth;
		private float windowHeight;

		private readonly InAppProducts purchases = InAppProducts.Current;

		private ThreadPoolTimer demoTimer;
		/// <summary>
		/// Type of the last free visualization shown before a premium demo, restored when the demo
		/// timer fires.
		/// </summary>
		private Type previousVisualizationType;

		// For random and favorites
		private ThreadPoolTimer changeVisualizationsTimer;
		/// <summary>
		/// Cleared while the window is hidden so periodic ticks skip the swap; the timer itself
		/// keeps running.
		/// </summary>
		private bool changeVisualizationsTimerEnabled = true;

		// For smooth animations
		private ThreadPoolTimer transitionTimer;
		private IVisualization transitionVisualization;
		public IVisualization TransitionVisualization
		{
			get { return transitionVisualization; }
			set { SetProperty(ref transitionVisualization, value); }
		}
		private double transitionOpacity;
		public double TransitionOpacity
		{
			get { return transitionOpacity; }
			set { SetProperty(ref transitionOpacity, value); }
		}

		public SoundPlayer SoundPlayer { get; set; }

		public VisualizationPageViewModel()
		{
			KeepScreenOnRequest.RequestActive();
			Settings = Settings.Current;
			OpenAboutCommand = new RelayCommand(OpenAbout);
			OpenSelectVisualizationCommand = new RelayCommand(OpenSelectVisualization);
			OpenSettingsCommand = new RelayCommand(OpenSettings);
			OpenParamsCommand = new RelayCommand(OpenParams);
			SetSoundSourceCommand = new RelayCommand<object>(SetSoundSource);
			PageSizeChangedCommand = new RelayCommand<SizeChangedEventArgs>(PageSizeChanged);
			ManipulationCompletedCommand = new RelayCommand<ManipulationCompletedRoutedEventArgs>(ManipulationCompleted);

			SoundPlayer = SoundPlayer.Current;
			_isCapturing = false;

			// Starts audio for the saved source before any visualization exists; the ProcessData
			// calls tolerate a null Visualization.
			SetSoundSource(Settings.SoundSource);
			Settings.SystemDeviceIdChanged += Settings_SystemDeviceIdChanged;

			Visualization = SelectedVisualization.Load();
			// windowWidth and windowHeight are still zero here, so the current window bounds
			// supply the first size.
			Visualization.Start((float)Window.Current.Bounds.Width, (float)Window.Current.Bounds.Height);
			Window.Current.VisibilityChanged += Window_VisibilityChanged;

			InitChangeVisualizationsTimer();
			Settings.ChangeVisualizationsChanged += Settings_ChangeVisualizationsChanged;
		}

		public void OnNavigatedFrom()
		{
			// Pause rather than Stop, so OnNavigatedTo can Resume the same instance when the user
			// comes back.
			visualization?.Pause();
		}

		public void OnNavigatedTo(NavigationEventArgs args)
		{
			((Frame)Window.Current.Content)?.BackStack.Clear();

			var parameter = args.Parameter as string;
			// Only a fresh navigation carrying a type name builds a new visualization; back
			// navigation and missing parameters resume the existing one.
			if (args.NavigationMode == NavigationMode.New && parameter != null)
			{
				// The parameter is resolved with Type.GetType and instantiated through its
				// parameterless constructor.
				var selectedVisualization = (IVisualization)Activator.CreateInstance(Type.GetType(parameter));
				if (selectedVisualization.IsPremium && !purchases.Premium)
				{
					// Runs before the swap below, so StartDemoTimer still sees the outgoing
					// visualization and can record its type.
					StartDemoTimer();
				}

				Visualization?.Stop();
				Visualization = selectedVisualization;
				Visualization.Start(windowWidth, windowHeight);
			}
			else
			{
				visualization?.Resume();
			}
		}

		private void StartDemoTimer()
		{
			demoTimer?.Cancel();
			// When a premium demo replaces another premium one, the type recorded earlier is kept,
			// so the demo falls back to the last free visualization.
			if (!Visualization.IsPremium)
			{
				previousVisualizationType = Visualization.GetType();
			}

			// One-shot timer; any earlier demo timer was cancelled above, so only the latest 20
			// second window counts.
			demoTimer = ThreadPoolTimer.CreateTimer(DemoTimerTick, TimeSpan.FromSeconds(20));
		}

		private async void DemoTimerTick(ThreadPoolTimer timer)
		{
			// If the user has meanwhile moved to a free visualization, the tick does nothing.
			if (previousVisualizationType != null && Visualization != null && Visualization.IsPremium)
			{
				await UI.RunAsync(() =>
				{
					Visualization.Stop();
					Visualization = (IVisualization)Activator.CreateInstance(previousVisualizationType);
					Visualization.Start(windowWidth, windowHeight);
				});
			}
		}

		private void Window_VisibilityChanged(object sender, Windows.UI.Core.VisibilityChangedEventArgs e)
		{
			// Acts only while this page is the frame's content; on other pages OnNavigatedFrom has
			// already paused the visualization.
			if (((ContentControl)Window.Current.Content).Content is VisualizationPage)
			{
				if (e.Visible)
				{
					// The size may have changed while hidden, so the stored dimensions are sent
					// again before resuming.
					visualization?.SizeChanged(windowWidth, windowHeight);
					visualization?.Resume();
					changeVisualizationsTimerEnabled = true;
				}
				else
				{
					visualization?.Pause();
					changeVisualizationsTimerEnabled = false;
				}
			}
		}

		private void OpenSelectVisualization()
		{
			App.NavigationService.NavigateAsync<SelectVisualizationPage>(Visualization?.GetType().ToString());
		}

		private void OpenAbout()
		{
			App.NavigationService.NavigateAsync<AboutPage>();
		}

		private void OpenSettings()
		{
			App.NavigationService.NavigateAsync<SettingsPage>();
		}

		private void OpenParams()
		{
			if (Visualization?.ParamsPage != null)
			{
				App.NavigationService.NavigateAsync(Visualization.ParamsPage);
			}
		}

		private void PageSizeChanged(SizeChangedEventArgs args)
		{
			windowWidth = (float)args.NewSize.Width;
			windowHeight = (float)args.NewSize.Height;
			Visualization?.SizeChanged(windowWidth, windowHeight);
			TransitionVisualization?.SizeChanged(windowWidth, windowHeight);
		}

		private void ManipulationCompleted(ManipulationCompletedRoutedEventArgs e)
		{
			// If touch
			if (e.PointerDeviceType == PointerDeviceType.Touch)
			{
				// If swipe left in center of screen
				var delta = e.Cumulative;
				// For an 800 by 1000 window, vertical drift must stay under 160 and the finger
				// must travel more than 480 to the left (X below -480).
				if (Math.Abs(delta.Translation.Y) < windowHeight / 5 && e.Cumulative.Translation.X < windowWidth * -0.6)
				{
					ChangeVisualization();
				}
			}
		}

		private void Settings_ChangeVisualizationsChanged(object sender, EventArgs e)
		{
			// InitChangeVisualizationsTimer creates a timer only when enabled, so turning the
			// feature off leaves none running.
			changeVisualizationsTimer?.Cancel();
			InitChangeVisualizationsTimer();
		}

		private void InitChangeVisualizationsTimer()
		{
			if (Settings.ChangeVisualizationsEnabled)
			{
				changeVisualizationsTimer = ThreadPoolTimer.CreatePeriodicTimer(ChangeVisualizationsTimerTick, Settings.ChangeVisualizationsPeriod);
			}
		}

		private async void ChangeVisualizationsTimerTick(ThreadPoolTimer timer)
		{
			if (changeVisualizationsTimerEnabled)
			{
				await UI.RunAsync(ChangeVisualization);
			}
		}

		private void ChangeVisualization()
		{
			if (Settings.IsSmoothTransition)
			{
				// Kill transition if it already in progress
				if (TransitionVisualization != null)
				{
					// A swap during a running fade promotes the pending visualization at once; the
					// field is written directly and ForceVisualizationUpdate does the notify and
					// save.
					Visualization?.Stop();
					visualization = TransitionVisualization;
					TransitionVisualization = null;

					ForceVisualizationUpdate();

					TransitionOpacity = 0;
				}

				// Start new transition
				TransitionOpacity = 0;

				// Started immediately so it already receives audio and renders underneath while
				// its opacity rises.
				TransitionVisualization = VisualizationList.GetNextVisualization(Visualization?.GetType().ToString(), Settings.IsChangeVisualizationsRandom, Settings.IsChangeVisualizationsFavorite);
				TransitionVisualization.Start(windowWidth, windowHeight);

				StartTransitionTimer();
			}
			else
			{
				Visualization?.Stop();
				Visualization = VisualizationList.GetNextVisualization(Visualization?.GetType().ToString(), Settings.IsChangeVisualizationsRandom, Settings.IsChangeVisualizationsFavorite);
				Visualization.Start(windowWidth, windowHeight);
			}
		}

		private void StartTransitionTimer()
		{
			transitionTimer?.Cancel();
			// Each tick adds 0.025 to the opacity, so a fade takes about 40 ticks, roughly 0.8
			// seconds.
			transitionTimer = ThreadPoolTimer.CreatePeriodicTimer(TransitionTimerTick, TimeSpan.FromMilliseconds(20));
		}

		private async void TransitionTimerTick(ThreadPoolTimer timer)
		{
			await UI.RunAsync(() =>
			{
				TransitionOpacity += 0.025;
				// On completion the faded-in visualization becomes the main one, the old one is
				// stopped and opacity resets for the next transition.
				if (TransitionOpacity >= 1)
				{
					Visualization?.Stop();
					visualization = TransitionVisualization;
					TransitionVisualization = null;

					ForceVisualizationUpdate();

					TransitionOpacity = 0;

					// Cancels this periodic timer from inside its own callback, ending the fade
					// ticks.
					timer?.Cancel();
				}
			});
		}

		private void ForceVisualizationUpdate()
		{
			// Does what the Visualization setter would for a value written straight to the field:
			// raises the change and persists it.
			OnPropertyChanged("Visualization");
			SelectedVisualization.Save(visualization);
		}

		private void SetSoundSource(object source)
		{
			// Stores the command's chosen source in Settings, then applies it through the typed
			// overload.
			Settings.SoundSource = (SoundSource)source;
			SetSoundSource(Settings.SoundSource);
		}

		private void SetSoundSource(SoundSource source)
		{
			// Always stops first, so the player handler is never subscribed twice and the previous
			// queue's consumer task ends.
			StopCapturing();

			if (source == SoundSource.Player)
			{
				SoundPlayer.AudioBufferCaptured += SoundPlayer_AudioBufferCaptured;
			}
			else
			{
				_recordedAudioBuffer = new BlockingCollection<AudioBufferCapturedEventArgs>();

				var isLocal = source == SoundSource.System;
				// Only the System source passes a device id, taken from the first item of the
				// stored tuple; other sources pass null.
				var systemDeviceId = isLocal ? Settings.SystemDeviceId.Item1 : null;
				_audioCaptureStream = new AudioCaptureStream(
					isLocal,
					OnAudioStreamActivated,
					OnAudioBufferCaptured,
					OnInvalidDeviceException,
					systemDeviceId);

				StartCapturing();
			}
		}

		private void SoundPlayer_AudioBufferCaptured(object sender, AudioBufferCapturedEventArgs e)
		{
			// Copies the player's format into a WaveFormat, narrowing bits and channels to short,
			// for each buffer.
			var waveFormat = new WaveFormat
			{
				BitsPerSample = (short)SoundPlayer.WaveFormat.BitsPerSample,
				Channels = (short)SoundPlayer.WaveFormat.Channels,
				SampleRate = SoundPlayer.WaveFormat.SampleRate
			};
			Visualization?.ProcessData(e, waveFormat);
			// During a transition both visualizations get the same buffer so the incoming one is
			// live while fading in.
			TransitionVisualization?.ProcessData(e, waveFormat);
		}

		private void Settings_SystemDeviceIdChanged(object sender, EventArgs e)
		{
			// A device change matters only when system audio is being captured; it restarts
			// capture on the new device.
			if (Settings.SoundSource == SoundSource.System)
			{
				SetSoundSource(Settings.SoundSource);
			}
		}

		private void StartCapturing()
		{
			// Set before Start so that StopCapturing will stop this stream and complete its queue.
			IsCapturing = true;
			_audioCaptureStream.Start();
		}

		private void OnAudioStreamActivated(WaveFormat waveFormat)
		{
			// Processing runs on its own task, so the capture callback only has to enqueue. The task
			// drains the queue of this capture only, which a later restart replaces.
			var recordedAudioBuffer = _recordedAudioBuffer;
			Task.Factory.StartNew(() =>
			{
				GetCapturedAudioData(recordedAudioBuffer, waveFormat);
			});
		}

		private void OnAudioBufferCaptured(AudioBufferCapturedEventArgs e)
		{
			// Called on the capture thread; it only enqueues, leaving the visualization work to
			// the consumer task.
			_recordedAudioBuffer.Add(e);
		}

		private void GetCapturedAudioData(BlockingCollection<AudioBufferCapturedEventArgs> recordedAudioBuffer, WaveFormat waveFormat)
		{
			// After capturing stops, this keeps draining buffers still queued, then ends once
			// StopCapturing has completed the queue. Each step blocks until a buffer arrives.
			foreach (var data in recordedAudioBuffer.GetConsumingEnumerable())
			{
				// Buffers with no recorded bytes are skipped rather than passed to the
				// visualizations.
				if (data.BytesRecorded > 0)
				{
					Visualization?.ProcessData(data, waveFormat);
					TransitionVisualization?.ProcessData(data, waveFormat);
				}
			}
		}

		private void StopCapturing()
		{
			SoundPlayer.AudioBufferCaptured -= SoundPlayer_AudioBufferCaptured;

			if (IsCapturing)
			{
				_audioCaptureStream.Stop();
				// No buffer follows Stop, so the queue is complete and its consumer task ends.
				_recordedAudioBuffer.CompleteAdding();
				IsCapturing = false;
			}
		}

		private async void OnInvalidDeviceException()
		{
			// On an invalid device the current source is rebuilt on the UI thread, which stops and
			// restarts capture.
			await UI.RunAsync(() => SetSoundSource(Settings.SoundSource));
		}

		#region Disposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Capture, timers, event handlers and the keep-screen-on request end with the view
				// model.
				StopCapturing();
				demoTimer?.Cancel();
				changeVisualizationsTimer?.Cancel();
				transitionTimer?.Cancel();
				Settings.SystemDeviceIdChanged -= Settings_SystemDeviceIdChanged;
				Settings.ChangeVisualizationsChanged -= Settings_ChangeVisualizationsChanged;
				Window.Current.VisibilityChanged -= Window_VisibilityChanged;
				KeepScreenOnRequest.RequestRelease();
				// Disposed only after StopCapturing has completed it, so the consumer loop has
				// been told to end.
				if (_recordedAudioBuffer != null)
				{
					_recordedAudioBuffer.Dispose();
					_recordedAudioBuffer = null;
				}
			}
		}

		#endregion
	}
}
