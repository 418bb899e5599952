/*
 * Draws a particle visualization with Direct3D 11 whose sizes and colors follow a 128-bin spectrum
 * computed from sampled input. On each timer tick, PopulateSpectrum fills and decays that
 * spectrum, TimerTick normalizes it, UpdateRenderMesh moves the 750 particles and rebuilds their
 * quads, and Draw then runs on the UI thread. Drawing works in two passes: the particles are added
 * into an offscreen foreground target, and a background target is filled from a custom background
 * or cleared. A liquid shader then combines both targets on the back buffer with a rotating tone
 * color. SizeChanged rebuilds only the size-dependent targets, viewport and projection.
 */
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Nebula;
using Obdera.Models.Visualizations.Nebula.ConstantBuffers;
using Obdera.Models.Visualizations.Sparkles;
using Obdera.Models.Visualizations.Sparkles.ConstantBuffers;
using Obdera.Views.Params;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Color = SharpDX.Color;
using Device = SharpDX.Direct3D11.Device;
using Matrix = SharpDX.Matrix;
using PresentFlags = SharpDX.DXGI.PresentFlags;
using Resource = SharpDX.Direct3D11.Resource;
using Utilities = Obdera.Common.Utilities;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class NebulaVisualization : Visualization3D, IVisualization
    {
        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Nebula/Nebula.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Nebula"; }
        }

        public override Type ParamsPage
        {
            get { return typeof(NebulaParamsPage); }
        }

        private NebulaParams parameters;
        /// <summary>
        /// Vertex and index buffers are sized for this many quads; it equals the 450 inner plus 300
        /// outer particles made in InitParticles.
        /// </summary>
        private const int max_particles = 750;
        private const int spectrumLength = 128;
        /// <summary>
        /// One value per bin, decayed and peak-held across ticks, and kept in 0..1 once TimerTick
        /// has normalized it.
        /// </summary>
        private double[] spectrum;
        /// <summary>
        /// Number of FFT bins averaged into each spectrum bin; it also doubles the sample count
        /// read per tick.
        /// </summary>
        private const int samplesPerMag = 2;
        private FFT FFT;
        private Color[] spectrumColors;
        private SphereParticle[] innerSphere, outerSphere;

        private Camera camera;
        private Viewport viewport;
        private DepthStencilState depthStencilState;
        private DepthStencilView depthStencilView;
        private ParticleShader particleShader;
        private LiquidShader liquidShader;
        private BlendState addBlendState, defaultBlendState;

        private RenderMesh renderMesh;
        private RectMesh rectMesh;
        private TexturePack texturePack;
        private SharpRenderTarget backgroundTarget;
        private SharpRenderTarget foregroundTarget;
        private SamplerState samplerState;

        private ColorRotatorDX colorRotator;

        private CustomBackgroundDX customBackground;

        public override void Start(float width, float height)
        {
            // The order matters: InitColors reads parameters, and InitContextResources writes
            // camera.Projection, so the camera must exist first. The particles must exist before
            // the timer starts UpdateRenderMesh.
            base.Start(width, height);
            parameters = new NebulaParams();
            spectrum = new double[spectrumLength];
            // The FFT size is 128 * 4 = 512, which equals the sample count PopulateSpectrum reads
            // with samplesPerMag 2 (128 * 2 * 2).
            FFT = new FFT(spectrumLength * 4);
            InitColors();
            InitCamera();
            InitDeviceResources();
            InitContextResources();
            InitParticles();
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
            // Parameters are rebuilt here so that changed settings take effect, and the color
            // rotator is given the new brush and period.
            parameters = new NebulaParams();
            var isCustomBrush = parameters.Brush == LasersBrushType.Custom;
            colorRotator.UpdateSettings(
                parameters.UserColor, 
                isCustomBrush, 
                parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            // Size-dependent targets are released before the base resize and rebuilt afterwards,
            // so they pick up the new Width and Height.
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            // Bins are scaled down only when the peak exceeds 1, so quiet frames keep their
            // absolute level. For example, with a peak of 2.5, a bin at 1.0 becomes 0.4.
            var max = spectrum.Max();
            if (max > 1)
            {
                for (var i = 0; i < spectrum.Length; i++)
                {
                    spectrum[i] /= max;
                }
            }
            UpdateRenderMesh();
            colorRotator.ComputeColor();
            // Mesh and color updates happen on the timer, while the actual drawing is marshalled
            // to the UI thread.
            await UI.RunAsync(Draw);
        }

        private void PopulateSpectrum(int multiplier)
        {
            var length = spectrumLength * 2 * multiplier;

            // If nothing is read, the spectrum is left unchanged, with no decay, for this tick.
            var samples = ReadResampledSamples(length, 32000);
            if (samples == null || samples.Length == 0)
                return;
            var data = FFT.fft(samples);
            
            // With skipped frames the decay is compounded, so two skipped frames at 0.85 give
            // 0.85^3 ≈ 0.614, as if each missed tick had decayed.
            var ratio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (SkippedFrames > 0)
                ratio = Math.Pow(ratio, SkippedFrames + 1);
            for (int i = 0; i < spectrum.Length; i++)
            {
                // Each bin first decays and snaps to zero once it is 0.1 or less. The new
                // magnitude then replaces it only if larger (peak hold). For example, 0.5 decays
                // to 0.425 at 0.85; a new value of 0.3 leaves 0.425, and a new value of 0.6 sets
                // 0.6.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i]*ratio : 0d;
                var val = 0d;
                // Bin i averages the Hamming-weighted magnitudes of FFT bins i*2 and i*2+1, so
                // only the lower 256 of the 512 FFT outputs are used.
                for (var j = 0; j < multiplier; j++)
                {
                    val += (data[i*multiplier + j] *
                              FFT.HammingTable[i*multiplier + j])
                               .Magnitude;
                }
                val /= multiplier;
                if (spectrum[i] < val)
                    spectrum[i] = val;
            }
            
        }

        private void InitColors()
        {
            // Particles take their base color from this table by index modulo its 9 entries, so
            // neighbouring particles cycle through the hues.
            spectrumColors = new[]
            {
                new Color(1, 0, 0), // red
                new Color(1, 0.5f, 0), // orange
                new Color(1, 1, 0), //yellow
                new Color(0, 1, 0), //green
                new Color(0, 1, 0.5f), //turqoise
                new Color(0, 1, 1),
                new Color(0, 0, 1),
                new Color(0, 0.5f, 1),
                new Color(0.5f, 0, 1),
            };
            var lightSpectrumColors = new[]
            {
                new Color(1.0f, 0.3f, 0.3f), // lighter red
                new Color(1.0f, 0.6f, 0.3f), // lighter orange
                new Color(1.0f, 0.3f, 0.6f), // lighter orangish-red
                new Color(1.0f, 0.6f, 0.6f), // lighter orangish-red
                new Color(0.3f, 1.0f, 0.3f), // lighter green
                new Color(0.6f, 1.0f, 0.3f), // lighter yellowgreen
                new Color(0.3f, 1.0f, 0.6f), // lighter teal
                new Color(0.6f, 1.0f, 0.6f),
                new Color(0.3f, 0.3f, 1.0f), // lighter blue
                new Color(0.6f, 0.3f, 1.0f), // lighter purple
                new Color(0.3f, 0.6f, 1.0f), // lighter teal-blue
                new Color(0.6f, 0.6f, 1.0f), // lighter teal-blue
                new Color(1.0f, 1.0f, 0.6f), // lighter yellow
                new Color(1.0f, 0.6f, 1.0f), // lighter pink
                new Color(0.6f, 1.0f, 1.0f), //lighter turqoise
                new Color(1.0f, 1.0f, 1.0f), // lighter white
            };
            var period = parameters.ChangeColorPeriod.TotalSeconds;
            var isCustomBrush = parameters.Brush == LasersBrushType.Custom;
            // The lighter palette is used only by the color rotator, whose Color becomes the
            // liquid shader tone in Draw.
            colorRotator = new ColorRotatorDX(parameters.UserColor, isCustomBrush, period, lightSpectrumColors);
        }

        private void InitCamera()
        {
            // The camera sits 3 units in front of the origin, looking at it with Y up. Calculate
            // must run before RenderParticles reads ViewMatrix.
            camera = new Camera
            {
                Position = new Vector3(0, 0, -3.0f),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };
            camera.Calculate();
        }

        private void InitParticles()
        {
            // Inner particles get radii from 0.75 to 1.25, and outer ones a fixed 3.5, so the
            // outer set forms a wider shell around the inner one.
            innerSphere = new SphereParticle[450];
            for (var i = 0; i < innerSphere.Length; i++)
            {
                innerSphere[i] = new SphereParticle
                {
                    Coordinates = RandomUtil.NextVector2(Utilities.Random, Vector2.Zero, Vector2.One),
                    Radius = 1 + Utilities.RandomBetween(-0.25f,0.25f)
                };
            }
            outerSphere = new SphereParticle[300];
            for (var i = 0; i < outerSphere.Length; i++)
            {
                outerSphere[i] = new SphereParticle
                {
                    Coordinates = RandomUtil.NextVector2(Utilities.Random, Vector2.Zero, Vector2.One),
                    Radius = 3.5f
                };
            }
        }

        private void UpdateRenderMesh()
        {
            var i = 0; //particle index
            var j = 0; // vertex index
            var delta = new Vector2(-0.005f, 0);
            var deltaVertical = new Vector2(0, 0.0005f);
            // The bound i <= max_particles - 4 never limits the 450 inner particles. The outer
            // loop stops at max_particles, so the vertex buffer can't overrun.
            for (var si=0; si < innerSphere?.Length && i <= max_particles-4; si++)
            {
                var particle = innerSphere[si];
                if (particle == null) break;

                // Each tick nudges the particle's coordinates by a small random step bounded by
                // delta and deltaVertical. ClampRot and CalculatePosition then turn the
                // coordinates into a world position.
                particle.Coordinates += RandomUtil.NextVector2(Utilities.Random, delta, deltaVertical);
                particle.ClampRot();
                particle.CalculatePosition();

                // Bins repeat every 128 particles, so particle 200 reads bin 72.
                var size = 0.3f + (float)spectrum[si % spectrumLength];
                // (Y % 0.5) * 4 - 1 spans -1..1, so divY is a 0..1 triangle wave. The size factor
                // 1 - divY/2 ranges from 0.5 to 1. For example, Y = 0.25 gives factor 1, and Y = 0
                // gives 0.5.
                var divY = Math.Abs(particle.Coordinates.Y % 0.5f * 4 - 1);
                size *= 1-divY*.5f;
                var color = (Color4)spectrumColors[si % spectrumColors.Length];
                // With the spectrum in 0..1, brightness ranges from 0.5 (silent) to 1 (peak).
                var frac = 0.5f + (float)spectrum[si % spectrumLength] / 2;
                color *= frac;
                // The four corners follow the winding InitRenderMesh expects, from top-left
                // clockwise, with matching texture coordinates. The quads lie in the XY plane and
                // face the camera on the Z axis.
                renderMesh.Vertices[j++] = new Vertex(new Vector3(-size, +size, 0) + particle.Position, new Vector2(0, 0), color);
                renderMesh.Vertices[j++] = new Vertex(new Vector3(+size, +size, 0) + particle.Position, new Vector2(1, 0), color);
                renderMesh.Vertices[j++] = new Vertex(new Vector3(+size, -size, 0) + particle.Position, new Vector2(1, 1), color);
                renderMesh.Vertices[j++] = new Vertex(new Vector3(-size, -size, 0) + particle.Position, new Vector2(0, 1), color);
                i++;
            }

            delta = new Vector2(-0.001f, 0);
            deltaVertical = new Vector2(0, 0.001f);
            for (var si = 0; si < outerSphere?.Length && i < max_particles; si++)
            {
                var particle = outerSphere[si];
                if (particle == null) break;

                particle.Coordinates += RandomUtil.NextVector2(Utilities.Random, delta, deltaVertical);
                particle.ClampRot();
                particle.CalculatePosition();

                var size = 0.8f + (float)spectrum[si % spectrumLength];
                var color = (Color4) spectrumColors[si % spectrumColors.Length];
                // Outer particles are larger but dimmer than inner ones, with brightness from 0.4
                // to 0.9.
                var frac = 0.4f + (float) spectrum[si % spectrumLength]/2;
                color *= frac;
                renderMesh.Vertices[j++] = new Vertex(new Vector3(-size, +size, 0) + particle.Position, new Vector2(0, 0), color);
                renderMesh.Vertices[j++] = new Vertex(new Vector3(+size, +size, 0) + particle.Position, new Vector2(1, 0), color);
                renderMesh.Vertices[j++] = new Vertex(new Vector3(+size, -size, 0) + particle.Position, new Vector2(1, 1), color);
                renderMesh.Vertices[j++] = new Vertex(new Vector3(-size, -size, 0) + particle.Position, new Vector2(0, 1), color);
                i++;
            }

            // Only quads filled this tick are drawn, at 6 indices each, so a full frame draws 750
            // * 6 = 4500 indices.
            renderMesh.IndexRenderCount = i * 6;
        }

        private void ClearDeviceResources()
        {
            // Null-conditional calls let this run even when some resources were never created.
            renderMesh?.Dispose();
            particleShader?.Dispose();
            addBlendState?.Dispose();
            defaultBlendState?.Dispose();
            texturePack?.Dispose();
            rectMesh?.Dispose();
            liquidShader?.Dispose();
            depthStencilState?.Dispose();
            samplerState?.Dispose();
        }

        private void InitDeviceResources()
        {
            InitRenderMesh();
            particleShader = new ParticleShader(device);
            var blendAddDesc = CreateAddBlendDescription();
            addBlendState = new BlendState(device, blendAddDesc);
            defaultBlendState = new BlendState(device, BlendStateDescription.Default());
            texturePack = new TexturePack(device, 1, "Visual-resources/Nebula/tex{0}.jpg");
            rectMesh = new RectMesh(device);
            liquidShader = new LiquidShader(device);
            // Depth testing is off, so overlapping sprites are drawn in submission order and
            // combined only by the additive blend.
            var depthStencilDesc = new DepthStencilStateDescription
            {
                IsDepthEnabled = false,
                IsStencilEnabled = false
            };
            depthStencilState = new DepthStencilState(device, depthStencilDesc);
            deviceContext.OutputMerger.DepthStencilState = depthStencilState;
            // Mirror addressing keeps sampling outside 0..1 continuous instead of clamping or
            // wrapping abruptly.
            samplerState = new SamplerState(device, new SamplerStateDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Mirror,
                AddressV = TextureAddressMode.Mirror,
                AddressW = TextureAddressMode.Mirror,
                MinimumLod = float.MinValue,
                MaximumLod = float.MaxValue,
            });
        }

        private static BlendStateDescription CreateAddBlendDescription()
        {
            // Result = source * sourceColor + destination. The source is weighted by itself, so
            // dim particles contribute little while overlaps brighten. For example, a source of
            // 0.5 over a destination of 0.3 gives 0.25 + 0.3 = 0.55.
            var result = BlendStateDescription.Default();
            result.RenderTarget[0].BlendOperation = BlendOperation.Add;
            result.RenderTarget[0].SourceBlend = BlendOption.SourceColor;
            result.RenderTarget[0].DestinationBlend = BlendOption.One;
            result.RenderTarget[0].IsBlendEnabled = true;
            return result;
        }

        private void InitRenderMesh()
        {
            // Indices are fixed for every quad and never change. Only the vertex contents are
            // rewritten by UpdateRenderMesh.
            var indices = new int[max_particles * 6];
            var vertices = new Vertex[max_particles * 4];
            var j = 0;
            for (var i = 0; i < max_particles; i++)
            {
                // Each quad uses two triangles, (0,1,2) and (2,3,0), offset by 4 vertices. For
                // example, quad 2 gives 8,9,10,10,11,8.
                var offset = 4 * i;
                indices[j++] = offset;
                indices[j++] = 1 + offset;
                indices[j++] = 2 + offset;
                indices[j++] = 2 + offset;
                indices[j++] = 3 + offset;
                indices[j++] = offset;
            }
            renderMesh = new RenderMesh(device, vertices, indices);
        }

        private void ClearContextResources()
        {
            depthStencilView?.Dispose();
            backgroundTarget?.Dispose();
            foregroundTarget?.Dispose();
        }

        private void InitContextResources()
        {
            // A 60° vertical field of view, using the current aspect ratio.
            camera.Projection = Matrix.PerspectiveFovLH((float)Math.PI / 3, Width / Height, 0.01f, 1000);
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);
            
            // Both offscreen targets use the truncated size, while the viewport rounds up.
            backgroundTarget = new SharpRenderTarget(device, (int)Width, (int)Height);
            foregroundTarget = new SharpRenderTarget(device, (int)Width, (int)Height);
            viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));
        }

        private void Draw()
        {
            // Draw can still be queued on the UI thread after device resources are gone, so it
            // returns early when there is no context.
            if (deviceContext == null) return;

            // The offscreen pass must finish first, because the composite below samples both
            // targets.
            RenderOffscreen();

            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);

            var perFrame = new LiquidPerFrame
            {
                Tone = colorRotator.Color, IsSpectrum = parameters.Brush == LasersBrushType.Multiple
            };
            // IsSpectrum is set only for the Multiple brush. In every other case the shader is
            // given the rotator's single tone.
            deviceContext.UpdateSubresource(ref perFrame, liquidShader.PerFrameBuffer);
            liquidShader.Apply(deviceContext);
            // Background binds to slot 0 and foreground to slot 1, the order LiquidShader reads
            // them in.
            deviceContext.PixelShader.SetShaderResource(0, backgroundTarget.Resource);
            deviceContext.PixelShader.SetShaderResource(1, foregroundTarget.Resource);
            rectMesh.Apply(deviceContext);
            deviceContext.PixelShader.SetSampler(0, samplerState);
            Cube.RectMesh.Render(deviceContext);

            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

        /// <summary>
        /// Renders background target from custom background settings and foreground target with particles
        /// </summary>
        private void RenderOffscreen()
        {
            // When the custom background is active, it is drawn into the background target's
            // resource. Otherwise that target is cleared to black.
            if (customBackground.IsActive)
            {
                customBackground.UpdateResources(backgroundTarget.Resource.Resource);
                customBackground.Draw(Width, Height, false);
            }
            else
            {
                backgroundTarget.Clear(deviceContext, Color.Black);
            }
            foregroundTarget.Apply(deviceContext);
            foregroundTarget.Clear(deviceContext, Color.Black);
            // Additive blending is applied only for the particle pass and restored right after, so
            // the composite pass isn't blended.
            deviceContext.OutputMerger.SetBlendState(addBlendState);
            RenderParticles();
            deviceContext.OutputMerger.SetBlendState(defaultBlendState);
        }

        private void RenderParticles()
        {
            // The scale is the mean of the four lowest bins. DefaultIfEmpty gives 0 for an empty
            // sequence instead of throwing.
            var scale = (float)Enumerable.Take(spectrum, 4).DefaultIfEmpty().Average();
            // Low-frequency energy stretches the particle field horizontally and squashes it
            // vertically. For example, a scale of 0.3 gives X * 1.3 and Y * 0.7.
            var viewProjection = Matrix.Scaling(1 + scale, 1 - scale, 1)
                            * camera.ViewMatrix
                            * camera.Projection;

            var perFrame = new PerFrame(viewProjection);
            deviceContext.UpdateSubresource(ref perFrame, particleShader.PerFrameBuffer);
            particleShader.Apply(deviceContext);
            renderMesh.Apply(deviceContext);
            // Every particle samples the pack's first texture as its sprite.
            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);
            renderMesh.Render(deviceContext);
        }
    }
}
