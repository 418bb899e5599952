/*
 * Drives a 3D particle starfield from audio. Each timer tick reads resampled audio, runs an FFT
 * into a 128-bin decaying spectrum and scales it down so its peak is at most 3. It then advances
 * the particle system, rebuilds the quad mesh from the particles and spectrum, steps the color
 * rotator, and runs Draw on the UI thread. The spectrum is shared by PopulateSpectrum and
 * UpdateRenderMesh: the first four bins squash particle heights, and each particle's size reads
 * one bin in turn. Stop disposes what Start created.
 */
using System;
using System.Linq;
using System.Numerics;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Obdera.Common;
using Obdera.Models.DX;
using System.Threading.Tasks;
using SharpDX;
using SharpDX.Direct3D11;
using Obdera.Models.Visualizations.Sparkles;
using Viewport = SharpDX.Viewport;
using Obdera.Models.Visualizations.Sparkles.ConstantBuffers;
using SharpDX.DXGI;

namespace Obdera.Models.Visualizations
{
    public class StarsVisualization : Visualization3D, IVisualization
    {
        StarsParams parameters;

        #region Privates

        /// <summary>
        /// 128 bins at two FFT results per bin use FFT outputs 0 to 255, the first half of the
        /// 512-point transform built in Start.
        /// </summary>
        const int spectrumLength = 128;
        double[] spectrum;
        const int samplesPerMag = 2;
        Common.FFT FFT;
        DX.Camera camera;

        ParticleShader shader;
        DepthStencilState depthStencilState;
        /// <summary>
        /// Capacity of the prebuilt mesh: each particle takes 4 vertices and 6 indices.
        /// </summary>
        const int max_particles = 3000;
        ParticleSystem particleSystem;
        RenderMesh renderMesh;
        BlendState addBlendState;
        TexturePack texturePack;

        ColorRotatorDX colorRotator;
        CustomBackgroundDX customBackground;

        #endregion

        #region IVisualization

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Stars/Stars.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Stars"; }
        }

        public override Type ParamsPage
        {
            get { return typeof(Views.Params.StarsParamsPage); }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new StarsParams();

            spectrum = new double[spectrumLength];

            // 512 matches the sample count PopulateSpectrum requests: 256 * samplesPerMag (2) =
            // 512.
            FFT = new Common.FFT(512);

            // Order matters: InitColors reads the parameters created above, InitContextResources
            // writes camera.Projection so InitCamera must run first, and it binds addBlendState,
            // which InitDeviceResources creates.
            InitColors();
            InitCamera();
            InitDeviceResources();
            InitContextResources();
            InitParticleSystem();

            customBackground = new CustomBackgroundDX(device, backBufferTexture);

            // Started last because TimerTick uses every resource created above.
            StartTimer();
        }

        public override void Stop()
        {
            customBackground.Dispose();
            ClearDeviceResources();
            
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();

            // Parameters are re-read so colour changes made while paused reach the rotator.
            parameters = new StarsParams();
            colorRotator.UpdateSettings(parameters.UserColor, parameters.IsColorUserDefined, parameters.ChangeColorPeriod.TotalSeconds);
            // Resets the particle system's last update time to now, so the next Update measures
            // from the resume rather than from before the pause.
            particleSystem.LastUpdateTime = DateTime.Now;
        }

        public override void SizeChanged(float width, float height)
        {
            base.SizeChanged(width, height);

            // Recomputes the projection aspect ratio and viewport for the new size, then rebinds
            // the background to the new back buffer texture.
            InitContextResources();
            customBackground.UpdateResources(backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);

            var max = spectrum.Max();
            // Normalises only loud frames: a peak of 6 gives a multiplier of 2 and every bin is
            // halved, so the peak becomes 3; peaks of 3 or less pass unchanged.
            if (max > 3)
            {
                var multiplier = max / 3;
                for (var i = 0; i < spectrum.Length; i++)
                    spectrum[i] /= multiplier;
            }

            particleSystem.Update();
            UpdateRenderMesh();
            colorRotator.ComputeColor();

            await UI.RunAsync(Draw);
        }

        #endregion

        /// <summary>
        /// Reads 256 * multiplier samples, transforms them, decays every bin by the damping ratio
        /// and then raises each bin to the average Hamming-weighted magnitude of its FFT results if
        /// that is higher. When no samples arrive it returns early, so the spectrum keeps its old
        /// values without decaying.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            int sampleSize = 256 * multiplier;
            var samples = ReadResampledSamples(sampleSize, 32000);

            //make sure the samples were read
            if (samples == null || samples.Length == 0)
                return;

            //do fft
            Complex[] y = FFT.fft(samples);

            //precalculate damping ratio
            double damper = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            // Damping is compounded over dropped frames: with the default 0.85 and 2 skipped
            // frames, damper = 0.85^3 ≈ 0.614.
            if (SkippedFrames > 0)
                damper = Math.Pow(damper, SkippedFrames + 1);

            //iterate over samples
            for (int i = 0; i < spectrum.Length; ++i)
            {
                //apply damping differencial
                //special case for epsilon - make it zero
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damper : 0;
                // Bins at or below 0.1 were already snapped to zero on the line above, so they
                // rise again only from fresh magnitude.
                double mag = 0;

                //fit n results per sample - fft won't return same number of results
                for (int j = 0; j < multiplier; ++j)
                {
                    //equalize and find magnitude
                    int idx = i * multiplier + j;
                    // Bin i averages FFT results 2i and 2i+1; bin 127 uses 254 and 255.
                    mag += (y[idx] * FFT.HammingTable[idx]).Magnitude;
                }
                //find average magnitude
                mag /= multiplier;

                //update the sample point if new entry is higher
                if (spectrum[i] < mag)
                    spectrum[i] = mag;
            }
        }

        /// <summary>
        /// Hands a fixed palette of 16 colours to the rotator together with the user colour, its
        /// on/off flag and the change period in seconds.
        /// </summary>
        private void InitColors()
        {
            var colors = new Color[]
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
                new Color(0.9f, 0.9f, 0.9f),
            };

            var changePeriod = parameters.ChangeColorPeriod.TotalSeconds;

            colorRotator = new ColorRotatorDX(parameters.UserColor, parameters.IsColorUserDefined, changePeriod, colors);
        }

        private void InitCamera()
        {
            camera = new DX.Camera()
            {
                Position = new SharpDX.Vector3(0, 0, -15),
                Target = SharpDX.Vector3.Zero,
                Up = SharpDX.Vector3.UnitY
            };

            // Called after setting the properties and before Draw reads ViewMatrix.
            camera.Calculate();
        }

        void InitParticleSystem()
        {
            // Bounds are open in x and y; z runs from -15, the camera's z, to 1000.
            particleSystem = new ParticleSystem()
            {
                Bounds = new BoundingBox(
                new SharpDX.Vector3(float.NegativeInfinity, float.NegativeInfinity, -15),
                new SharpDX.Vector3(float.PositiveInfinity, float.PositiveInfinity, 1000)),
                UseBounds = true,
                TexIndexCount = 1
            };

            // Stars start at z = 250 and travel toward the camera (direction -z) at 60 to 80, with
            // a spread of 300 by 150 in x and y.
            var stars = new Emitter()
            {
                Position = new SharpDX.Vector3(0, 0, 250),
                TimeBetweenEmissions = 0.02f,
                MinLifetime = 120,
                MaxLifetime = 120,
                MinInitialSpeed = 60,
                MaxInitialSpeed = 80,
                MinParticleNumber = 10,
                MaxParticleNumber = 18,
                MinAcceleration = 1,
                MaxAcceleration = 2,
                Radius = new SharpDX.Vector3(300, 150, 0),
                Direction = new SharpDX.Vector3(0, 0, -1),
            };

            particleSystem.Emitters.Add(stars);

            // Smoke starts at z = 75 with zero speed.
            var smoke = new Emitter()
            {
                Position = new SharpDX.Vector3(0, 0, 75),
                TimeBetweenEmissions = 0.02f,
                MinLifetime = 1.25f,
                MaxLifetime = 2.75f,
                MinInitialSpeed = 0,
                MaxInitialSpeed = 0,
                MinParticleNumber = 2,
                MaxParticleNumber = 4,
                MinAcceleration = 10,
                MaxAcceleration = 20,
            };

            particleSystem.Emitters.Add(smoke);
        }

        /// <summary>
        /// Writes one quad per live particle into the mesh and sets how many indices to draw.
        /// Amplitude is the mean of the first four bins: with amplitude 3 each particle's y is
        /// divided by 4, flattening the field on loud low frequencies. Quad size is 1.5 + bin * 10,
        /// and since bins are at most 3 after normalisation, sizes stay between 1.5 and 31.5.
        /// </summary>
        void UpdateRenderMesh()
        {
            int index = 0;
            int vertexIndex = 0;

            var amplitude = (float)spectrum.Take(4).DefaultIfEmpty().Average();

            var sCounter = 0;
            foreach (var particle in particleSystem.Particles)
            {
                // Stops once index exceeds 2996, so at most 2997 quads are written; a null
                // particle also ends the list.
                if (index > max_particles - 4)
                    break;
                if (particle == null)
                    break;

                var color = (SharpDX.Color4)colorRotator.Color;
                color *= 2;

                // Particles fade out over their last unit of lifetime, alpha following the
                // remaining time down to 0.
                var timeToDie = particle.Lifetime - particle.TimeSinceStart;
                if (timeToDie < 1)
                {
                    color.Alpha = timeToDie;
                }
                var size = 1.5f + (float)spectrum[sCounter] * 10;

                SharpDX.Vector3 position = particle.Position / new SharpDX.Vector3(1, 1 + amplitude, 1);
                // Corner order top-left, top-right, bottom-right, bottom-left matches the index
                // pattern built in InitRenderMesh.
                renderMesh.Vertices[vertexIndex++] = new Vertex(new SharpDX.Vector3(-size, size, 0) + position, new SharpDX.Vector2(0, 0), color);
                renderMesh.Vertices[vertexIndex++] = new Vertex(new SharpDX.Vector3(size, size, 0) + position, new SharpDX.Vector2(1, 0), color);
                renderMesh.Vertices[vertexIndex++] = new Vertex(new SharpDX.Vector3(size, -size, 0) + position, new SharpDX.Vector2(1, 1), color);
                renderMesh.Vertices[vertexIndex++] = new Vertex(new SharpDX.Vector3(-size, -size, 0) + position, new SharpDX.Vector2(0, 1), color);

                index++;
                // Cycles particle sizes through all 128 bins, wrapping at spectrumLength.
                sCounter = (sCounter + 1) % spectrumLength;
            }

            renderMesh.IndexRenderCount = index * 6;
        }

        /// <summary>
        /// Null-conditional calls skip resources that were never created.
        /// </summary>
        void ClearDeviceResources()
        {
            renderMesh?.Dispose();
            shader?.Dispose();
            addBlendState?.Dispose();
            texturePack?.Dispose();
            depthStencilState?.Dispose();
        }

        /// <summary>
        /// Creates the mesh, shader, additive blend state, a one-texture pack and a depth-stencil
        /// state. Depth testing is off, so every quad is blended regardless of depth order.
        /// </summary>
        void InitDeviceResources()
        {
            InitRenderMesh();

            shader = new ParticleShader(device);

            var blendStateDesc = CreateAddBlendDescription();
            addBlendState = new BlendState(device, blendStateDesc);

            texturePack = new TexturePack(device, 1, "Visual-resources/Stars/tex{0}.jpg");

            var depthStencilStateDescription = new DepthStencilStateDescription
            {
                IsDepthEnabled = false,
                IsStencilEnabled = false
            };

            depthStencilState = new DepthStencilState(device, depthStencilStateDescription);
            deviceContext.OutputMerger.DepthStencilState = depthStencilState;
        }

        /// <summary>
        /// Result = source * sourceAlpha + destination, so overlapping particles brighten and
        /// fading alpha shrinks a particle's contribution.
        /// </summary>
        static BlendStateDescription CreateAddBlendDescription()
        {
            BlendStateDescription blendStateDescription = BlendStateDescription.Default();
            blendStateDescription.RenderTarget[0].BlendOperation = BlendOperation.Add;
            blendStateDescription.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
            blendStateDescription.RenderTarget[0].DestinationBlend = BlendOption.One;
            blendStateDescription.RenderTarget[0].IsBlendEnabled = true;

            return blendStateDescription;
        }

        /// <summary>
        /// The index buffer is built once for full capacity: quad i uses triangles (4i, 4i+1, 4i+2)
        /// and (4i+2, 4i+3, 4i), e.g. quad 1 gives 4,5,6,6,7,4. Per-frame updates only rewrite
        /// vertices.
        /// </summary>
        void InitRenderMesh()
        {
            var indices = new int[max_particles * 6];
            var vertices = new Vertex[max_particles * 4];

            int index = 0;
            for (int i = 0; i < max_particles; i++)
            {
                int vertexIndex = 4 * i;
                indices[index++] = vertexIndex;
                indices[index++] = vertexIndex + 1;
                indices[index++] = vertexIndex + 2;
                indices[index++] = vertexIndex + 2;
                indices[index++] = vertexIndex + 3;
                indices[index++] = vertexIndex;
            }

            renderMesh = new RenderMesh(device, vertices, indices);
        }

        void InitContextResources()
        {
            // 60-degree vertical field of view, left-handed, with a near plane of 0.01 and a far
            // plane of 1000, matching the particle bounds' far z.
            camera.Projection = SharpDX.Matrix.PerspectiveFovLH((float)(Math.PI / 3.0f), Width / Height, 0.01f, 1000.0f);

            // Rounds the size up to whole pixels.
            var viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height), 0.0f, 1.0f);
            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetBlendState(addBlendState);
        }

        void Draw()
        {
            // Skips drawing when no device context exists.
            if (deviceContext == null)
                return;
            
            deviceContext.OutputMerger.SetTargets(renderTargetView);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);

            customBackground.TryDraw(Width, Height, true);

            // View times projection, uploaded as the per-frame constant buffer before the shader
            // is applied.
            var totalMatrix = camera.ViewMatrix * camera.Projection;

            var perFrame = new PerFrame(totalMatrix);
            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);

            shader.Apply(deviceContext);

            renderMesh.Apply(deviceContext);

            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);
            // Draws only IndexRenderCount indices, i.e. the quads written by the last
            // UpdateRenderMesh.
            renderMesh.Render(deviceContext);

            TryPresent();
        }
    }
}
