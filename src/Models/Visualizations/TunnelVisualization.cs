/*
 * Renders an audio-reactive 3D tunnel with Direct3D 11. Each timer tick reduces the latest samples
 * to a 32-band peak-held spectrum, advances a frame counter and the tunnel tint, then draws on the
 * UI thread. Start builds parameters, colors and the camera before device resources, and those
 * before context resources, because the context step uploads camera matrices into the shader's
 * buffer and binds textures and the sampler. Device resources live until Stop, while the depth
 * view, viewport and projection are rebuilt on every size change. The spectrum array is handed to
 * the lamp renderer, which draws into the texture the tunnel shader samples.
 */
using Obdera.Common.DXUtils;
using Obdera.Models.Visualizations.Tunnel;
using Obdera.Views.Params;
using System;
using System.Threading.Tasks;
using Windows.UI.Core;
using Obdera.Models.DX;
using Obdera.Common;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Obdera.Models.Visualizations.Tunnel.ConstantBuffers;
using Utilities = SharpDX.Utilities;

namespace Obdera.Models.Visualizations
{
    public class TunnelVisualization : Visualization3D, IVisualization
    {
        /// <summary>
        /// Rebuilt from stored settings in Start and Resume; Resume pushes the new values into the
        /// mesh, color rotator and lamp renderer.
        /// </summary>
        private TunnelParams parameters;

        private const int spectrumLength = 32;
        /// <summary>
        /// Peak-held, decaying band levels; written by PopulateSpectrum and passed to the lamp
        /// renderer in Draw.
        /// </summary>
        private double[] spectrum;
        /// <summary>
        /// 32 bands, each averaging 4 FFT bins, so one read needs 32 * 4 * 2 = 256 samples,
        /// matching the FFT size chosen in Start.
        /// </summary>
        private const int samplesPerMag = 4;

        private Obdera.Common.FFT FFT;
        private Camera camera;
        private int counter;

        private ColorRotatorDX colorRotator;

        private TunnelShader shader;
        private DepthStencilView depthStencilView;
        private TunnelMesh tunnelMesh;
        private TexturePack texturePack;
        private SamplerState samplerState;

        private LampsRenderer lampsRenderer;
        /// <summary>
        /// Render target for the lamp renderer; lampsTextureView exposes the same texture to the
        /// tunnel pixel shader at slot 1.
        /// </summary>
        private Texture2D lampsTexture;
        private ShaderResourceView lampsTextureView;

        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Tunnel/Tunnel.png"); } }
        public bool IsPremium { get { return false; } }
        public string Name { get { return "Tunnel"; } }

        public override Type ParamsPage { get { return typeof(TunnelParamsPage); } }

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            parameters = new TunnelParams();
            spectrum = new double[spectrumLength];
            FFT = new Obdera.Common.FFT(256);
            InitColors();
            InitCamera();
            InitDeviceResources();
            InitContextResources();
            StartTimer();
        }

        public override void Stop()
        {
            ClearContextResources();
            ClearDeviceResources();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            parameters = new TunnelParams();
            // Mesh and lamp renderer are null-checked because they exist only once device
            // resources were created, while colorRotator is expected to exist from Start.
            if (tunnelMesh != null) tunnelMesh.BackwardMoving = parameters.BackwardMoving;
            colorRotator.UpdateSettings(parameters.TunnelColor, parameters.IsCustomTunnelColor, parameters.ChangeTunnelColorPeriod.TotalSeconds);
            if (lampsRenderer != null)
            {
                lampsRenderer.IsCustomLampColor = parameters.IsCustomLampColor;
                lampsRenderer.CustomLampColor = Tools.ColorFromUI(parameters.LampColor);
            }
        }

        public override void SizeChanged(float width, float height)
        {
            // The depth view is sized from the back buffer, so it is released before the base
            // resize and recreated after it, together with the viewport and aspect ratio.
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();
        }

        protected override async Task TimerTick()
        {
            // Spectrum and color are updated on the timer's thread; only drawing is marshalled to
            // the UI thread.
            PopulateSpectrum(samplesPerMag);
            counter++;
            colorRotator.ComputeColor();
            await UI.RunAsync(Draw);
        }

        private void PopulateSpectrum(int multiplier)
        {
            // With multiplier 4 this asks for 256 samples; the bands read only FFT indices 0 to
            // 127, the lower half of the result.
            var reqLength = spectrumLength * multiplier * 2;
            var samples = ReadResampledSamples(reqLength, 32000);

            // With no samples the previous spectrum is kept unchanged, without decay, for this
            // tick.
            if (ReferenceEquals(samples, null) || samples.Length == 0) return;

            var fftRes = FFT.fft(samples);

            double damping = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            // Decay is compounded over skipped frames: two skipped frames at the 0.85 default give
            // 0.85^3 ≈ 0.61.
            if (SkippedFrames > 0) damping = Math.Pow(damping, SkippedFrames + 1);

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Levels at or below 0.1 snap to zero instead of decaying forever.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damping : 0;
                double magTmp = 0;
                // Band i averages the Hamming-scaled magnitudes of FFT bins 4i to 4i+3; band 31
                // ends at bin 127.
                for (int j = 0; j < multiplier; j++)
                {
                    int index = i * multiplier + j;
                    magTmp += (fftRes[index] * FFT.HammingTable[index]).Magnitude;
                }
                magTmp /= multiplier;

                // Peak hold: a louder reading replaces the level at once, a quieter one only lets
                // it decay.
                if (spectrum[i] < magTmp) spectrum[i] = magTmp;
            }
        }

        private void InitColors()
        {
            // Sixteen-color palette handed to the rotator together with the user color, the custom
            // flag and the change period in seconds.
            SharpDX.Color[] colors = {
                                         new SharpDX.Color(1, 0, 0),
                                         new SharpDX.Color(1f, 0.5f, 0),
                                         new SharpDX.Color(1, 0, 0.5f),
                                         new SharpDX.Color(1, 0.5f, 0.5f),

                                         new SharpDX.Color(0, 1, 0),
                                         new SharpDX.Color(0.5f, 1, 0),
                                         new SharpDX.Color(0, 1, 0.5f),
                                         new SharpDX.Color(0.5f, 1, 0.5f),

                                         new SharpDX.Color(0, 0, 1),
                                         new SharpDX.Color(0.5f, 0, 1),
                                         new SharpDX.Color(0, 0.5f, 1),
                                         new SharpDX.Color(0.5f, 0.5f, 1),

                                         new SharpDX.Color(1f, 1, 0),
                                         new SharpDX.Color(1, 0, 1f),
                                         new SharpDX.Color(0, 1f, 1),
                                         new SharpDX.Color(1, 1, 1),
                                     };
            var time = parameters.ChangeTunnelColorPeriod.TotalSeconds;

            colorRotator = new ColorRotatorDX(parameters.TunnelColor, parameters.IsCustomTunnelColor, time, colors);
        }

        /// <summary>
        /// Allocates camera data
        /// </summary>
        private void InitCamera()
        {
            // The camera sits at the origin looking down +Z with Y up; Calculate must run before
            // InitContextResources reads ViewMatrix.
            camera = new Camera()
            {
                Position = Vector3.Zero,
                Target = new Vector3(0, 0, 1f),
                Up = Vector3.UnitY
            };

            camera.Calculate();
        }

        /// <summary>
        /// Deallocates device resources
        /// </summary>
        private void ClearDeviceResources()
        {
            // Utilities.Dispose also nulls the two lamp texture fields; the other fields keep
            // their disposed objects until InitDeviceResources replaces them.
            texturePack.Dispose();
            shader.Dispose();
            tunnelMesh.Dispose();
            samplerState.Dispose();
            lampsRenderer.Dispose();
            Utilities.Dispose(ref lampsTexture);
            Utilities.Dispose(ref lampsTextureView);
        }

        /// <summary>
        /// Allocates device resources
        /// </summary>
        private void InitDeviceResources()
        {
            // The texture pack's first view is bound to pixel shader slot 0 in
            // InitContextResources.
            texturePack = new TexturePack(device, 1, "Visual-resources/Tunnel/tex{0}.jpg");
            shader = new TunnelShader(device);
            tunnelMesh = new TunnelMesh(device);
            tunnelMesh.BackwardMoving = parameters.BackwardMoving;

            // Trilinear filtering with wrap addressing, so texture coordinates past 1 repeat; the
            // LOD range is left unclamped.
            var smDescription = new SamplerStateDescription()
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Wrap,
                AddressV = TextureAddressMode.Wrap,
                AddressW = TextureAddressMode.Wrap,
                MinimumLod = float.MinValue,
                MaximumLod = float.MaxValue
            };
            this.samplerState = new SamplerState(device, smDescription);

            // 512x512 texture that is both a render target for the lamp renderer and a shader
            // resource for the tunnel pass.
            lampsTexture = new Texture2D(device, new Texture2DDescription
            {
                Format = Format.B8G8R8A8_UNorm,
                Width = 512,
                Height = 512,
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
            });

            lampsTextureView = new ShaderResourceView(device, lampsTexture);

            lampsRenderer = new LampsRenderer(device, lampsTexture);
            lampsRenderer.IsCustomLampColor = parameters.IsCustomLampColor;
            lampsRenderer.CustomLampColor = Tools.ColorFromUI(parameters.LampColor);
        }

        /// <summary>
        /// Deallocates context resources
        /// </summary>
        private void ClearContextResources()
        {
            Utilities.Dispose(ref depthStencilView);
        }

        /// <summary>
        /// Allocates context resources
        /// </summary>
        private void InitContextResources()
        {
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);
            deviceContext.Rasterizer.SetViewport(new Viewport(0, 0, (int)Math.Ceiling(this.Width), (int)Math.Ceiling(this.Height), 0f, 1f));
            // 45° vertical field of view, aspect from the current size, depth range 0.01 to 1000.
            camera.Projection = Matrix.PerspectiveFovLH((float)Math.PI / 4, Width / Height, 0.01f, 1000f);
            // World is identity, so its inverse transpose is identity too and WorldViewProjection
            // reduces to view times projection; this buffer is uploaded only here, not per frame.
            var world = Matrix.Identity;
            var constantBuffer = new PerObject()
            {
                World = world,
                WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(world)),
                WorldViewProjection = world * camera.ViewMatrix * camera.Projection
            };
            // Transposed because SharpDX matrices are row-major while HLSL constant buffers
            // default to column-major.
            constantBuffer.Transpose();

            deviceContext.UpdateSubresource(ref constantBuffer, shader.PerObjectBuffer);
            // Textures, sampler and shader are bound once here; Draw does not rebind them.
            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);
            deviceContext.PixelShader.SetShaderResource(1, lampsTextureView);
            deviceContext.PixelShader.SetSampler(0, samplerState);
            shader.Apply(deviceContext);
        }

        private void Draw()
        {
            if (ReferenceEquals(deviceContext, null)) return;

            // Targets are set every frame before both the color and depth buffers are cleared.
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);

            var perFrame = new PerFrame()
            {
                Time = (float)counter / ((float)timerInterval * 2),
                Tone = colorRotator.Color.ToVector3()
            };

            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);

            // Lamps are drawn from the current spectrum before the tunnel is rendered.
            lampsRenderer.Draw(spectrum);
            tunnelMesh.Update(counter);
            tunnelMesh.Apply(deviceContext);
            TunnelMesh.Render(deviceContext);

            // Sync interval 0 presents without waiting for vertical blank.
            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

    }
}
