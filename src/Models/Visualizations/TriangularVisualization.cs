/*
 * Draws an audio-reactive visualization. Each timer tick reads resampled audio, runs an FFT into a
 * damped 128-bin spectrum, advances a particle system of triangles emitted from the screen centre,
 * and then draws a frame on the UI thread. Start must run before any tick, because it creates the
 * parameters, particles, FFT, trig tables, noise and colour rotator that TimerTick and Draw use.
 * Each frame is layered: custom background, triangles, a radial colour gradient, faint grayscale
 * turbulence noise, and then a ring of spectrum bars with a blurred, offset shadow.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Obdera.Common;
using Obdera.Models.Visualizations.Shared;

namespace Obdera.Models.Visualizations
{
	public class TriangularVisualization : Visualization2D, IVisualization
	{
		TriangularParams parameters;

		/// <summary>
		/// The FFT takes 128 * 2 * 2 = 512 samples, but PopulateSpectrum reads only indices 0 to
		/// 255, the lower half of its results.
		/// </summary>
		const int spectrumLength = 128;
		double[] spectrum;
		FFT FFT;
		const int samplesPerMag = 2;
		/// <summary>
		/// Lookup tables with one angle per spectrum bin, spaced evenly around the full circle.
		/// </summary>
		float[] cos, sin;

		ParticleSystem triangles;
		const float TimeBetweenExplosions = 0.2f;
		/// <summary>
		/// Starts at zero, so the first tick that runs CreateTriangles emits a burst at once.
		/// </summary>
		float timeTillExplosion;

		DateTime LastUpdateTime;
		bool isStopRequested;

		float resolutionScale;
		float scale;

		ColorRotator colorRotator;
		SaturationEffect noise;
		Vector2 center;
		float baseRadius;

		CustomBackground customBackground;
		
		public Uri IconPath
		{
			get
			{
				return new Uri("ms-appx:///Visual-resources/Triangular/Triangular.png");
			}
		}
		public bool IsPremium
		{
			get
			{
				return false;
			}
		}
		public string Name
		{
			get
			{
				return "Triangular";
			}
		}
		public override Type ParamsPage
		{
			get
			{
				return typeof(Views.Params.TriangularParamsPage);
			}
		}

		/// <summary>
		/// isStopRequested is checked again after the await, so a Stop that arrives while resources
		/// are being created keeps the timer from starting.
		/// </summary>
		public override async void Start(float width, float height)
		{
			isStopRequested = false;

			base.Start(width, height);


			parameters = new TriangularParams();
			customBackground = new CustomBackground(SwapChain.Device);
			triangles = new Shared.TriangularParticleSystem();
			await triangles.CreateResourcesAsync(SwapChain);

			LastUpdateTime = DateTime.Now;
			// This must come after the particle system is created, because RecalcScale sets its
			// speed limits.
			RecalcScale();
			scale = 0.5f;
			spectrum = new double[spectrumLength];
			FFT = new FFT(spectrumLength * samplesPerMag * 2);
			cos = new float[spectrumLength];
			sin = new float[spectrumLength];
			for (int i = 0; i < spectrum.Length; i++)
			{
				// theta is i·π/64, so bin 32 lies at π/2 and bin 127 just short of 2π.
				var theta = i * Math.PI / (spectrumLength / 2.0);

				cos[i] = (float)Math.Cos(theta);
				sin[i] = (float)Math.Sin(theta);
			}

			GenerateNoise();
			InitColors();

			if (!isStopRequested)
			{
				StartTimer();
			}
		}
		public override void Stop()
		{
			isStopRequested = true;
			customBackground?.Close();
			base.Stop();
		}
		public override void Resume()
		{
			base.Resume();

			LastUpdateTime = DateTime.Now;

			// Reloading the parameters lets changes made on the params page take effect when the
			// visualization resumes.
			parameters = new TriangularParams();
			var color = Common.Utilities.AlphaColor(parameters.UserColor, 160);
			colorRotator?.UpdateSettings(color, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
		}
		public override void SizeChanged(float width, float height)
		{
			base.SizeChanged(width, height);

			RecalcScale();

			GenerateNoise();
		}

		protected async override Task TimerTick()
		{
			PopulateSpectrum(samplesPerMag);
			var average = (float)spectrum.Average();
			// Louder audio enlarges the triangles, up to a cap of 2; for example, an average of
			// 0.3 at resolutionScale 1 gives 0.8.
			scale = Math.Min(2, (0.5f + average) * resolutionScale);

			var time = DateTime.Now - LastUpdateTime;
			var elapsed = (float)time.TotalSeconds;

			if (parameters.TrianglesEnabled)
			{
				CreateTriangles(elapsed);
				triangles.Update(elapsed);
			}
			colorRotator.ComputeColor();

			// LastUpdateTime is set only after the UI draw completes, so the next elapsed time
			// includes the drawing time.
			await UI.RunAsync(() => HandleDeviceLost(Draw));

			LastUpdateTime = DateTime.Now;
		}

		void PopulateSpectrum(int multiplier)
		{
			var source = ReadResampledSamples(spectrumLength * multiplier * 2, 32000);
			// With no samples, the spectrum keeps its previous values and does not decay on this
			// tick.
			if (source == null || source.Length == 0) return;

			var results = FFT.fft(source);

			var damping = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.8;
			if (SkippedFrames > 0)
			{
				// Raising the damping to SkippedFrames + 1 keeps the decay in step with real time;
				// 0.8 with two skipped frames gives 0.512.
				damping = Math.Pow(damping, SkippedFrames + 1);
			}

			for (int i = 0; i < spectrum.Length; i++)
			{
				// Values at or below 0.1 snap to zero instead of decaying forever.
				spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damping : 0;

				double avg = 0.0;
				for (var j = 0; j < multiplier; j++)
				{
					var idx = i * multiplier + j;
					// Each bin averages the Hamming-weighted magnitudes of multiplier adjacent FFT
					// results; a bin rises at once to a new peak but only falls by damping.
					avg += (results[idx] * (Complex)FFT.HammingTable[idx]).Magnitude;
				}
				avg /= multiplier;

				if (spectrum[i] < avg)
				{
					spectrum[i] = avg;
				}
			}
		}
		void InitColors()
		{
			var preferredColors = new[]
			{
				Color.FromArgb(160, 0x55, 0, 0x88),
				Color.FromArgb(160, 0x88, 0, 0x55),
				Color.FromArgb(160, 0x60, 0x99, 0),
				Color.FromArgb(160, 0x99, 0x60, 0),
				Color.FromArgb(160, 0, 0x60, 0x99),
				Color.FromArgb(160, 0, 0x99, 0x60),
				Color.FromArgb(160, 0, 0, 0x99),
				Color.FromArgb(160, 0x99, 0, 0),
			};
			var period = parameters.ChangeColorPeriod.TotalSeconds;
			// Alpha 160 as in Resume, so the user colour blends like the preset ones.
			var color = Common.Utilities.AlphaColor(parameters.UserColor, 160);
			colorRotator = new ColorRotator(color, parameters.IsColorUserDefined, period, preferredColors);
		}
		void GenerateNoise()
		{
			(noise?.Source as IDisposable)?.Dispose();
			noise?.Dispose();
			noise = new SaturationEffect
			{
				Source = new TurbulenceEffect
				{
					Octaves = 5,
					Frequency = new Vector2(0.005f, 0.01f),
					Size = new Vector2(Width, Height),
					CacheOutput = true
				},
				Saturation = 0.0f,
				CacheOutput = true,
			};
		}
		void RecalcScale()
		{
			// At 1920x1080 the geometric mean is 1440, giving a resolutionScale of 1.0 and initial
			// speeds of 50 to 100.
			resolutionScale = (float)Math.Sqrt(Width * Height) / 1440.0f;
			triangles.minInitialSpeed = 50.0f * resolutionScale;
			triangles.maxInitialSpeed = 100.0f * resolutionScale;
			center = new Vector2(Width / 2, Height / 2);
			baseRadius = Math.Min(Width, Height) / 4.0f;
		}
		void CreateTriangles(float elapsedTime)
		{
			timeTillExplosion -= elapsedTime;
			// Emits one burst per 0.2 s that has passed; after an elapsed 0.5 s from zero it emits
			// three bursts and leaves 0.1.
			while (timeTillExplosion < 0)
			{
				triangles.AddParticles(center);
				timeTillExplosion += TimeBetweenExplosions;
			}
		}
		void Draw()
		{
			using (var ds = SwapChain.CreateDrawingSession(Colors.Black))
			{
				customBackground.TryDraw(ds, Width, Height);

				if (parameters.TrianglesEnabled)
				{
					triangles.Draw(ds, scale);
				}

				using (var brush = new CanvasRadialGradientBrush(ds, colorRotator.Color, Colors.Black))
				{
					brush.Center = center;
					var dim = Math.Max(Width, Height);
					// A radius of half the larger dimension makes the gradient reach the edges
					// along the longer axis.
					brush.RadiusX = dim / 2;
					brush.RadiusY = dim / 2;
					ds.FillRectangle(0, 0, Width, Height, brush);
				}

				// The noise is drawn at 10% opacity over the gradient.
				ds.DrawImage(noise, new Rect(0, 0, Width, Height), new Rect(0, 0, Width, Height), 0.1f, CanvasImageInterpolation.NearestNeighbor);

				// Draw the circle to a separate command list
				using (var cl = new CanvasCommandList(ds))
				{
					using (var innerSpectrumDs = cl.CreateDrawingSession())
					{
						DrawCenterCircle(innerSpectrumDs);
					}

					// Draw a blurred, offset copy of the circle beneath the sharp one
					using (var effect = new GaussianBlurEffect())
					{
						effect.Source = cl;
						effect.BlurAmount = 10.0f;
						effect.Optimization = EffectOptimization.Speed;

						// The blurred copy is offset by 3 px and drawn before the sharp one, so it
						// appears as a shadow.
						ds.DrawImage(effect, 3.0f, 3.0f);
					}

					ds.DrawImage(cl);
				}
			}

			SwapChain.Present(0);
		}
		void DrawCenterCircle(CanvasDrawingSession ds)
		{
			Vector2 previousInner = new Vector2(),
				previousOuter = new Vector2(),
				firstInner = new Vector2(),
				firstOuter = new Vector2();

			for (int i = 0; i < spectrum.Length; i++)
			{
				// A value of 1.0 gives half of baseRadius; 2.0 or more hits the cap, which pulls
				// the inner point to the centre.
				var len = (float)Math.Min(spectrum[i] / 2.0 * baseRadius, baseRadius);

				var inner = new Vector2(center.X + (baseRadius - len) * cos[i], center.Y + (baseRadius - len) * sin[i]);
				var outer = new Vector2(center.X + (baseRadius + len) * cos[i], center.Y + (baseRadius + len) * sin[i]);

				ds.DrawLine(inner, outer, Colors.White);

				if (i == 0)
				{
					firstInner = inner;
					firstOuter = outer;
				}
				else
				{
					ds.DrawLine(previousInner, inner, Colors.White, 2);
					ds.DrawLine(previousOuter, outer, Colors.White, 2);
				}
				previousInner = inner;
				previousOuter = outer;

				// Closes the ring by joining the last bar's endpoints to the first bar's.
				if (i == spectrumLength - 1)
				{
					ds.DrawLine(previousInner, firstInner, Colors.White, 2);
					ds.DrawLine(previousOuter, firstOuter, Colors.White, 2);
				}
			}
		}
	}
}
