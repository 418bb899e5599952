/*
 * Drives a 3D Direct3D 11 audio scene: on each timer tick the audio is read, run through a
 * 256-point FFT and folded into eight damped band levels. Those levels feed both a history of
 * cylinder radii and the scale of a central sphere. Drawing runs on the UI thread in two passes:
 * first the scene without the sphere is rendered from six cube-map cameras near the origin, then
 * the main camera draws the skybox, a sphere that samples that cube map, and cylinders that sample
 * the skybox texture. Device resources live from Start to Stop, while the viewport, depth buffer,
 * projection and cube map are rebuilt whenever the size changes.
 */
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.DX.Skybox;
using Obdera.Models.Visualizations.Pillars;
using Obdera.Models.Visualizations.Pillars.ConstantBuffers;
using Obdera.Views.Params;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Obdera.Models.Visualizations
{
    public class PillarsVisualization : Visualization3D, IVisualization
    {
        private PillarsParams parameters;

        /// <summary>
        /// Number of frequency bands; it also sets how many radius queues InitRadiuses creates, so
        /// UpdateCylinders can index spectrum by queue position.
        /// </summary>
        const int spectrumLength = 8;
        double[] spectrum;
        /// <summary>
        /// FFT bins averaged into each band; 8 bands times 16 bins times the multiplier of 16 gives
        /// the 256 samples that match the FFT size set in Start.
        /// </summary>
        const int samplesPerMag = 16;

        FFT FFT;
        DirectionalLight light;
        Material[] materials;
        Camera sceneCamera;
        Observer observer;
        Viewport viewport;
        IList<Queue<float>> radiuses;
        /// <summary>
        /// Length of each band's radius history; the queues are pre-filled to this length and
        /// trimmed back to it on every tick.
        /// </summary>
        const int radiuses_count = 25;

        CylindersMesh cylinderMesh;
        SphereMesh sphereMesh;
        Skybox skyBox;
        Skybox customSkybox;
        CubeMapRenderTarget cubeMapRenderTarget;
        Camera[] cubeMapCameras;
        CylinderShader shader;
        DepthStencilView depthStencilView;
        DepthStencilState depthStencilState;
        RasterizerState rsDefault;
        RasterizerState rsCullNone;

        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Pillars/Pillars.png"); } }

        public bool IsPremium { get { return true; } }

        public string Name { get { return "Pillars"; } }

        public override Type ParamsPage { get { return typeof(PillarsParamsPage); } }

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new PillarsParams();

            spectrum = new double[spectrumLength];

            FFT = new FFT(256);

            InitLight();
            InitMaterials();

            sceneCamera = new Camera();
            observer = new Observer();

            // The six cube-map cameras sit just above the origin, where the sphere is centred, so
            // RenderCubeMap captures the surroundings the sphere reflects.
            cubeMapCameras = CameraHelper.CreateCubeMapCameras(new Vector3(0f, 0.001f, 0f));

            InitRadiuses();

            // sceneCamera must already exist at this point, because InitContextResources assigns
            // its projection.
            InitDeviceResources();
            InitContextResources();

            StartTimer();
        }

        public override void Stop()
        {
            // Teardown runs in the reverse of the order Start used, releasing context resources
            // before device resources.
            ClearContextResources();
            ClearDeviceResources();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();

            // Parameters are recreated, and when a custom skybox is enabled the old one is
            // disposed and replaced from the current file name.
            parameters = new PillarsParams();

            if (parameters.IsCustomSkybox)
            {
                customSkybox?.Dispose();
                customSkybox = new Skybox(device, parameters.SkyboxFileName);
            }
        }

        public override void SizeChanged(float width, float height)
        {
            // Context resources depend on Width, Height and the back buffer, so they are released
            // before the base resize and rebuilt afterwards at the new size.
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();
        }

        protected override async Task TimerTick()
        {
            // With samplesPerMag passed as the multiplier, 256 samples are read and each band
            // averages 16 FFT bins.
            PopulateSpectrum(samplesPerMag);

            // Levels are rescaled so the loudest band never exceeds 0.5. For example, a max of 0.8
            // gives koeff 1.6, so 0.8 becomes 0.5 and 0.4 becomes 0.25. Quieter frames are left
            // unchanged.
            var max = spectrum.Max();
            if (max > 0.5)
            {
                var koeff = max / 0.5;
                for (int i = 0; i < spectrum.Length; i++)
                {
                    spectrum[i] /= koeff;
                }
            }

            UpdateCylinders();
            observer.MoveCamera(sceneCamera);

            // Geometry and camera are updated on the timer thread, then Draw is marshalled to the
            // UI thread and awaited.
            await UI.RunAsync(Draw);
        }

        /// <summary>
        /// Keeps a decaying peak per band: each value first decays, then is raised to the averaged
        /// windowed FFT magnitude of its bins if that is higher. If no samples come back, the
        /// previous levels are kept without decay.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            var samples_count = samplesPerMag * multiplier;
            var samples = ReadResampledSamples(samples_count, 32000);

            if (samples == null || samples.Length == 0)
                return;

            var transformed = FFT.fft(samples);

            // Default decay is 0.85 per tick unless a custom ratio is set.
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;

            if (SkippedFrames > 0)
            {
                // Compensates for skipped ticks so the decay keeps pace with time; for example,
                // 0.85 with two skipped frames becomes 0.85^3, about 0.614.
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            }

            for (var x = 0; x < spectrum.Length; x++)
            {
                // Levels at or below 0.1 snap to zero instead of decaying indefinitely.
                spectrum[x] = spectrum[x] > 0.1 ? spectrum[x] * dampingRatio : 0;
                double val = 0;
                for (int i = 0; i < multiplier; i++)
                {
                    // Band x covers bins x*multiplier through x*multiplier+multiplier-1, so with
                    // 16 only bins 0 to 127 of the 256 are used. Each bin is weighted by its
                    // Hamming table entry before its magnitude is taken.
                    var index = x * multiplier + i;
                    val += (transformed[index] * FFT.HammingTable[index]).Magnitude;
                }
                val /= multiplier;

                if (spectrum[x] < val)
                {
                    spectrum[x] = val;
                }
            }
        }

        /// <summary>
        /// Pushes the newest level of every band onto its queue and drops the oldest, so each queue
        /// holds the last 25 levels. The mesh is then rebuilt from array snapshots of all queues.
        /// </summary>
        private void UpdateCylinders()
        {
            for (int i = 0; i < radiuses.Count; i++)
            {
                radiuses[i].Enqueue((float)spectrum[i]);
                if (radiuses[i].Count > radiuses_count)
                {
                    radiuses[i].Dequeue();
                }
            }

            cylinderMesh?.Update(radiuses.Select(q => q.ToArray()).ToList(), 4f);
        }

        private void InitLight()
        {
            light = new DirectionalLight()
                    {
                        Ambient = new Color4(0.25f, 0.25f, 0.25f, 1f),
                        Diffuse = Color.White,
                        Specular = Color.White,
                        Direction = Vector3.Normalize(new Vector3(-0.75f, -0.75f, 0.75f))
                    };
        }

        private void InitMaterials()
        {
            materials = new Material[2];

            materials[0] = new Material()
            {
                Ambient = new Color4(0.000f, 0.050f, 0.300f, 1.000f),
                Diffuse = new Color4(0.100f, 0.100f, 0.100f, 1.000f),
                Specular = new Color4(0.900f, 0.900f, 0.900f, 5.000f)
            };

            materials[1] = new Material()
            {
                Ambient = new Color4(0.6f, 0.6f, 0.5f, 1f),
                Diffuse = Color.White,
                Specular = new Color4(0.9f, 0.9f, 0.9f, 5f)
            };
        }

        /// <summary>
        /// Each queue starts filled with 25 zeros, so the cylinders have full-length history from
        /// the first frame and the count check in UpdateCylinders removes exactly one item per
        /// tick.
        /// </summary>
        private void InitRadiuses()
        {
            radiuses = new List<Queue<float>>();
            for (int i = 0; i < spectrumLength; i++)
            {
                radiuses.Add(new Queue<float>(radiuses_count));
                for (int j = 0; j < radiuses_count; j++)
                    radiuses[i].Enqueue(0f);
            }
        }

        private void ClearDeviceResources()
        {
            shader?.Dispose();
            cylinderMesh?.Dispose();
            sphereMesh?.Dispose();

            rsDefault?.Dispose();
            rsCullNone?.Dispose();

            skyBox?.Dispose();
            customSkybox?.Dispose();

            depthStencilState?.Dispose();
        }

        private void InitDeviceResources()
        {
            shader = new CylinderShader(device);

            cylinderMesh = new CylindersMesh(device);
            sphereMesh = new SphereMesh(device, 16, 24);
            // Two rasterizer states are built from one description: the default, and a copy with
            // culling off that is used for the cylinders.
            var rasterizerDescription = RasterizerStateDescription.Default();
            rsDefault = new RasterizerState(device, rasterizerDescription);
            rasterizerDescription.CullMode = SharpDX.Direct3D11.CullMode.None;
            rsCullNone = new RasterizerState(device, rasterizerDescription);

            if (parameters.IsCustomSkybox)
            {
                customSkybox = new Skybox(device, parameters.SkyboxFileName);
            }

            // The built-in skybox is always created, so DrawScene can fall back to it when the
            // custom one is off or has no texture.
            skyBox = new Skybox(device, "Visual-resources/Pillars/Skybox.dds");

            // The depth test passes on less-or-equal and writes depth; the state is bound once
            // here and stays set for every pass.
            DepthStencilStateDescription depthStencilDesc = new DepthStencilStateDescription()
            {
                IsDepthEnabled = true,
                DepthComparison = Comparison.LessEqual,
                DepthWriteMask = DepthWriteMask.All,
                IsStencilEnabled = false,

            };
            depthStencilState = new DepthStencilState(device, depthStencilDesc);
            deviceContext.OutputMerger.DepthStencilState = depthStencilState;
        }

        private void ClearContextResources()
        {
            SharpDX.Utilities.Dispose(ref depthStencilView);
            cubeMapRenderTarget?.Dispose();
        }

        private void InitContextResources()
        {
            // Fractional sizes are rounded up so the viewport covers the whole back buffer.
            viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height), 0.0f, 1.0f);

            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);
            // 60 degree field of view at the current aspect ratio, with a near plane of 0.01 and a
            // far plane of 1000.
            sceneCamera.Projection = Matrix.PerspectiveFovLH(MathUtil.DegreesToRadians(60), Width / Height, 0.01f, 1000.0f);

            // Cube map resolution comes from a quarter of the window width passed through
            // NextPowerOfTwo, which is why it is rebuilt on resize.
            var cubeMapSize = Obdera.Common.Utilities.NextPowerOfTwo((int)(Width / 4));
            cubeMapRenderTarget = new CubeMapRenderTarget(device, cubeMapSize);
        }

        private void Draw()
        {
            // Draw is queued to the UI thread, so the context may already be gone when it runs.
            if (deviceContext == null) return;

            // The cube map must be rendered first; it leaves its own viewport and targets bound,
            // which is why the main viewport and targets are set again afterwards.
            RenderCubeMap();

            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);

            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);

            DrawScene(sceneCamera, true);

            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

        /// <summary>
        /// Renders the scene six times, once per cube face, clearing each face to black and drawing
        /// from the matching cube camera with the sphere left out.
        /// </summary>
        private void RenderCubeMap()
        {
            cubeMapRenderTarget.SetViewport(deviceContext);
            for (int i = 0; i < 6; i++)
            {
                cubeMapRenderTarget.Clear(deviceContext, i, Color.Black);
                cubeMapRenderTarget.Apply(deviceContext, i);
                DrawScene(cubeMapCameras[i], false);
            }
        }


        private void DrawScene(Camera camera, bool drawSphere)
        {
            deviceContext.Rasterizer.State = rsDefault;

            // The skybox is moved with the camera so it stays centred on the viewer wherever the
            // camera is.
            var skyboxWorldMatrix = Matrix.Identity * Matrix.Translation(camera.Position);

            // The custom skybox is used only when it is enabled and its texture is loaded;
            // otherwise the built-in one is used. The same choice is repeated below for the
            // cylinder texture.
            if (parameters.IsCustomSkybox && customSkybox.TextureView != null)
            {
                customSkybox.Render(deviceContext, skyboxWorldMatrix * camera.ViewMatrix * camera.Projection);
            }
            else
            {
                skyBox.Render(deviceContext, skyboxWorldMatrix * camera.ViewMatrix * camera.Projection);
            }

            var perFrame = new PerFrame
            {
                EyePosition = camera.Position,
                Light = light
            };

            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);
            shader.Apply(deviceContext);

            if (drawSphere)
            {
                var height1 = (float)spectrum[0];
                // Sphere scale grows with the lowest band; after the 0.5 cap in TimerTick it
                // ranges from 1.25 to 3.25, so a level of 0.25 gives 2.25.
                var sphereWorldMatrix = Matrix.Scaling(1.25f + height1 * 4);

                var perObject = new PerObject
                {
                    Material = materials[0],
                    World = sphereWorldMatrix,
                    WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(sphereWorldMatrix)),
                    WorldViewProjection = sphereWorldMatrix * camera.ViewMatrix * camera.Projection
                };
                perObject.Transpose();

                deviceContext.UpdateSubresource(ref perObject, shader.PerObjectBuffer);

                // Slot 0 gets the cube map rendered this frame, so the sphere shows the
                // surrounding scene.
                deviceContext.PixelShader.SetShaderResource(0, cubeMapRenderTarget.Resource);

                sphereMesh.Apply(deviceContext);
                sphereMesh.Render(deviceContext);
            }

            // Culling is turned off so both faces of the cylinder surfaces are drawn.
            deviceContext.Rasterizer.State = rsCullNone;

            // With an identity world matrix, the mesh coordinates built in UpdateCylinders are
            // drawn as they are.
            var cylindersWorldMatrix = Matrix.Identity;

            var perObject2 = new PerObject
            {
                Material = materials[1],
                World = cylindersWorldMatrix,
                WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(cylindersWorldMatrix)),
                WorldViewProjection = cylindersWorldMatrix * camera.ViewMatrix * camera.Projection
            };

            perObject2.Transpose();

            deviceContext.UpdateSubresource(ref perObject2, shader.PerObjectBuffer);

            if (parameters.IsCustomSkybox && customSkybox.TextureView != null)
            {
                deviceContext.PixelShader.SetShaderResource(0, customSkybox.TextureView);
            }
            else
            {
                deviceContext.PixelShader.SetShaderResource(0, skyBox.TextureView);
            }

            cylinderMesh.Apply(deviceContext);
            CylindersMesh.Render(deviceContext);
        }
    }
}
