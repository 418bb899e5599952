/*
 * Drives an audio-reactive particle effect from a periodic timer. Each tick reads resampled audio,
 * turns it into eight damped FFT bands and caps them at 0.5. It then moves eight particle emitters
 * along orbits driven by a shared angle and rebuilds a quad vertex buffer whose sizes and
 * brightness follow the bands. Drawing runs on the UI thread: particles go to a half-size
 * offscreen target, get a horizontal then a vertical blur by ping-ponging between two targets, and
 * the result is drawn to the back buffer through a scatter shader. Start builds colors and the
 * camera before the device and context resources, and SizeChanged rebuilds only the size-dependent
 * context resources.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Core;
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Cube;
using Obdera.Models.Visualizations.Cube.ConstantBuffers;
using Obdera.Models.Visualizations.Sparkles;
using Obdera.Models.Visualizations.Sparkles.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;


namespace Obdera.Models.Visualizations
{
    public class OilVisualization : Visualization3D, IVisualization
    {
        /// <summary>
        /// Rebuilt from scratch in Start and Resume; Brush, UserColor and ChangeColorPeriod are
        /// read from it for coloring.
        /// </summary>
        private OilParams parameters;

        /// <summary>
        /// Caps the number of quads; the vertex buffer holds four vertices per particle and the
        /// index buffer six indices.
        /// </summary>
        private const int max_particles = 3000;

        /// <summary>
        /// Number of bands, which is also the number of particle systems and emitter colors;
        /// UpdateEmitterPositions addresses indices 0 through 7 directly, so this must stay 8.
        /// </summary>
        private const int spectrumLength = 8;
        private double[] spectrum;
        /// <summary>
        /// FFT bins averaged into one band; with 8 bands PopulateSpectrum reads 8 * 32 * 2 = 512
        /// samples, the size given to the FFT in Start.
        /// </summary>
        private const int samplesPerMag = 32;

        private FFT FFT;
        
        /// <summary>
        /// Phase in radians, advanced by one per elapsed second; it drives every emitter orbit and
        /// the model translation in RenderParticles.
        /// </summary>
        private double angle;

        private Color[] emitterColors;
        private ParticleSystem[] particleSystems;

        // Sharp

        private Camera camera;

        private Viewport viewport;

        private DepthStencilState depthStencilState;
        private DepthStencilView depthStencilView;

        private ParticleShader shader;
        private TextureShader textureShader;
        private ScatterShader scatterShader;

        private global::SharpDX.Direct3D11.BlendState addBlendState;

        // Render meshes
        private RenderMesh renderMesh;
        private Sparkles.RectMesh rectMesh;

        private TexturePack texturePack;

        /// <summary>
        /// Two half-size targets that take turns as blur source and destination in RenderOffscreen.
        /// </summary>
        private SharpRenderTarget[] offscreen;

        private ColorRotatorDX colorRotator;

        private CustomBackgroundDX customBackground;
        
        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Oil/Oil.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Oil"; }
        }

        public override Type ParamsPage
        {
            get { return typeof(Obdera.Views.Params.OilParamsPage); }
        }

        /// <summary>
        /// Order matters: the camera must exist before InitContextResources sets its projection,
        /// and the offscreen array must be allocated before that method fills it.
        /// </summary>
        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new OilParams();

            // Spectrum

            spectrum = new double[spectrumLength];
            
            FFT = new FFT(512);

            offscreen = new SharpRenderTarget[2];

            InitColors();
            InitCamera();

            InitDeviceResources();
            InitContextResources();

            InitParticleSystems();

            angle = Obdera.Common.Utilities.RandomBetween(-100f, 100f);
            
            // Uses the device and back buffer created by base.Start, so it must come after that
            // call.
            customBackground = new CustomBackgroundDX(device, backBufferTexture);
            
            StartTimer();
        }

        /// <summary>
        /// Releases the background, then the size-dependent and device resources, and only then
        /// lets the base tear down the device.
        /// </summary>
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

            // Settings may have changed while paused, so they are re-read and pushed into the
            // color rotator.
            parameters = new OilParams();

            bool isCustom = parameters.Brush == LasersBrushType.Custom;
            colorRotator.UpdateSettings(parameters.UserColor, isCustom, parameters.ChangeColorPeriod.TotalSeconds);

            // Resetting the update time keeps the paused interval out of the next elapsed-time
            // computation in TimerTick.
            foreach (ParticleSystem p in particleSystems)
            {
                p.LastUpdateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Context resources depend on the back-buffer size, so they are released before the base
        /// resizes and recreated afterwards.
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            ClearContextResources();

            base.SizeChanged(width, height);
            
            InitContextResources();
            
            customBackground.UpdateResources(backBufferTexture);
        }

        protected async override Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);

            double max = spectrum.Max();

            // Rescales all bands so the loudest is at most 0.5; for a peak of 0.8, mult is 1.6 and
            // a band of 0.4 becomes 0.25. Later code relies on bands staying within 0 to 0.5.
            if (max > 0.5)
            {
                double mult = max / 0.5;

                for (int i = 0; i < spectrum.Length; i++)
                {
                    spectrum[i] /= mult;
                }
            }

            // Elapsed time is taken from the first particle system only and is used to advance the
            // angle.
            TimeSpan difference = DateTime.Now - particleSystems[0].LastUpdateTime;

            float elapsedTime = (float)difference.TotalSeconds;

            angle += 1.0f * elapsedTime;
            
            UpdateEmitterPositions();

            foreach (ParticleSystem particleSystem in particleSystems)
            {
                particleSystem.Update();
            }

            UpdateRenderMesh();

            colorRotator.ComputeColor();
            
            // Rendering is marshalled onto the UI thread and awaited, so the next tick's work is
            // not overlapped by this draw.
            await Obdera.Common.UI.RunAsync(Draw);
        }

        /// <summary>
        /// Keeps a decaying peak per band: each old value is damped or zeroed, then raised to the
        /// new band magnitude if that is higher. With 8 bands and a multiplier of 32, only FFT bins
        /// 0 through 255 of the 512 are read (7 * 32 + 31 = 255). If no samples arrive, the
        /// spectrum is left untouched, with no decay.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            int length = spectrumLength * multiplier * 2;
            
            Complex[] samples = ReadResampledSamples(length, 32000);

            if (samples == null || samples.Length == 0)
            {
                return;
            }

            Complex[] result = FFT.fft(samples);

            // Damping ratio
            double damp = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;

            // Compensates for missed ticks by damping once per frame; with damp 0.85 and 2 skipped
            // frames, the factor is 0.85^3 ≈ 0.61.
            if (SkippedFrames > 0)
            {
                damp = Math.Pow(damp, SkippedFrames + 1);
            }

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Values at or below 0.1 snap to zero instead of decaying forever.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damp : 0;

                double mag = 0;

                for (int j = 0; j < multiplier; j++)
                {
                    int index = i * multiplier + j;

                    // Hamming
                    mag += (result[index] * FFT.HammingTable[index]).Magnitude;
                }

                // Averages the windowed magnitudes; the band is the mean over its 32 bins.
                mag /= multiplier;

                if (spectrum[i] < mag)
                {
                    spectrum[i] = mag;
                }
            }
        }

        /// <summary>
        /// emitterColors gives one fixed color per band, indexed by particle-system number; the
        /// larger palette below is handed to the color rotator for the Custom and Rotating brushes.
        /// </summary>
        private void InitColors()
        {
            emitterColors = new[]
            {
                new Color(0.9f, 0.3f, 0.3f),
                new Color(0.3f, 0.9f, 0.3f),
                new Color(0.3f, 0.3f, 0.9f),
                new Color(0.9f, 0.9f, 0.3f),
                new Color(0.8f, 0.4f, 0.8f),
                new Color(0.4f, 0.8f, 0.8f),
                new Color(0.9f, 0.6f, 0.3f),
                new Color(0.3f, 0.6f, 0.9f)
            };

            Color[] colors =
            {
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

            double period = parameters.ChangeColorPeriod.TotalSeconds;
            bool isCustom = parameters.Brush == LasersBrushType.Custom;
            colorRotator = new ColorRotatorDX(parameters.UserColor, isCustom, period, colors);
        }

        private void InitCamera()
        {
            camera = new Camera
            {
                Position = new Vector3(0, 0, -8.5f),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };

            camera.Calculate();
        }

        /// <summary>
        /// Creates one particle system per band, each with a single emitter at the origin.
        /// UpdateEmitterPositions moves every emitter on each tick.
        /// </summary>
        private void InitParticleSystems()
        {
            particleSystems = new ParticleSystem[spectrumLength];

            for (int i = 0; i < particleSystems.Length; i++)
            {
                // Emitter
                var emitter = new Emitter
                {
                    Position = Vector3.Zero,
                    TimeBetweenEmissions = 0.02f,
                    MinLifetime = 2,
                    MaxLifetime = 3,
                    MinInitialSpeed = 0.1f,
                    MaxInitialSpeed = 0.2f,
                    MinParticleNumber = 2,
                    MaxParticleNumber = 4,
                    MinAcceleration = 0.1f,
                    MaxAcceleration = 0.2f
                };

                particleSystems[i] = new ParticleSystem();
                particleSystems[i].Emitters.Add(emitter);
            }
        }
        
        /// <summary>
        /// Writes four vertices per particle into the shared vertex array and sets how many indices
        /// to draw. Band k sets both quad half-size and color scale. With a band value of 0.5, size
        /// is 1.0 (a 2-unit quad) and the color is scaled by 0.75. Given the 0.5 cap, size stays in
        /// 0.5 to 1.0 and the scale in 0.5 to 0.75.
        /// </summary>
        private void UpdateRenderMesh()
        {
            // Number of particles added
            int particleCount = 0, vertexCount = 0;

            for (int k = 0; k < particleSystems.Length; k++)
            {
                var ps = particleSystems[k];
                var mag = (float) spectrum[k];

                float scaleFactor = 0.5f + mag / 2;
                float size = 0.5f + (float) spectrum[k];

                foreach (var particle in ps.Particles)
                {
                    // Limit the amount of particles. More particles - fewer FPS >_<
                    if (particleCount > max_particles - 4)
                    {
                        // Stops once 2997 quads are written, so the 3000-quad buffers are never
                        // overrun. Only the inner loop breaks, but every later system also breaks
                        // at once.
                        break;
                    }

                    if (particle == null)
                    {
                        // A null entry ends this system's list; the loop moves on to the next
                        // system.
                        break;
                    }

                    Color4 color;

                    // Custom and Rotating brushes share the rotator's current color; any other
                    // brush uses the band's fixed color.
                    if (parameters.Brush == LasersBrushType.Custom || parameters.Brush == LasersBrushType.Rotating)
                    {
                        color = colorRotator.Color;
                    }
                    else
                    {
                        color = emitterColors[k];
                    }

                    // Over its last second a particle fades out linearly through alpha.
                    float timeLeft = particle.Lifetime - particle.TimeSinceStart;

                    if (timeLeft < 1)
                    {
                        color.Alpha = timeLeft;
                    }

                    // The scale ties brightness to the band: louder bands give brighter particles
                    // under the additive blend.
                    color *= scaleFactor;

                    // Corners go top-left, top-right, bottom-right, bottom-left, matching the
                    // 0-1-2, 2-3-0 index pattern from InitRenderMesh.
                    renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, size, 0) + particle.Position,
                        new Vector2(0, 0), color);

                    renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, size, 0) + particle.Position,
                        new Vector2(1, 0), color);

                    renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(size, -size, 0) + particle.Position,
                        new Vector2(1, 1), color);

                    renderMesh.Vertices[vertexCount++] = new Vertex(new Vector3(-size, -size, 0) + particle.Position,
                        new Vector2(0, 1), color);

                    particleCount++;
                }
            }

            // Six indices per written quad; quads past this count keep stale vertices but are not
            // drawn.
            renderMesh.IndexRenderCount = particleCount * 6;
        }

        /// <summary>
        /// The first four emitters orbit at radius 3 in tilted planes, rotated +45° or -45° about
        /// Z. Each pair is offset by π so its two emitters sit opposite each other. The last four
        /// run at radius 5 without rotation along differing Lissajous-like paths.
        /// </summary>
        private void UpdateEmitterPositions()
        {
            float distance = 3;

            // X-Z
            particleSystems[0].Emitters[0].Position = Vector3.Transform(new Vector3(
                (float) (Math.Cos(angle))*distance,
                (float) (Math.Sin(angle*2))*distance/3,
                (float) (Math.Sin(angle))*distance), Matrix3x3.RotationZ((float) (Math.PI/4)));

            particleSystems[1].Emitters[0].Position = Vector3.Transform(new Vector3(
                (float) (Math.Cos(angle + Math.PI))*distance,
                (float) (Math.Cos(angle*2))*distance/3,
                (float) (Math.Sin(angle + Math.PI))*distance), Matrix3x3.RotationZ((float) (Math.PI/4)));

            particleSystems[2].Emitters[0].Position = Vector3.Transform(new Vector3(
                (float) (Math.Sin(angle + Math.PI/8))*distance,
                (float) (Math.Cos(angle*2))*distance/3,
                (float) (Math.Cos(angle + Math.PI/8))*distance), Matrix3x3.RotationZ((float) -(Math.PI/4)));

            particleSystems[3].Emitters[0].Position = Vector3.Transform(new Vector3(
                (float) (Math.Sin(angle + Math.PI + Math.PI/8))*distance,
                (float) (Math.Sin(angle*2))*distance/3,
                (float) (Math.Cos(angle + Math.PI + Math.PI/8))*distance), Matrix3x3.RotationZ((float) -(Math.PI/4)));

            distance = 5;

            particleSystems[4].Emitters[0].Position = new Vector3(
                (float) (Math.Cos(angle))*distance,
                (float) (Math.Sin(angle*2))*distance/3,
                (float) (Math.Sin(angle))*distance);

            particleSystems[5].Emitters[0].Position = new Vector3(
                (float) (Math.Cos(angle + Math.PI))*distance,
                (float) (Math.Cos(angle*2))*distance/3,
                (float) (Math.Sin(angle + Math.PI))*distance);

            particleSystems[6].Emitters[0].Position = new Vector3(
                (float) (Math.Cos(angle*2))*distance,
                (float) (Math.Cos(angle))*distance/2,
                (float) (Math.Sin(angle)));

            particleSystems[7].Emitters[0].Position = new Vector3(
                (float) (Math.Sin(angle*2))*distance,
                (float) (Math.Sin(angle + Math.PI))*distance/2,
                (float) (Math.Sin(angle))*distance/3);
        }
        
        /// <summary>
        /// Null checks skip resources that were never created; fields are disposed but not cleared.
        /// </summary>
        private void ClearDeviceResources()
        {
            // Shaders
            if (renderMesh != null)
            {
                renderMesh.Dispose();
            }

            if (shader != null)
            {
                shader.Dispose();
            }

            if (addBlendState != null)
            {
                addBlendState.Dispose();
            }
            
            if (texturePack != null)
            {
                texturePack.Dispose();
            }

            if (rectMesh != null)
            {
                rectMesh.Dispose();
            }

            if (textureShader != null)
            {
                textureShader.Dispose();
            }

            if (scatterShader != null)
            {
                scatterShader.Dispose();
            }

            if (depthStencilState != null)
            {
                depthStencilState.Dispose();
            }
        }
        
        /// <summary>
        /// Depth testing is disabled for the additive particles, and that state is bound once here
        /// rather than per frame.
        /// </summary>
        private void InitDeviceResources()
        {
            InitRenderMesh();
            
            shader = new ParticleShader(device);

            // Add blend state
            BlendStateDescription description = CreateAddBlendDescription();
            addBlendState = new global::SharpDX.Direct3D11.BlendState(device, description);

            // Loads a single texture from the pattern; RenderParticles binds Views[0] as the
            // particle sprite.
            texturePack = new TexturePack(device, 1, "Visual-resources/Oil/tex{0}.jpg");

            rectMesh = new Sparkles.RectMesh(device);

            textureShader = new TextureShader(device);
            scatterShader = new ScatterShader(device);

            var depthDescription = new DepthStencilStateDescription
            {
                IsDepthEnabled = false,
                IsStencilEnabled = false

            };

            depthStencilState = new DepthStencilState(device, depthDescription);
            deviceContext.OutputMerger.DepthStencilState = depthStencilState;
        }

        /// <summary>
        /// Additive blend: each pixel adds the source color multiplied by itself to the
        /// destination, so a source of 0.5 contributes 0.25, and overlapping particles only
        /// brighten.
        /// </summary>
        private static BlendStateDescription CreateAddBlendDescription()
        {
            BlendStateDescription description = BlendStateDescription.Default();
            description.RenderTarget[0].BlendOperation = BlendOperation.Add;
            description.RenderTarget[0].SourceBlend = BlendOption.SourceColor;
            description.RenderTarget[0].DestinationBlend = BlendOption.One;
            description.RenderTarget[0].IsBlendEnabled = true;
            return description;
        }

        /// <summary>
        /// Indices are fixed for all 3000 quads; only vertices change each tick. Quad i uses
        /// vertices 4i to 4i+3, so quad 1 gets indices 4,5,6,6,7,4.
        /// </summary>
        private void InitRenderMesh()
        {
            // Index and vertex arrays
            var particleIndices = new int[max_particles * 6];
            var particleVertices = new Vertex[max_particles * 4];

            int indexCount = 0;

            for (int i = 0; i < max_particles; i++)
            {
                int index = 4 * i;

                particleIndices[indexCount++] = 0 + index;
                particleIndices[indexCount++] = 1 + index;
                particleIndices[indexCount++] = 2 + index;
                particleIndices[indexCount++] = 2 + index;
                particleIndices[indexCount++] = 3 + index;
                particleIndices[indexCount++] = 0 + index;
            }

            renderMesh = new RenderMesh(device, particleVertices, particleIndices);
        }
        
        private void ClearContextResources()
        {
            if (depthStencilView != null)
            {
                depthStencilView.Dispose();
            }

            foreach (SharpRenderTarget target in offscreen)
            {
                if (target != null)
                {
                    target.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Projection uses a 60° field of view and the current aspect ratio. The offscreen targets
        /// are half size, so a 1920×1080 window gives 960×540 targets. The viewport rounds
        /// fractional sizes up.
        /// </summary>
        private void InitContextResources()
        {
            // Projection
            camera.Projection = Matrix.PerspectiveFovLH((float)(Math.PI / 3), Width / Height, 0.01f, 1000);

            // Add blend mode
            deviceContext.OutputMerger.SetBlendState(addBlendState);

            // DepthStencilView
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);

            // Offscreen render targets
            for (int i = 0; i < offscreen.Length; i++)
            {
                offscreen[i] = new SharpRenderTarget(device, (int)(Width / 2), (int)(Height / 2));
            }

            // Viewport
            viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));
        }
        
        private void Draw()
        {
            // Returns before any drawing if the device context is not available.
            if (deviceContext == null)
            {
                return;
            }

            RenderOffscreen();

            // RenderOffscreen binds the offscreen targets, so the full-size viewport and the
            // back-buffer targets are restored before the final pass.
            deviceContext.Rasterizer.SetViewport(viewport);

            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);

            if (customBackground.IsActive)
            {
                customBackground.Draw(Width, Height, true);
            }
            else
            {
                // Clear the back buffer
                deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            }
            
            // Clear the depth stencil view
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
            
            // Apply the scatter shader
            var scatterConstants = new ScatterConstants
            {
                ScreenLightPos = new Vector2(0.5f, 0.5f),
                Decay = 0.99f,
                Density = 0.99f,
                Exposure = 0.75f,
                Weight = Math.Min(0.25f, 0.05f + (float)spectrum[0] / 2)
            };

            deviceContext.UpdateSubresource(ref scatterConstants, scatterShader.ConstantBuffer);
            scatterShader.Apply(deviceContext);

            // After the two blur passes, offscreen[0] holds the final blurred image.
            deviceContext.PixelShader.SetShaderResource(0, offscreen[0].Resource);
            rectMesh.Apply(deviceContext);
            Cube.RectMesh.Render(deviceContext);

            TryPresent();
        }

        /// <summary>
        /// Renders particles into offscreen[0]. Pass 0 then blurs horizontally from target 0 into
        /// 1, and pass 1 blurs vertically from 1 back into 0.
        /// </summary>
        private void RenderOffscreen()
        {
            offscreen[0].Apply(deviceContext);
            offscreen[0].Clear(deviceContext, Color.Black);

            RenderParticles();

            // Apply a small blur effect
            var texPerFrame = new TexturePerFrame
            {
                ScreenSize = new Vector2(offscreen[0].Width, offscreen[0].Height),
                Exposure = 1.8f + (float) spectrum[0] * 4
            };

            deviceContext.UpdateSubresource(ref texPerFrame, textureShader.PerFrameBuffer);

            // Horizontal and vertical blur passes
            for (int j = 0; j < 2; j++)
            {
                if (j == 0)
                {
                    textureShader.Apply(deviceContext);
                }
                else
                {
                    textureShader.ApplyVerticalBlur(deviceContext);
                }

                offscreen[1 - j].Apply(deviceContext);
                offscreen[1 - j].Clear(deviceContext, Color.Black);

                deviceContext.PixelShader.SetShaderResource(0, offscreen[j].Resource);
                rectMesh.Apply(deviceContext);
                Cube.RectMesh.Render(deviceContext);
            }
        }

        private void RenderParticles()
        {
            // Swings the whole cloud along an ellipse (x radius 2, y radius 1) at half the emitter
            // angular speed, seen by a camera at z = -8.5 looking at the origin.
            Matrix model = Matrix.Translation(new Vector3((float) Math.Cos(angle/2)*2, (float) Math.Sin(angle/2), 0));
            Matrix modelViewProjection = model * camera.ViewMatrix * camera.Projection;

            // Buffer
            var perFrame = new Sparkles.ConstantBuffers.PerFrame(modelViewProjection);
            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);

            // Shader
            shader.Apply(deviceContext);
            
            renderMesh.Apply(deviceContext);

            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);
            renderMesh.Render(deviceContext);
        }
    }
}
