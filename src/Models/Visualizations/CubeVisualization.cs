/*
 * Draws an audio-driven 5×5×5 grid of spinning cubes with Direct3D 11 and refreshes it on a timer.
 * Each tick turns resampled audio into a decaying 128-bin spectrum, scales its peak down to at
 * most 0.5, moves the color rotator on, and then draws on the UI thread. Drawing renders the cubes
 * into a reduced-size offscreen target and runs two texture passes that ping-pong between two
 * targets. It then clears the back buffer, draws the custom background, adds a light-scatter pass
 * over it and presents. Shaders, meshes, textures and blend states live from Start to Stop, while
 * size-dependent resources are rebuilt on SizeChanged.
 */
using Obdera.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;
using SharpDX;
using SharpDX.Direct3D11;
using Obdera.Models.Visualizations.Cube;
using Obdera.Models.Visualizations.Cube.ConstantBuffers;
using Obdera.Models.DX;
using Obdera.Views.Params;
using SharpDX.DXGI;
using Utilities = SharpDX.Utilities;

namespace Obdera.Models.Visualizations
{
    public class CubeVisualization : Visualization3D, IVisualization
    {
        private CubeParams parameters;
        /// <summary>
        /// Only the first 125 bins (5×5×5) drive cube sizes, and the first 128/16 = 8 bins are
        /// averaged as a bass level in several places.
        /// </summary>
        private const int spectrumLength = 128;
        /// <summary>
        /// Holds decayed peak magnitudes carried between ticks, so each frame starts from the
        /// previous frame's values.
        /// </summary>
        private double[] spectrum;
        private FFT FFT;
        private Camera camera;
        private DirectionalLight light;
        private Material material;
        private CubeShader shader;
        private TextureShader textureShader;
        private ScatterShader scatterShader;
        private DepthStencilView depthStencilView;
        private CubeMesh cubeMesh;
        private RectMesh rectMesh;
        private TexturePack texturePack;
        private BlendState defaultBlendState;
        private BlendState addBlendState;
        /// <summary>
        /// Two targets used as a ping-pong pair for the glow passes; after RenderOffscreen the
        /// finished image is in element 0.
        /// </summary>
        private SharpRenderTarget[] offscreen;
        private long startTicks;
        private ColorRotatorDX colorRotator;
        private CustomBackgroundDX customBackground;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Cube/Cube.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Cube"; }
        }

        public override Type ParamsPage
        {
            get { return typeof(CubeParamsPage); }
        }

        /// <summary>
        /// Order matters here: the color rotator needs parameters, InitContextResources writes the
        /// camera projection and fills the offscreen array, so both must exist first, and the
        /// background needs the back buffer that base.Start provides.
        /// </summary>
        public override void Start(float width, float height)
        {
            base.Start(width, height);

            this.parameters = new CubeParams();
            this.spectrum = new double[spectrumLength];
            this.FFT = new FFT(256);

            InitColors();
            InitMaterial();
            InitCamera();

            this.offscreen = new SharpRenderTarget[2];

            InitDeviceResources();
            InitContextResources();

            this.startTicks = DateTime.Now.Ticks;
            this.customBackground = new CustomBackgroundDX(device, backBufferTexture);

            StartTimer();
        }

        /// <summary>
        /// Tears down in reverse: background, then size-dependent targets, then shaders and meshes,
        /// before the base releases the device.
        /// </summary>
        public override void Stop()
        {
            this.customBackground.Dispose();

            ClearContextResources();
            ClearDeviceResources();

            base.Stop();
        }

        /// <summary>
        /// A fresh CubeParams is built and only its color settings are pushed into the existing
        /// rotator, so the palette and the rotator's state are kept.
        /// </summary>
        public override void Resume()
        {
            base.Resume();

            parameters = new CubeParams();

            colorRotator.UpdateSettings(
                parameters.UserColor,
                parameters.IsColorUserDefined,
                parameters.ChangeColorPeriod.TotalSeconds);
        }

        /// <summary>
        /// The depth view and offscreen targets depend on the old size, so they are released before
        /// the base resizes and rebuilt afterwards from the new Width and Height.
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();

            this.customBackground.UpdateResources(this.backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum();

            var max = this.spectrum.Max();

            // Scales the whole spectrum so its peak becomes 0.5; e.g. a max of 1.5 gives k = 3.
            // The scaled values are stored, so the next tick decays from them.
            if (max > 0.5)
            {
                var k = max / 0.5;

                for (int i = 0; i < this.spectrum.Length; i++)
                {
                    this.spectrum[i] /= k;
                }
            }

            this.colorRotator.ComputeColor();

            await UI.RunAsync(Draw);
        }

        /// <summary>
        /// Produces a peak-hold spectrum. Each bin decays by the damping factor and then rises to
        /// the new windowed FFT magnitude if that is larger.
        /// </summary>
        private void PopulateSpectrum()
        {
            var samples = ReadResampledSamples(256, 32000);

            // With no audio the spectrum is left unchanged, so bins neither decay nor update on
            // that tick.
            if (samples == null || samples.Length == 0)
            {
                return;
            }

            var fft = this.FFT.fft(samples);

            var damping = Settings.Current.IsCustomDampingRatio ?
                Settings.Current.DampingRatio :
                0.8;

            // Makes up for frames that were not drawn by compounding the decay; with damping 0.8
            // and 2 skipped frames it becomes 0.8³ = 0.512.
            if (SkippedFrames > 0)
            {
                damping = Math.Pow(damping, SkippedFrames + 1);
            }

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Bins at or below 0.1 snap to zero instead of decaying forever, and larger ones
                // are multiplied by the damping factor.
                this.spectrum[i] = spectrum[i] > 0.1 ? (spectrum[i] * damping) : 0.0;

                // Only the first 128 of the 256 FFT outputs are read; each is weighted by the
                // matching Hamming-table entry before its magnitude is taken.
                var fftValue = (fft[i] * (System.Numerics.Complex)FFT.HammingTable[i]).Magnitude;

                if (spectrum[i] < fftValue)
                {
                    spectrum[i] = fftValue;
                }
            }
        }

        private void InitColors()
        {
            // Palette of 16 colors handed to the rotator; it is cycled when the user has not
            // chosen a fixed color.
            var colors = new[] 
            {
                new Color(0.9f, 0.2f, 0.2f),
                new Color(0.9f, 0.4f, 0.2f),
                new Color(0.9f, 0.2f, 0.4f),
                new Color(0.9f, 0.4f, 0.4f),
                new Color(0.2f, 0.9f, 0.2f),
                new Color(0.4f, 0.9f, 0.2f),
                new Color(0.2f, 0.9f, 0.4f),
                new Color(0.4f, 0.9f, 0.4f),
                new Color(0.2f, 0.2f, 0.9f),
                new Color(0.4f, 0.2f, 0.9f),
                new Color(0.2f, 0.4f, 1.2f),
                new Color(0.4f, 0.4f, 0.9f),
                new Color(0.9f, 0.9f, 0.4f),
                new Color(0.9f, 0.4f, 0.9f),
                new Color(0.4f, 0.9f, 0.9f),
                new Color(0.9f, 0.9f, 0.9f)
            };

            var changeColorPeriod = parameters.ChangeColorPeriod.TotalSeconds;

            this.colorRotator = new ColorRotatorDX(
                parameters.UserColor,
                parameters.IsColorUserDefined,
                changeColorPeriod,
                colors);
        }

        /// <summary>
        /// Sets a dim ambient term and a white light shining mostly along +Z, which is away from
        /// the camera at z = -2. The material's diffuse color is filled in per frame by
        /// RenderCubes.
        /// </summary>
        private void InitMaterial()
        {
            this.light.Ambient = new Color4(0.2f, 0.2f, 0.2f, 1.0f);
            this.light.Diffuse = Color.White;
            this.light.Specular = Color.White;
            this.light.Direction = new Vector3(0.25f, 0.25f, 1.0f);

            this.material.Ambient = new Color4(0.25f, 0.25f, 0.25f, 1.0f);
            this.material.Specular = new Color4(0.09f, 0.07f, 0.05f, 10.0f);
        }

        private void InitCamera()
        {
            // The camera sits 2 units in front of the origin and looks at the center of the cube
            // grid.
            camera = new Camera()
            {
                Position = new Vector3(0.0f, 0.0f, -2.0f),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };

            camera.Calculate();
        }

        private void ClearDeviceResources()
        {
            this.texturePack.Dispose();

            Utilities.Dispose(ref defaultBlendState);
            Utilities.Dispose(ref addBlendState);

            textureShader.Dispose();
            shader.Dispose();
            scatterShader.Dispose();
            cubeMesh.Dispose();
            rectMesh.Dispose();
        }

        private void InitDeviceResources()
        {
            texturePack = new TexturePack(device, 1, "Visual-resources/Cube/tex{0}.png");
            shader = new CubeShader(device);
            textureShader = new TextureShader(device);
            scatterShader = new ScatterShader(device);
            defaultBlendState = new BlendState(device, BlendStateDescription.Default());
            var blendDesc = CreateAddBlendDescription();
            addBlendState = new BlendState(device, blendDesc);

            cubeMesh = new CubeMesh(device);
            rectMesh = new RectMesh(device);
        }

        /// <summary>
        /// Additive blend that computes src·src + dest per channel, so bright source pixels add
        /// strongly and dark ones barely; e.g. a source of 0.5 adds 0.25.
        /// </summary>
        private static BlendStateDescription CreateAddBlendDescription()
        {
            var blendDesc = BlendStateDescription.Default();
            blendDesc.RenderTarget[0].BlendOperation = BlendOperation.Add;
            blendDesc.RenderTarget[0].SourceBlend = BlendOption.SourceColor;
            blendDesc.RenderTarget[0].DestinationBlend = BlendOption.One;
            blendDesc.RenderTarget[0].IsBlendEnabled = true;
            return blendDesc;
        }

        private void ClearContextResources()
        {
            Utilities.Dispose(ref depthStencilView);

            foreach (var rt in offscreen)
            {
                rt.Dispose();
            }
        }

        private void InitContextResources()
        {
            depthStencilView = DepthHelper.CreateDepthStencilView(
                device,
                SwapChain.Description,
                this.backBufferTexture.Description);

            // Uses a 45° vertical field of view with the window's aspect ratio and a depth range
            // of 0.01 to 100.
            camera.Projection = Matrix.PerspectiveFovLH(
                (float)Math.PI / 4.0f,
                this.Width / this.Height,
                0.01f,
                100.0f);

            // Offscreen targets are 1/1.2 of the window size; a 1920×1080 window gives 1600×900,
            // which reduces the cost of the glow passes.
            for (int i = 0; i < 2; i++)
            {
                offscreen[i] = new SharpRenderTarget(
                    device,
                    (int)(this.Width / 1.2),
                    (int)(this.Height / 1.2));
            }
        }

        private void Draw()
        {
            // Ticks can arrive before the device context exists or after it is gone, and in those
            // cases nothing is drawn.
            if (deviceContext == null)
            {
                return;
            }

            // The glow passes must overwrite their targets, so the default (non-blending) state is
            // set before RenderOffscreen.
            this.deviceContext.OutputMerger.SetBlendState(defaultBlendState, null);

            RenderOffscreen();

            // The offscreen passes render at a reduced size, so the viewport is set back to the
            // full window before drawing to the back buffer.
            deviceContext.Rasterizer.SetViewport(
                new Viewport(
                    0,
                    0,
                    (int)this.Width,
                    (int)this.Height));

            this.deviceContext.OutputMerger.SetTargets(
                this.depthStencilView,              
                this.renderTargetView);
            
            this.deviceContext.ClearRenderTargetView(
                this.renderTargetView,
                Color.Black);

            // The background is drawn after the clear but before the scatter pass, so the additive
            // glow lands on top of it.
            customBackground.TryDraw(this.Width, this.Height, isDark: true);

            this.deviceContext.ClearDepthStencilView(
                depthStencilView,
                DepthStencilClearFlags.Depth,
                1,
                0);

            ScatterConstants scatterInfo = new ScatterConstants();
            scatterInfo.ScreenLightPos = new Vector2(0.5f, 0.5f);
            scatterInfo.Decay = 0.99f;
            scatterInfo.Density = 0.5f;
            scatterInfo.Exposure = 0.75f;
            // The bass average is at most 0.5 after normalization, so the weight ranges from 0.05
            // to 0.55 and the scatter brightens with low frequencies.
            scatterInfo.Weight =
                0.05f + (float)spectrum.Take(spectrum.Length / 16).Average();

            deviceContext.UpdateSubresource(
                ref scatterInfo,
                scatterShader.ConstantBuffer);

            scatterShader.Apply(deviceContext);

            // Reads offscreen[0], which holds the blurred cube image left by RenderOffscreen.
            deviceContext.PixelShader.SetShaderResource(0, offscreen[0].Resource);
            rectMesh.Apply(deviceContext);
            // Switching to additive blending here adds the scatter result onto the background
            // rather than replacing it.
            deviceContext.OutputMerger.SetBlendState(addBlendState, null);

            RectMesh.Render(deviceContext);

            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

        /// <summary>
        /// Draws the cubes into offscreen[0], then runs two passes that leave the glowed image back
        /// in offscreen[0] for Draw.
        /// </summary>
        private void RenderOffscreen()
        {
            offscreen[0].Apply(deviceContext);
            offscreen[0].Clear(deviceContext, Color.Black);

            var perFrameConstants = new PerFrame()
            {
                EyePosition = camera.Position,
                Light = this.light
            };

            deviceContext.UpdateSubresource(
                ref perFrameConstants,
                this.shader.PerFrameBuffer);

            this.deviceContext.PixelShader.SetShaderResource(0, this.texturePack.Views[0]);

            float time;
            TexturePerFrame textureInfo;
            {
                var now = DateTime.Now;

                // Integer milliseconds divided by 10000, so time grows by 0.1 per second; the Y
                // rotation rate of 8 becomes 0.8 rad/s.
                time = (now.Ticks - this.startTicks) / TimeSpan.TicksPerMillisecond / 10000F;

                RenderCubes(time);

                // Process the texture for glow effect.
                textureInfo = new TexturePerFrame()
                {
                    ScreenSize = new Vector2(offscreen[0].Width, offscreen[0].Height),
                    Exposure = 1.8f + (float)spectrum.Take(spectrum.Length / 16).Average() * 8f
                };

                deviceContext.UpdateSubresource(
                    ref textureInfo,
                    textureShader.PerFrameBuffer);

                // Pass 0 applies the texture shader and writes offscreen[0] into offscreen[1].
                // Pass 1 applies the vertical blur and writes offscreen[1] back into offscreen[0].
                // Each target is cleared before it is written, and never while it is being read.
                for (int i = 0; i < 2; i++)
                {
                    if (i % 2 == 0)
                    {
                        textureShader.Apply(deviceContext);
                    }
                    else
                    {
                        textureShader.ApplyVerticalBlur(deviceContext);
                    }

                    offscreen[1 - i].Apply(deviceContext);
                    offscreen[1 - i].Clear(deviceContext, Color.Black);

                    deviceContext.PixelShader.SetShaderResource(0, offscreen[i].Resource);
                    rectMesh.Apply(deviceContext);
                    RectMesh.Render(deviceContext);
                }
            }
        }

        /// <summary>
        /// Draws 125 cubes, each sized by one spectrum bin, inside a grid that swells with the bass
        /// level and tumbles about three axes.
        /// </summary>
        private void RenderCubes(float time)
        {
            material.Diffuse = colorRotator.Color;

            Matrix world =
                Matrix.RotationAxis(Vector3.UnitY, time * 8) *
                Matrix.RotationAxis(Vector3.UnitX, time * 5) *
                Matrix.RotationAxis(Vector3.UnitZ, -time * 4);

            cubeMesh.Apply(deviceContext);
            shader.Apply(deviceContext);

            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    for (int z = 0; z < 5; z++)
                    {
                        // Bin index x·25 + y·5 + z maps each grid cell to a distinct bin from 0 to
                        // 124.
                        var scale = (float)this.spectrum[x * 25 + y * 5 + z];

                        float offset = (float)this.spectrum.Take(this.spectrum.Length / 16).Average() * 2f;

                        // Cube size is 0.075 plus half its bin, at most 0.325. Cells sit 0.2 apart
                        // from -0.5 to 0.3 on each axis. The whole grid then grows by up to 2×
                        // with the bass offset before the shared rotation.
                        Matrix perObjectWorld =
                            Matrix.Scaling(0.075f + scale / 2f) *
                            Matrix.Translation(x * 0.2f - 0.5f, y * 0.2f - 0.5f, z * 0.2f - 0.5f) *
                            Matrix.Scaling(1f + offset) *
                            world;

                        PerObject perObject = new PerObject()
                        {
                            Material = material,
                            World = perObjectWorld,
                            WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(perObjectWorld)),
                            WorldViewProjection = perObjectWorld * camera.ViewMatrix * camera.Projection
                        };

                        perObject.Transpose();

                        deviceContext.UpdateSubresource(
                            ref perObject,
                            shader.PerObjectBuffer);

                        CubeMesh.Render(deviceContext);
                    }
                }
            }
        }
    }
}
