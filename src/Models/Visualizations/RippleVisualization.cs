/*
 * Turns live audio into a ring-shaped ripple scene drawn with Direct3D 11. Each timer tick reads
 * resampled audio, runs an FFT, folds it into a damped 64-bin spectrum and pushes a copy onto a
 * history of up to 90 frames. It then rebuilds two ring meshes from that history, and Draw runs on
 * the UI thread. Draw blurs the brighter "light" mesh at quarter resolution, draws the background
 * and main mesh additively with depth, adds a post-process pass over the blurred texture, then
 * presents. Start must create device and size-dependent resources before the timer starts,
 * SizeChanged rebuilds only the size-dependent ones, and Stop disposes all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Ripple;
using Obdera.Models.Visualizations.Ripple.ConstantBuffers;
using Obdera.Views.Params;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations
{
	public class RippleVisualization : Visualization3D, IVisualization
	{
		private RippleParams parameters;
		
		/// <summary>
		/// 5760 quads, which is exactly 90 history rings times 64 segments, so a full history fills
		/// the mesh.
		/// </summary>
		private const int max_quads = 960 * 6;
		private const int spectrumLength = 64;

		/// <summary>
		/// Holds the current magnitudes. Values persist between ticks so they can decay, and the
		/// tick's normalisation also rescales them.
		/// </summary>
		private double[] spectrum;
		private const int samplesPerMag = 4;

		/// <summary>
		/// Sized in Start to 64 * 2 * 4 = 512 points, matching the sample count PopulateSpectrum
		/// requests with multiplier 4.
		/// </summary>
		private FFT FFT;

		/// <summary>
		/// Lookup tables for 64 evenly spaced angles around the ring, filled once by InitSinCos.
		/// </summary>
		private float[] cos;
		private float[] sin;

		private const int historyLength = 90;
		/// <summary>
		/// Newest frame sits at index 0, so index equals age in ticks and sets ring radius and
		/// fade.
		/// </summary>
		private List<double[]> history;

		private Camera camera;
		private Viewport viewport;

		private DepthStencilState defaultDepthState;
		private DepthStencilState disabledDepthState;
		private DepthStencilView depthStencilView;

		private BlendState addBlendState;
		private BlendState defaultBlendState;

		private RasterizerState rsCullNone;

		private RippleShader shader;
		private PostProcessShader postProcessShader;

		private RenderMesh renderMesh;
		private RenderMesh lightRenderMesh;
		private Cube.RectMesh rectMesh;
		private SharpRenderTarget[] blurRenderTarget;

		private Cube.TextureShader blurShader;

		private ColorRotatorDX colorRotator;

		private CustomBackgroundDX customBackground;

		public Uri IconPath
		{
			get { return new Uri("ms-appx:///Visual-resources/Ripple/Ripple.png"); }
		}

		public bool IsPremium
		{
			get { return false; }
		}

		public string Name
		{
			get { return "Ripple"; }
		}

		public override Type ParamsPage
		{
			get { return typeof(RippleParamsPage); }
		}

		public override void Start(float width, float height)
		{
			base.Start(width, height);

			parameters = new RippleParams();
			spectrum = new double[spectrumLength];
			FFT = new FFT(spectrumLength * 2 * samplesPerMag);
			InitSinCos();

			history = new List<double[]>();

			InitColors();
			InitCamera();
			// Allocated here because InitContextResources fills both slots and
			// ClearContextResources iterates them.
			blurRenderTarget = new SharpRenderTarget[2];

			InitDeviceResources();
			InitContextResources();

			customBackground = new CustomBackgroundDX(device, backBufferTexture);

			StartTimer();
		}

		public override void Stop()
		{
			customBackground.Dispose();
			ClearContextResources();
			ClearDeviceResources();
			base.Stop();
		}

		public override void Resume()
		{
			base.Resume();
			// Parameters are reloaded on resume and pushed into the existing color rotator, not a
			// new one.
			parameters = new RippleParams();

			colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
		}

		public override void SizeChanged(float width, float height)
		{
			// Size-dependent targets are disposed before the base resizes its buffers, then
			// recreated from the new Width and Height.
			ClearContextResources();
			base.SizeChanged(width, height);
			InitContextResources();
			customBackground.UpdateResources(backBufferTexture);
		}

		protected override async Task TimerTick()
		{
			PopulateSpectrum(samplesPerMag);

			// If the peak exceeds 4, every bin is scaled so the peak becomes exactly 4. For
			// example, a max of 8 gives d = 2 and halves all bins.
			var max = spectrum.Max();
			if (max > 4)
			{
				var d = max / 4;
				for (int i = 0; i < spectrum.Length; i++)
				{
					spectrum[i] /= d;
				}
			}

			// Cloned because spectrum is the same array mutated every tick, so storing it directly
			// would make every history entry identical.
			history.Insert(0, (double[]) spectrum.Clone());
			if (history.Count > historyLength)
			{
				// One insert per tick means removing the single item at index 90 keeps the list at
				// 90 entries.
				history.RemoveAt(historyLength);
			}

			colorRotator.ComputeColor();
			UpdateRenderMesh(renderMesh, false);
			UpdateRenderMesh(lightRenderMesh, true);

			await Common.UI.RunAsync(Draw);
		}

		private void PopulateSpectrum(int multiplier)
		{
			int samples = spectrumLength * 2 * multiplier;

			// Requests 512 samples at 32000 Hz. If nothing comes back, the spectrum is left
			// untouched, with no decay that tick.
			var time = ReadResampledSamples(samples, 32000);

			if (time != null && time.Length >= 1)
			{
				var freq = FFT.fft(time);

				double damping = 0.85d;

				if (Settings.Current.IsCustomDampingRatio)
				{
					damping = Settings.Current.DampingRatio;
				}

				// Applies one decay step per missed frame. For example, damping 0.85 with 2
				// skipped frames becomes 0.85^3 ≈ 0.614.
				if (SkippedFrames > 0)
				{
					damping = Math.Pow(damping, SkippedFrames + 1);
				}
				
				for (int i = 0; i < spectrum.Length; i++)
				{
					// Decays the held value and snaps anything at or below 0.1 to zero, so quiet
					// bins settle instead of approaching zero forever.
					spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damping : 0;

					var v = 0d;
					// Bin i averages Hamming-weighted FFT bins i*4 to i*4+3. For example, i = 2
					// uses k = 8 to 11. Across 64 bins this reads k = 0 to 255, the first half of
					// the 512-point output.
					for (int m = 0; m < multiplier; m++)
					{
						int k = i * multiplier + m;

						v += (freq[k] * FFT.HammingTable[k]).Magnitude;
					}
					v /= multiplier;

					// Peak hold: a louder reading replaces the decayed value immediately, while a
					// quieter one lets it keep decaying.
					if (spectrum[i] < v)
						spectrum[i] = v;
				}
			}
		}

		private void InitSinCos()
		{
			cos = new float[spectrumLength];
			sin = new float[spectrumLength];

			for (int i = 0; i < spectrumLength; i++)
			{
				// Step is 2π/64, so index 16 is a quarter turn.
				var theta = (float)(2 * Math.PI / spectrumLength) * i;
				cos[i] = (float)Math.Cos(theta);
				sin[i] = (float)Math.Sin(theta);
			}
		}

		private void InitColors()
		{
			var colors = new[] {
			  new Color(1, .3f, .3f),
			  new Color(1, .6f, .3f),
			  new Color(1, .3f, .6f),
			  new Color(1, .6f, .6f),
			  new Color(.3f, 1, .3f),
			  new Color(.6f, 1, .3f),
			  new Color(.3f, 1, .6f),
			  new Color(.6f, 1, .6f),
			  new Color(.3f, .3f, 1),
			  new Color(.6f, .3f, 1),
			  new Color(.3f, .6f, 1),
			  new Color(.6f, .6f, 1),
			  new Color(1, 1, .6f),
			  new Color(1, .6f, 1),
			  new Color(.6f, 1, 1),
			  new Color(1, 1, 1)
			};

			// The palette above is handed to the rotator, which ComputeColor advances on each
			// tick.
			var colorPeriod = parameters.ChangeColorPeriod.TotalSeconds;

			colorRotator = new ColorRotatorDX(parameters.UserColor, parameters.IsColorUserDefined, colorPeriod, colors);
		}

		private void InitCamera()
		{
			// Placed above and behind the rings, looking down toward z = -8.
			camera = new Camera
			{
				Position = new Vector3(0, 8, -21),
				Target = new Vector3(0, 0, -8),
				Up = Vector3.UnitY
			};

			camera.Calculate();
		}

		private void ClearDeviceResources()
		{
			renderMesh?.Dispose();
			lightRenderMesh?.Dispose();
			shader?.Dispose();
			addBlendState?.Dispose();
			defaultBlendState?.Dispose();
			rectMesh?.Dispose();
			postProcessShader?.Dispose();
			defaultDepthState?.Dispose();
			disabledDepthState?.Dispose();
			blurShader?.Dispose();
			rsCullNone?.Dispose();
		}

		private void InitDeviceResources()
		{
			renderMesh = InitRenderMesh();
			lightRenderMesh = InitRenderMesh();
			shader = new RippleShader(device);
			blurShader = new Cube.TextureShader(device);

			var desc = CreateAddBlendDescription();
			addBlendState = new BlendState(device, desc);
			defaultBlendState = new BlendState(device, BlendStateDescription.Default());

			rectMesh = new Cube.RectMesh(device);
			postProcessShader = new PostProcessShader(device);

			defaultDepthState = new DepthStencilState(device, DepthStencilStateDescription.Default());

			// Used for full-screen passes so the quad is not rejected by the ripple depth values.
			var disabledDepth = new DepthStencilStateDescription
			{
				IsDepthEnabled = false,
				IsStencilEnabled = false
			};
			disabledDepthState = new DepthStencilState(device, disabledDepth);

			var ras = RasterizerStateDescription.Default();
			ras.CullMode = CullMode.None;
			rsCullNone = new RasterizerState(device, ras);
		}

		private static BlendStateDescription CreateAddBlendDescription()
		{
			var desc = BlendStateDescription.Default();
			desc.RenderTarget[0].BlendOperation = BlendOperation.Add;
			desc.RenderTarget[0].SourceBlend = BlendOption.One;
			// Source One plus destination InverseSourceAlpha. Ripples and the post-process quad
			// add onto what is already drawn.
			desc.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
			desc.RenderTarget[0].IsBlendEnabled = true;
			return desc;
		}

		private RenderMesh InitRenderMesh()
		{
			// Indices are built once. Quad i uses vertices 4i to 4i+3 as triangles (c, c+1, c+2)
			// and (c+2, c+3, c), and only the vertex contents are rewritten each tick.
			var indices = new int[max_quads * 6];
			var array = new Vertex[max_quads * 4];
			int indicesCount = 0;

			int c = 0;
			for (int i = 0; i < max_quads; i++)
			{
				c = 4 * i;

				indices[indicesCount++] = c;
				indices[indicesCount++] = c + 1;
				indices[indicesCount++] = c + 2;

				indices[indicesCount++] = c + 2;
				indices[indicesCount++] = c + 3;
				indices[indicesCount++] = c;
			}

			return new RenderMesh(device, array, indices);
		}

		private void UpdateRenderMesh(RenderMesh mesh, bool isLight)
		{
			// Counters restart so each tick rewrites the mesh from its first vertex.
			mesh.VertexCount = 0;
			mesh.IndexRenderCount = 0;
			float ribbonWidth = isLight ? .09f : .06f;
			for (int i = 0; i < history.Count; i++)
			{
				// Ring radius grows 0.2 per frame of age: i = 0 sits at 0.5 and i = 89 at 18.3.
				// Each band spans that radius ± ribbonWidth, which is wider for the light mesh.
				var radiusInner = .5f + i * .2f;
				var radiusOuter = radiusInner + ribbonWidth;
				var radiusNegOuter = radiusInner - ribbonWidth;

				for (int j = 0; j < spectrumLength; j++)
				{
					var x = cos[j] * radiusOuter;
					var z = sin[j] * radiusOuter;
					var x2 = cos[j] * radiusNegOuter;
					var z2 = sin[j] * radiusNegOuter;

					// Wraps 63 back to 0 so the last segment closes the ring.
					var jp = (j + 1) % spectrumLength;
					var x3 = cos[jp] * radiusOuter;
					var z3 = sin[jp] * radiusOuter;
					var x4 = cos[jp] * radiusNegOuter;
					var z4 = sin[jp] * radiusNegOuter;

					// Fades linearly with age. i = 0 is full color and i = 45 is half.
					Color4 color = (Color4)(colorRotator.Color * (1 - i / 90.0f));
					if (isLight)
					{
						// The light mesh brightens with loudness: magnitude 0 gives ×0.4, and the
						// normalised cap of 4 gives ×5.4.
						color *= .4f + (float) history[i][j] * 1.25f;
					}

					// Height is magnitude × 3, up to 12 after normalisation. The order outer j,
					// inner j, inner jp, outer jp matches the index pattern.
					mesh.Vertices[mesh.VertexCount++] = new Vertex(new Vector3(x, (float)history[i][j] * 3, z), color);
					mesh.Vertices[mesh.VertexCount++] = new Vertex(new Vector3(x2, (float)history[i][j] * 3, z2), color);
					mesh.Vertices[mesh.VertexCount++] = new Vertex(new Vector3(x4, (float)history[i][jp] * 3, z4), color);
					mesh.Vertices[mesh.VertexCount++] = new Vertex(new Vector3(x3, (float)history[i][jp] * 3, z3), color);
					mesh.IndexRenderCount += 6;
				}
			}
		}

		private void ClearContextResources()
		{
			depthStencilView?.Dispose();
			foreach (var sharpRenderTarget in blurRenderTarget)
			{
				sharpRenderTarget.Dispose();
			}
		}

		private void InitContextResources()
		{
			// Depends on the current swap chain and back buffer sizes, which is why it is rebuilt
			// on resize.
			depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);

			viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));
			camera.Projection = Matrix.PerspectiveFovLH((float)(Math.PI / 3), Width / Height, 0.01f, 1000f);

			for (int i = 0; i < 2; i++)
			{
				// Blur targets are a quarter of the screen in each axis. For example, 1920×1080
				// gives 480×270.
				blurRenderTarget[i] = new SharpRenderTarget(device, (int)(Width / 4), (int)(Height / 4));
			}
		}

		private void Draw()
		{
			if (deviceContext == null)
				return;

			// Set before RenderBlur so the light mesh is depth-tested against itself in the blur
			// target.
			deviceContext.OutputMerger.DepthStencilState = defaultDepthState;

			RenderBlur();

			// Restores the full-size viewport after the blur pass and before drawing to the back
			// buffer.
			deviceContext.Rasterizer.SetViewport(viewport);

			deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
			deviceContext.ClearRenderTargetView(renderTargetView, Color4.Black);
			customBackground.TryDraw(Width, Height, true);

			// Depth is cleared after the background so ripples are tested only against each other.
			deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1, 0);
			
			renderMesh.Apply(deviceContext);
			deviceContext.OutputMerger.SetBlendState(addBlendState);
			deviceContext.Rasterizer.State = rsCullNone;
			RenderRipples(renderMesh);

			deviceContext.OutputMerger.SetBlendState(defaultBlendState);
			// The post-process quad covers the whole screen, so depth testing is turned off for
			// it.
			deviceContext.OutputMerger.DepthStencilState = disabledDepthState;

			RenderPostProcess();

			TryPresent();
		}

		private void RenderBlur()
		{
			// Target 0 receives the light mesh first, then acts as the source of the first blur
			// pass.
			lightRenderMesh.Apply(deviceContext);
			blurRenderTarget[0].Apply(deviceContext);
			blurRenderTarget[0].Clear(deviceContext, Color4.Black);
			RenderRipples(lightRenderMesh);

			var constants = new Cube.ConstantBuffers.TexturePerFrame
			{
				ScreenSize = new Vector2(blurRenderTarget[0].Width, blurRenderTarget[0].Height),
				Exposure = 1
			};
			
			deviceContext.UpdateSubresource(ref constants, blurShader.PerFrameBuffer);

			// Pass 0 applies the shader's default pass and reads target 0 into target 1. Pass 1
			// applies the vertical blur and reads target 1 back into target 0, leaving the result
			// in target 0 for RenderPostProcess.
			for (int i = 0; i < 2; i++)
			{
				if (i == 0)
					blurShader.Apply(deviceContext);
				else
					blurShader.ApplyVerticalBlur(deviceContext);

				blurRenderTarget[1 - i].Apply(deviceContext);
				blurRenderTarget[1 - i].Clear(deviceContext, Color4.Black);

				deviceContext.PixelShader.SetShaderResource(0, blurRenderTarget[i].Resource);
				rectMesh.Apply(deviceContext);
				Cube.RectMesh.Render(deviceContext);
			}
		}

		private void RenderPostProcess()
		{
			// The light position is the middle of the 0 to 1 range on both axes.
			var constants = new ScatterConstants {
				ScreenLightPos = new Vector2(.5f, .5f),
				Decay = .999f,
				Density = .9f,
				Exposure = .75f,
				Weight = .2f
			};

			deviceContext.UpdateSubresource(ref constants, postProcessShader.ConstantBuffer);
			postProcessShader.Apply(deviceContext);

			deviceContext.PixelShader.SetShaderResource(0, blurRenderTarget[0].Resource);

			rectMesh.Apply(deviceContext);
			// Additive blending puts the processed glow on top of the rendered scene, and the
			// default state is restored afterwards.
			deviceContext.OutputMerger.SetBlendState(addBlendState);
			Cube.RectMesh.Render(deviceContext);
			deviceContext.OutputMerger.SetBlendState(defaultBlendState);
		}

		private void RenderRipples(RenderMesh mesh)
		{
			// With an identity world, the world-view-projection reduces to view × projection. The
			// constants are transposed before upload.
			Matrix world = Matrix.Identity;
			Ripple.ConstantBuffers.PerFrame constants = new Ripple.ConstantBuffers.PerFrame
			{
				World = world,
				WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(world)),
				WorldViewProjection = world * camera.ViewMatrix * camera.Projection
			};
			constants.Transpose();

			deviceContext.UpdateSubresource(ref constants, shader.PerFrameBuffer);
			
			shader.Apply(deviceContext);
			mesh.Render(deviceContext);
		}
	}
}
