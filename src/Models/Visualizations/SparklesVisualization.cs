/*
 * Draws an audio-reactive particle scene with Direct3D 11 through SharpDX. Start builds the state
 * in a fixed order: the camera comes before InitContextResources, which sets its projection, and
 * the device resources come before it too, because it binds the additive blend state. Each
 * TimerTick turns audio into a decaying 128-bin spectrum and advances a shared angle. It then
 * moves the single emitter, updates the particles and camera, and writes every visible quad into
 * one vertex buffer. Draw then runs on the UI dispatcher and renders that buffer plus two
 * lens-flare passes. The spectrum array, angle and Emitters[0] are read by nearly every step.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Core;
using Obdera.Common;
using Obdera.Common.DXUtils;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Sparkles;
using Obdera.Models.Visualizations.Sparkles.ConstantBuffers;
using Obdera.Views.Params;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Windows.UI.Xaml;
using Camera = Obdera.Models.DX.Camera;
using ParticleSystem = Obdera.Models.Visualizations.Sparkles.ParticleSystem;
using Utilities = Obdera.Common.Utilities;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;

namespace Obdera.Models.Visualizations {
    /// <summary>
    /// Particles, their size and their brightness follow the spectrum. A camera wanders between
    /// look-at targets, and drifting background panels are drawn behind everything.
    /// </summary>
    public class SparklesVisualization : Visualization3D, IVisualization {
        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Sparkles/Sparkles.png");
        public bool IsPremium => true;
        public string Name => "Sparkles";
        public override Type ParamsPage => typeof(SparklesParamsPage);

        private SparklesParams parameters;
        private const int max_particles = 3000;
        private const int spectrumLength = 128;
        /// <summary>
        /// Smoothed magnitudes, one per bin, filled by PopulateSpectrum and capped at 0.5 by
        /// TimerTick before any drawing code reads them.
        /// </summary>
        private double[] spectrum;
        /// <summary>
        /// Number of FFT outputs averaged into each spectrum bin: 128 bins × 2 = 256 outputs, read
        /// from a 512-point transform.
        /// </summary>
        private const int samplesPerMag = 2;
        private FFT FFT;

        private Camera camera;
        private ParticleShader shader;
        private DepthStencilState depthStencilState;
        /// <summary>
        /// Per-axis weight multiplied into the emitter position to get the camera target. Each tick
        /// it is eased toward targetModes[targetMode].
        /// </summary>
        private Vector3 targetModifier = Vector3.Zero;
        /// <summary>
        /// Animation phase. It grows by one per second of elapsed time and drives the emitter path
        /// and the background panel depth.
        /// </summary>
        private double angle;
        private ParticleSystem particleSystem;
        private ParticleSystem backgroundParticles;
        private RenderMesh renderMesh;
        private BlendState addBlendState;
        private TexturePack texturePack;
        private RectMesh rectMesh;
        private LensFlareShader lensFlareShader;
        private int targetMode;
        private DateTime targetModeTime;
        private Vector3[] targetModes;

        private ColorRotatorDX colorRotator;
        private CustomBackgroundDX customBackground;

        #region framework methods
        public override void Start(float width, float height) {
            base.Start(width, height);

            parameters = new SparklesParams();
            spectrum = new double[spectrumLength];
            FFT = new FFT(512);

            InitColors();
            InitCamera();
            InitDeviceResources();
            InitContextResources();
            InitParticleSystem();
            InitBackgroundParticles();

            angle = Utilities.RandomBetween(-100, 100);

            customBackground = new CustomBackgroundDX(device, backBufferTexture);

            StartTimer();
        }

        public override void Stop() {
            // The custom background is disposed here and not in ClearDeviceResources, so it must
            // be released before the device resources.
            customBackground.Dispose();
            ClearDeviceResources();

            base.Stop();
        }

        public override void Resume() {
            base.Resume();

            parameters = new SparklesParams();
            colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined,
                parameters.ChangeColorPeriod.TotalSeconds);
            // Resetting this stamp keeps the next tick's elapsed time, which is measured from it,
            // from including the time spent paused.
            particleSystem.LastUpdateTime = DateTime.Now;
        }

        public override void SizeChanged(float width, float height) {
            base.SizeChanged(width, height);
            // The projection aspect ratio and the viewport both depend on the new size, so they
            // are rebuilt. The vertex buffers keep their fixed size.
            InitContextResources();
            customBackground.UpdateResources(backBufferTexture);
        }

        protected override async Task TimerTick() {
            PopulateSpectrum(samplesPerMag);
            // Any peak above 0.5 rescales the whole spectrum so the peak becomes exactly 0.5. For
            // example, a max of 1.2 gives a factor of 2.4, and every bin is divided by it.
            var maxPeek = spectrum.Max();
            if (maxPeek > 0.5) {
                var factor = maxPeek / 0.5;
                for (var i = 0; i < spectrum.Length; i++) {
                    spectrum[i] /= factor;
                }
            }
            // Measured before particleSystem.Update runs, and shared by the angle, the background
            // drift and the camera easing.
            var elapsedTime = (float) (DateTime.Now - particleSystem.LastUpdateTime).TotalSeconds;
            angle += 1 * elapsedTime;

            UpdateEmitterPosition();
            particleSystem.Update();
            UpdateBackgroundParticles(elapsedTime);
            UpdateCamera(elapsedTime);
            UpdateRenderMesh();
            colorRotator.ComputeColor();

            // Rendering is marshalled onto the UI thread. Everything above runs on the timer's
            // context.
            await UI.RunAsync(Draw);
        }
        #endregion

        #region private methods

        private void PopulateSpectrum(int multiplier) {
            // With multiplier 2 this asks for 512 resampled samples, which matches the 512-point
            // FFT. Only the first 256 outputs are read below.
            var length = 256 * multiplier;
            var samples = ReadResampledSamples(length, 32000);
            // With no audio the method returns early, so the spectrum stays frozen for this tick
            // instead of decaying.
            if (samples == null || samples.Length == 0) return;
            var dataSamples = FFT.fft(samples);

            var ratio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (SkippedFrames > 0)
                ratio = Math.Pow(ratio, SkippedFrames + 1);

            for (var i = 0; i < spectrum.Length; i++) {
                // Values at or below 0.1 snap to zero, so quiet bins don't decay toward zero
                // forever.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * ratio : 0;
                double avg = 0;
                for (int j = 0; j < multiplier; j++) {
                    int k = i * multiplier + j;

                    // Each FFT output is weighted by the Hamming table entry at the same index
                    // before taking its magnitude.
                    avg += (dataSamples[k] * (Complex)FFT.HammingTable[k]).Magnitude;
                }
                avg /= multiplier;

                // This is peak hold: a bin jumps up at once to a louder average but only falls
                // through the decay ratio above.
                if (spectrum[i] < avg) {
                    spectrum[i] = avg;
                }
            }
        }

        private void InitColors() {
            // Sixteen palette entries are handed to the rotator, which uses them unless the
            // parameters mark a user-defined colour.
            Color[] colors = {
                new Color(0.9f, 0.3f, 0.3f),
                new Color(0.9f, 0.6f, 0.3f),
                new Color(0.9f, 0.3f, 0.6f),
                new Color(0.9f, 0.6f, 0.6f),
                new Color(0.3f, 0.9f, 0.3f),
                new Color(0.6f, 0.9f, 0.3f),
                new Color(0.3f, 0.9f, 0.6f),
                new Color(0.6f, 0.9f, 0.6f),
                new Color(0.3f, 0.3f, 0.9f),
                new Color(0.6f, 0.3f, 0.9f),
                new Color(0.3f, 0.6f, 0.9f),
                new Color(0.6f, 0.6f, 0.9f),
                new Color(0.9f, 0.9f, 0.6f),
                new Color(0.9f, 0.6f, 0.9f),
                new Color(0.6f, 0.9f, 0.9f),
                new Color(0.9f, 0.9f, 0.9f)
            };
            var period = parameters.ChangeColorPeriod.TotalSeconds;
            colorRotator = new ColorRotatorDX(parameters.UserColor, parameters.IsColorUserDefined, period, colors);
        }

        private void InitCamera() {
            // Entries 0 and 1 are both zero, so a random pick lands on the fixed origin target
            // twice as often as on any other mode.
            targetModes = new[] {
                new Vector3(0, 0, 0),
                new Vector3(0, 0, 0),
                new Vector3(0.25f, 0, 0),
                new Vector3(0, 0.25f, 0),
                new Vector3(0.25f, 0.25f, 0),
                new Vector3(1, 0, 0),
                new Vector3(0, 1, 0),
                new Vector3(1, 1, 1)
            };
            targetMode = Utilities.Random.Next(targetModes.Length);
            targetModifier = targetModes[targetMode];
            // The camera starts 15 units in front of the origin, looking at it, with +Y up.
            camera = new Camera {
                Position = new Vector3(0, 0, -15),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };
            camera.Calculate();
            targetModeTime = DateTime.Now;
        }

        private void UpdateCamera(float elapsedTime){
            // Multiplying component by component means (0,0,0) locks the target at the origin,
            // while (1,1,1) tracks the emitter exactly.
            camera.Target = particleSystem.Emitters[0].Position * targetModifier;
            // Every 8 seconds a new mode is drawn at random. It may be the same one again.
            if ((DateTime.Now - targetModeTime).TotalSeconds > 8) {
                targetModeTime = DateTime.Now;
                targetMode = Utilities.Random.Next(targetModes.Length);
            }
            // Each axis moves at 0.25 units per second toward its goal and stops once within one
            // step. Easing from 0 to 1 takes about 4 seconds.
            var modifierFactor = .25f*elapsedTime;
            if (Math.Abs(targetModifier.X - targetModes[targetMode].X) > modifierFactor) {
                targetModifier.X += (float) Math.Sign(targetModes[targetMode].X - targetModifier.X)*modifierFactor;
            }
            if (Math.Abs(targetModifier.Y - targetModes[targetMode].Y) > modifierFactor) {
                targetModifier.Y += (float) Math.Sign(targetModes[targetMode].Y - targetModifier.Y)*modifierFactor;
            }
            if (Math.Abs(targetModifier.Z - targetModes[targetMode].Z) > modifierFactor) {
                targetModifier.Z += (float) Math.Sign(targetModes[targetMode].Z - targetModifier.Z)*modifierFactor;
            }
            camera.Calculate();
        }

        private void InitParticleSystem(){
            particleSystem = new ParticleSystem();
            // This is the only emitter. UpdateEmitterPosition, UpdateCamera and Draw all index
            // Emitters[0] directly.
            var emitter = new Emitter {
                Position = Vector3.Zero,
                TimeBetweenEmissions = .02f,
                MinLifetime = 4.25f, 
                MaxLifetime = 5.75f, 
                MinInitialSpeed = .1f,
                MaxInitialSpeed = .2f,
                MinParticleNumber = 5,
                MaxParticleNumber = 15,
                MinAcceleration = .2f,
                MaxAcceleration = .4f
            };
            particleSystem.Emitters.Add(emitter);
        }

        private void InitBackgroundParticles() {
            backgroundParticles = new ParticleSystem();
            // 200 panels are spread across roughly x and y in [-20, 20] and z in [-12, -2]. Their
            // positions are moved by UpdateBackgroundParticles.
            for (var i = 0; i < 200; i++) {
                var x = Utilities.RandomBetween(-20, 20);
                var y = Utilities.RandomBetween(-20, 20);
                var z = Utilities.RandomBetween(-12, -2);
                var particle = new Particle {
                    Position = new Vector3(x, y, z),
                    TexId = 1
                };
                backgroundParticles.Particles.Add(particle);
            }
        }

        private void UpdateBackgroundParticles(float elapsedTime) {
            foreach (var particle in backgroundParticles.Particles) {
                // Vector3 is a value type, so the position is edited as a copy and written back at
                // the end of the loop.
                var position = particle.Position;
                // Panels drift left at 1.25 units per second and down at 0.3125 units per second.
                // Each axis wraps from -20 back to 20.
                position.X -= 1.25f*elapsedTime;
                if (position.X < -20) {
                    position.X = 20;
                }
                position.Y -= .3125f*elapsedTime;
                if (position.Y < -20) {
                    position.Y = 20;
                }
                particle.Position = position;
            }
        }

        private void UpdateRenderMesh(){
            // particleCount counts quads and vertexCount counts vertices, four per quad. The index
            // buffer built in InitRenderMesh makes these line up.
            int particleCount = 0;
            int vertexCount = 0;

            var specAverage = (float)spectrum.Average();
            // The emitter quad's half-size grows with bin 0 and the mean. For example, bin 0 = 0.5
            // and a mean of 0.1 give 0.5 + 1.0 + 0.1 = 1.6.
            var size = .5f + (float)spectrum[0] * 2 + specAverage;
            foreach (var emitter in particleSystem.Emitters) { //only one
                var color = Color.White;
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, size, 0) + emitter.Position, new Vector2(0, 0), color);
                // The texture is an atlas of columns 0.25 wide. The emitter uses column 0.
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, size, 0) + emitter.Position, new Vector2(0.25f, 0), color);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, -size, 0) + emitter.Position, new Vector2(0.25f, 1), color);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, -size, 0) + emitter.Position, new Vector2(0, 1), color);
                particleCount++;
            }

            int i = 0;
            foreach (var particle in particleSystem.Particles) {
                // This stops before the 3000-quad buffers fill up; at most 2997 quads are written.
                if (particleCount > max_particles - 4) {
                    break;
                }
                if (particle == null) {
                    break;
                }
                var color = (Color4)colorRotator.Color;
                var timeLeft = particle.Lifetime - particle.TimeSinceStart;
                // In its final second a particle's alpha falls from 1 to 0 as its remaining life
                // runs out.
                if (timeLeft < 1) {
                    color.Alpha = timeLeft; //fade out
                }

                // Particle n reads bin n mod 128. Brightness scales from 0.5 at silence, and size
                // from 0.25 upward.
                var lerp = 0.5f + ((float)spectrum[i] + specAverage) / 2;
                color *= lerp;
                size = .25f + (float)spectrum[i] * 2 + specAverage;
                // TexId picks the atlas column: TexId 1 shifts u by 0.25.
                var shift = new Vector2(0.25f * particle.TexId, 0);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, size, 0) + particle.Position, new Vector2(0, 0) + shift, color);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, size, 0) + particle.Position, new Vector2(0.25f, 0) + shift, color);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, -size, 0) + particle.Position, new Vector2(0.25f, 1) + shift, color);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, -size, 0) + particle.Position, new Vector2(0, 1) + shift, color);
                particleCount++;
                i = (i + 1) % spectrumLength;
            }

            size = 2 + specAverage*2;

            // The background panels share one colour: the rotator colour dimmed to 80%, then
            // scaled by 0.75 plus twice the spectrum mean.
            var bgColor = colorRotator.Color*0.8f*(0.75f+specAverage*2);

            for (int m = 0; m < backgroundParticles.Particles.Count; m++) {
                if (particleCount > max_particles - 4) {
                    break;
                }
                // All four corners get the same offset, so each panel slides along z within ±4.
                // Its phase depends on its index (mod 180) and on angle.
                var rot = (float)Math.Sin((angle + (m % 180) / 18.0 * Math.PI) / 2) * 4;
                var panelCenter = backgroundParticles.Particles[m].Position;
                // The panels use atlas column 1, where u runs from 0.25 to 0.50.
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, size, rot) + panelCenter, new Vector2(0.25f, 0), bgColor);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, size, rot) + panelCenter, new Vector2(0.50f, 0), bgColor);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, -size, rot) + panelCenter, new Vector2(0.50f, 1), bgColor);
                renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, -size, rot) + panelCenter, new Vector2(0.25f, 1), bgColor);
                particleCount++;
            }
            // Only the filled quads are drawn, six indices each, so stale vertices past this count
            // are ignored.
            renderMesh.IndexRenderCount = particleCount * 6;
        }

        private void UpdateEmitterPosition() {
            // Cosines of angle at several frequencies are summed so the path rarely repeats. |x|
            // stays within 14.1, |y| within 7.5 and |z| within 2.1.
            var x = (float)(Math.Cos(angle) * 6 + Math.Cos(angle / 5) * 4 + Math.Cos(angle * 3.1) * 2.1 + Math.Cos(angle / 11) * 2);
            var y = (float)(Math.Sin(angle) * 2 + Math.Sin(angle / 7) * 3 + Math.Sin(angle * 2.7) * 1.5 + Math.Sin(angle / 13));
            var z = (float)(Math.Cos(angle * 3.3) * 1 + Math.Cos(angle / 5.5) * 0.5 + Math.Cos(angle / 11.5) * 0.6);
            particleSystem.Emitters[0].Position = new Vector3(x, y, z);
        }

        private void ClearDeviceResources() {
            // Null-conditional calls let this run even when some resources were never created.
            renderMesh?.Dispose();
            shader?.Dispose();
            addBlendState?.Dispose();
            texturePack?.Dispose();
            rectMesh?.Dispose();
            lensFlareShader?.Dispose();
            depthStencilState?.Dispose();
        }

        private void InitDeviceResources() {
            InitRenderMesh();
            shader = new ParticleShader(device);
            var desc = CreateAddBlendDescription();
            addBlendState = new BlendState(device, desc);
            texturePack = new TexturePack(device, 1, "Visual-resources/Sparkles/tex{0}.jpg");
            rectMesh = new RectMesh(device);
            lensFlareShader = new LensFlareShader(device);
            var depthDesc = new DepthStencilStateDescription {
                IsDepthEnabled = false,
                IsStencilEnabled = false
            };
            // With depth testing off, overlapping quads are never rejected, and the additive blend
            // simply sums them.
            depthStencilState = new DepthStencilState(device, depthDesc);
            deviceContext.OutputMerger.DepthStencilState = depthStencilState;
        }

        private static BlendStateDescription CreateAddBlendDescription() {
            var desc = BlendStateDescription.Default();
            desc.RenderTarget[0].BlendOperation = BlendOperation.Add;
            // The result is dest + src × src, so each quad only brightens what lies beneath it. A
            // channel value of 0.5 adds 0.25.
            desc.RenderTarget[0].SourceBlend = BlendOption.SourceColor;
            desc.RenderTarget[0].DestinationBlend = BlendOption.One;
            desc.RenderTarget[0].IsBlendEnabled = true;
            return desc;
        }

        private void InitRenderMesh() {
            int vertices = max_particles * 4; //max
            // Six indices per quad form triangles (0,1,2) and (2,3,0). They are precomputed once
            // for all 3000 quads, since UpdateRenderMesh always fills quads in order.
            int indeces = max_particles * 6; //max
            var renderMeshIndices = new int[indeces];
            var renderMeshVertices = new Vertex[vertices];

            var arrayindex = 0;
            for (var i = 0; i < max_particles; i++) {
                var firstindex = 4 * i;
                renderMeshIndices[arrayindex++] = firstindex;
                renderMeshIndices[arrayindex++] = 1 + firstindex;
                renderMeshIndices[arrayindex++] = 2 + firstindex;
                renderMeshIndices[arrayindex++] = 2 + firstindex;
                renderMeshIndices[arrayindex++] = 3 + firstindex;
                renderMeshIndices[arrayindex++] = firstindex;
            }
            renderMesh = new RenderMesh(device, renderMeshVertices, renderMeshIndices);
        }

        private void InitContextResources() {
            // 60° vertical field of view, with the aspect ratio taken from the current size.
            camera.Projection = Matrix.PerspectiveFovLH((float) (Math.PI/3), Width/Height, 0.01f, 1000f);
            // Specify the viewport.
            var viewport = new Viewport(0, 0, (int) Math.Ceiling(Width), (int) Math.Ceiling(Height), 0.0f, 1.0f);
            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetBlendState(addBlendState);
        }

        private void Draw() {
            if (deviceContext == null) return;
            deviceContext.OutputMerger.SetTargets(renderTargetView);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            // The custom background is drawn after the clear and before the particles, so the
            // particles blend additively over it.
            customBackground.TryDraw(Width, Height, true);

            // View and projection are multiplied here into a single matrix, which goes to the
            // particle shader and is also used to project the light position.
            var viewProjection = camera.ViewMatrix * camera.Projection;

            var constantBuffer = new PerFrame(viewProjection);
            deviceContext.UpdateSubresource(ref constantBuffer, shader.PerFrameBuffer);

            shader.Apply(deviceContext);
            renderMesh.Apply(deviceContext);

            // Slot 0 gets the first texture of the pack, the atlas that all UVs in
            // UpdateRenderMesh refer to.
            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);

            renderMesh.Render(deviceContext);
            // The emitter's screen-space position anchors the lens flare. Its brightness is 1.5
            // plus four times the spectrum mean.
            var lightPos = Tools.ProjectVectorOnto2d(particleSystem.Emitters[0].Position, viewProjection);

            var lensFlareConstantBuffer = new LensFlarePerFrame {
                LightPosition = lightPos,
                Brightness = 1.5f + (float) spectrum.Average()*4,
                Tone = colorRotator.Color
            };
            deviceContext.UpdateSubresource(ref lensFlareConstantBuffer, lensFlareShader.PerFrameBuffer);

            rectMesh.Apply(deviceContext);
            // Both flare passes reuse the rect mesh bound above, each with its own shader pass,
            // before the frame is presented.
            lensFlareShader.ApplyPass1(deviceContext);
            RectMesh.Render(deviceContext);

            lensFlareShader.ApplyPass2(deviceContext);
            RectMesh.Render(deviceContext);

            TryPresent();
        }
        #endregion
    }
}
