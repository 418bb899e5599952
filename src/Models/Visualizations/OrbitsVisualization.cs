/*
 * Renders eight spheres whose material and glow follow an eight-band spectrum computed from
 * sampled input: one sphere sits at the mesh center and seven move around it. Start builds the
 * spectrum, camera, light and GPU resources and then starts the base timer. Each TimerTick updates
 * the spectrum and orbit angle, rewrites the sphere vertices and runs Draw through UI.RunAsync.
 * Draw renders the spheres into a half-size target and blurs it in two ping-pong passes. It then
 * draws the spheres onto the back buffer and adds the blurred image through a scatter shader.
 */
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Orbits;
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Core;
using SharpDX;
using SharpDX.Direct3D11;
using Obdera.Models.Visualizations.Cube;
using Obdera.Models.Visualizations.Cube.ConstantBuffers;
using Obdera.Models.Visualizations.Cube.ShaderResources;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;

namespace Obdera.Models.Visualizations
{
    public class OrbitsVisualization : Visualization3D, IVisualization
    {
        /// <summary>
        /// There is one band per sphere, and UpdateRenderMesh indexes spectrum, spherePositions and
        /// sphereColors with the same i, so all three must have this length.
        /// </summary>
        private const int spectrumLength = 8;
        private double[] spectrum;

        /// <summary>
        /// This is the number of FFT bins averaged per band and also the multiplier TimerTick
        /// passes in, so 16 × 16 = 256 samples are read, matching the 256-point FFT.
        /// </summary>
        private const int samplesPerMag = 16;
        private FFT FFT;

        /// <summary>
        /// The orbit phase in radians; TimerTick adds angle_delta per elapsed second of wall-clock
        /// time, so it grows by about 1 radian per second at any frame rate.
        /// </summary>
        private double angle;
        private const float angle_delta = 1.0f;
        private DateTime lastUpdateTime;

        private const int sphere_vertical = 15;
        private const int sphere_horizontal = 20;

        private Vector3[] spherePositions;
        private SharpDX.Color[] sphereColors;

        private RenderMesh renderMesh;

        private DirectionalLight light;
        private Camera camera;

        private OrbitsShader shader;
        private TexturePack texturePack;
        
        private Viewport viewport;

        private DepthStencilView depthStencilView;
        private TextureShader textureShader;
        private ScatterShader scatterShader;

        private RectMesh rectMesh;

        private BlendState defaultBlendState;
        private BlendState addBlendState;
        /// <summary>
        /// The two half-resolution glow targets are used as a ping-pong pair, and the final blurred
        /// result ends up in index 0.
        /// </summary>
        private SharpRenderTarget[] offscreen;

        private CustomBackgroundDX customBackground;

        #region IVisualization

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Orbits/Orbits.png"); }
        }

        public bool IsPremium
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Orbits"; }
        }

        #endregion

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            this.spectrum = new double[spectrumLength];
            this.FFT = new FFT(256);
            this.offscreen = new SharpRenderTarget[2];

            // Sphere 0 stays at the mesh origin because UpdateSpherePositions writes only indices
            // 1 to 7.
            this.spherePositions = new Vector3[spectrumLength];
            this.spherePositions[0] = Vector3.Zero;

            this.light = InitLight();
            // The camera must exist before InitContextResources assigns its projection, and
            // spherePositions must be allocated before InitDeviceResources sizes the mesh from it.
            InitCamera();
            InitSphereColors();

            InitDeviceResources();
            InitContextResources();

            customBackground = new CustomBackgroundDX(this.device, this.backBufferTexture);
            
            this.lastUpdateTime = DateTime.Now;
            base.StartTimer();
        }

        public override void Stop()
        {
            this.customBackground.Dispose();

            ClearContextResources();
            ClearDeviceResources();

            base.Stop();
        }

        public override void SizeChanged(float width, float height)
        {
            ClearContextResources();

            base.SizeChanged(width, height);

            InitContextResources();
            this.customBackground.UpdateResources(this.backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            double max = spectrum.Max();
            // This caps the loudest band at 0.3 by scaling all bands together: a maximum of 0.6
            // gives k = 2 and halves every band, which keeps the relative levels.
            if (max > 0.3)
            {
                var k = max / 0.3;
                for (int i = 0; i < spectrum.Length; i++)
                    spectrum[i] /= k;
            }

            var timeDelta = DateTime.Now - lastUpdateTime;

            float frameTime = (float)timeDelta.TotalSeconds;
            lastUpdateTime = DateTime.Now;

            // A 50 ms gap between ticks adds 1.0 × 0.05 = 0.05 radians.
            angle += angle_delta * frameTime;

            UpdateRenderMesh();
            await UI.RunAsync(Draw);
        }

        /// <summary>
        /// Builds a peak-hold spectrum in which each band decays by the damping factor, or drops to
        /// zero once it is at or below 0.1, and jumps up whenever the new value is larger. With no
        /// samples the method returns before any decay, so the bands keep their last values.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            int targetSampleSize = samplesPerMag * multiplier;
            var wave = ReadResampledSamples(targetSampleSize, 32000);

            if (wave == null || wave.Length == 0)
                return;

            var fftResult = FFT.fft(wave);

            double damping = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            // The damping is raised to the number of skipped frames plus one so missed ticks still
            // decay: 0.85 with two skipped frames becomes 0.85³ ≈ 0.614.
            if (SkippedFrames > 0)
                damping = Math.Pow(damping, SkippedFrames + 1);

            for (int i = 0; i < spectrum.Length; i++)
            {
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * damping : 0.0;

                double val = 0.0;
                for (int k = 0; k < multiplier; k++)
                {
                    // Band i averages bins i·multiplier through i·multiplier + multiplier − 1,
                    // each multiplied by its Hamming table entry; with a multiplier of 16 the
                    // eight bands cover bins 0 to 127.
                    int position = i * multiplier + k;
                    val += (fftResult[position] * FFT.HammingTable[position]).Magnitude;
                }

                val = val / multiplier;
                if (i == 0)
                    val *= 2;

                if (spectrum[i] < val)
                    spectrum[i] = val;
            }
        }

        private void InitCamera()
        {
            this.camera = new Camera()
            {
                Position = new Vector3(0f, 0f, -7.5f),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };

            this.camera.Calculate();
        }

        private static DirectionalLight InitLight()
        {
            return new DirectionalLight()
            {
                Ambient = new Color4(1, 1, 1, 1),
                Diffuse = new Color4(1, 1, 1, 1),
                Direction = Vector3.Normalize(new Vector3(0.5f, -1.5f, 0.5f)),
            };
        }

        private void InitSphereColors()
        {
            this.sphereColors = new SharpDX.Color[]
            {
                new SharpDX.Color(0.3f / 0.6f, 0.0f, 0.0f),
                new SharpDX.Color(0.0f, 0.4f / 1.6f, 0.0f),
                new SharpDX.Color(0.0f, 0.0f, 0.5f),
                new SharpDX.Color(0.4f, 0.4f, 0.0f), 
                new SharpDX.Color(0.3f, 0.0f, 0.5f), 
                new SharpDX.Color(0.0f, 0.5f, 0.5f), 
                new SharpDX.Color(0.5f, 0.25f, 0.0f), 
                new SharpDX.Color(0.1f, 0.1f, 0.1f), 
            };
        }
       
        private void ClearDeviceResources()
        {
            this.renderMesh?.Dispose();
            this.shader?.Dispose();
            this.texturePack?.Dispose();
            this.defaultBlendState?.Dispose();
            this.addBlendState?.Dispose();
            this.textureShader?.Dispose();
            this.scatterShader?.Dispose();
            this.rectMesh?.Dispose();
        }

        private void InitDeviceResources()
        {
            shader = new OrbitsShader(device);
            texturePack = new TexturePack(this.device, 1, "Visual-resources/Orbits/tex{0}.jpg");
            InitRenderMesh();

            textureShader = new TextureShader(device);
            scatterShader = new ScatterShader(device);

            defaultBlendState = new BlendState(device, BlendStateDescription.Default());
            var blendDesc = CreateAddBlendDescription();
            addBlendState = new BlendState(device, blendDesc);

            rectMesh = new RectMesh(device);
        }

        /// <summary>
        /// Additive blending on render target 0 gives source × source color plus the existing
        /// pixel, so the scatter pass can only brighten the scene.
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

        /// <summary>
        /// Builds placeholder spheres at the origin in black only to size the vertex and index
        /// buffers. The indices are appended unchanged, and the running vertex count is passed as
        /// the last argument.
        /// </summary>
        private void InitRenderMesh()
        {
            List<Vertex> vertices = new List<Vertex>();
            List<int> indicies = new List<int>();
            for (int i = 0; i < spherePositions.Length; i++)
            {
                var sphere = new Models.Visualizations.Orbits.SphereMesh(
                    sphere_vertical, sphere_horizontal, Vector3.Zero, 0.0f, 0.0f, Color.Black, Color.Black, 1f, vertices.Count);

                vertices.AddRange(sphere.Vertices);
                indicies.AddRange(sphere.Indices);
            }

            renderMesh = new RenderMesh(device, vertices.ToArray(), indicies.ToArray());
        }

        /// <summary>
        /// Only the vertices are regenerated each tick; the index buffer from InitRenderMesh is
        /// reused, which relies on CreateVertices getting the same ring and segment counts in the
        /// same sphere order.
        /// </summary>
        private void UpdateRenderMesh()
        {
            List<Vertex> vertices = new List<Vertex>();
            UpdateSpherePositions();

            for (int i = 0; i < this.spherePositions.Length; i++)
            {
                // Louder bands get lower roughness and higher reflectance: a level of 0.1 gives
                // roughness 0.6 and reflectance 2.0, and a level of 0.3 gives 0.2 and 4.0.
                float roughness = (1.0f - Math.Min(0.8f, (float)spectrum[i] * 4));
                SharpDX.Color diffuse = sphereColors[i];
                SharpDX.Color ambient = sphereColors[i] * 0.18f;
                float reflectance = 1.0f + (float)spectrum[i] * 10.0f;

                var mesh = Models.Visualizations.Orbits.SphereMesh.CreateVertices(
                    sphere_vertical, sphere_horizontal, 
                    this.spherePositions[i], i == 0 ? 1.0f : 0.8f, roughness,
                    diffuse, ambient, reflectance);
                vertices.AddRange(mesh);
            }

            vertices.CopyTo(this.renderMesh.Vertices);
        }

        /// <summary>
        /// Spheres 1 to 4 move on radius-3 circles in XZ with a vertical wobble of amplitude 1 at
        /// twice the orbit rate. The pairs 1–2 and 3–4 are tilted +45° and −45° about Z, and sphere
        /// 3 runs the opposite way to sphere 1. Spheres 5 and 6 use radius 5 without tilt.
        /// </summary>
        private void UpdateSpherePositions()
        {
            float scale = 3f;
            spherePositions[1] = Vector3.Transform(new Vector3((float)Math.Cos(angle) * scale, (float)Math.Sin(angle * 2) * scale / 3f,  (float)Math.Sin(angle) * scale), SharpDX.Matrix3x3.RotationZ((float)Math.PI / 4f));
            spherePositions[2] = Vector3.Transform(new Vector3((float)Math.Cos(angle + Math.PI) * scale, (float)Math.Cos(angle * 2) * scale / 3f, (float)Math.Sin(angle + Math.PI) * scale), SharpDX.Matrix3x3.RotationZ((float)Math.PI / 4f));
            spherePositions[3] = Vector3.Transform(new Vector3((float)Math.Sin(angle + 0.125 * Math.PI) * scale, (float)Math.Cos(angle * 2) * scale / 3f, (float)Math.Cos(angle + 0.125 * Math.PI) * scale), SharpDX.Matrix3x3.RotationZ(-(float)Math.PI / 4f));
            spherePositions[4] = Vector3.Transform(new Vector3((float)Math.Sin(angle + Math.PI + 0.125 * Math.PI) * scale, (float)Math.Sin(angle * 2) * scale / 3f, (float)Math.Cos(angle + Math.PI + 0.125 * Math.PI) * scale), SharpDX.Matrix3x3.RotationZ(-(float)Math.PI / 4f));

            scale = 5f;
            spherePositions[5] = new Vector3((float)Math.Cos(angle) * scale, (float)Math.Sin(angle * 2) * scale / 3f, (float)Math.Sin(angle) * scale);
            spherePositions[6] = new Vector3((float)Math.Cos(angle + Math.PI) * scale, (float)Math.Cos(angle * 2) * scale / 3f, (float)Math.Sin(angle + Math.PI) * scale);
            spherePositions[7] = new Vector3((float)Math.Cos(angle * 2) * scale, (float)Math.Cos(angle) * scale / 2f, (float)Math.Sin(angle));
        }

        private void ClearContextResources()
        {
            this.depthStencilView?.Dispose();
            foreach (var buffer in offscreen)
                buffer?.Dispose();
        }

        private void InitContextResources()
        {
            // This is a 60° field of view at the current aspect ratio, so 1600 × 900 gives about
            // 1.78.
            this.camera.Projection = Matrix.PerspectiveFovLH(MathUtil.Pi / 3, Width / Height, 0.01f, 1000f);

            this.depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, this.backBufferTexture.Description);

            for (int i = 0; i < 2; i++)
            {
                // The glow targets are half size, so a 1920 × 1080 output gets 960 × 540 buffers,
                // and the cast truncates any fraction.
                offscreen[i] = new SharpRenderTarget(device, (int)(Width / 2), (int)(Height / 2));
            }

            this.viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));
        }

        private void Draw()
        {
            if (deviceContext == null)
                return;

            // The blend state is reset on every frame because the end of the previous Draw leaves
            // the additive blend state bound.
            deviceContext.OutputMerger.SetBlendState(defaultBlendState);

            UpdateSpheresPerFrame();

            RenderOffscreen();

            deviceContext.Rasterizer.SetViewport(viewport);

            deviceContext.OutputMerger.SetTargets(this.depthStencilView, this.renderTargetView);

            if (this.customBackground.IsActive)
                this.customBackground.Draw(Width, Height, true);
            else
                deviceContext.ClearRenderTargetView(this.renderTargetView, SharpDX.Color.Black);

            deviceContext.ClearDepthStencilView(this.depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);

            RenderSpheres();

            // The scatter weight follows the lowest band: a level of 0.1 gives 0.05 + 0.05 = 0.1,
            // and since levels are capped at 0.3 the weight stays at or below 0.2.
            var sunScatter = new ScatterConstants
            {
                ScreenLightPos = new Vector2(0.5f, 0.5f),
                Decay = 0.99f,
                Density = 0.9f,
                Exposure = 0.75f,
                Weight = Math.Min(0.25f, 0.05f + (float)spectrum[0] / 2f)
            };
            deviceContext.UpdateSubresource(ref sunScatter, scatterShader.ConstantBuffer);
            scatterShader.Apply(deviceContext);
            deviceContext.PixelShader.SetShaderResource(0, offscreen[0].Resource);
            rectMesh.Apply(deviceContext);
            deviceContext.OutputMerger.SetBlendState(addBlendState);
            RectMesh.Render(deviceContext);

            base.TryPresent(0, SharpDX.DXGI.PresentFlags.None, new SharpDX.DXGI.PresentParameters());
        }

        /// <summary>
        /// Spins the whole mesh about Y at a sixth of the orbit angle and then moves it along
        /// (2·cos(a/2), sin(a/2), 0), so all eight spheres drift together, center one included.
        /// </summary>
        private void UpdateSpheresPerFrame()
        {
            Matrix world0 = Matrix.RotationY(((float)angle / 6));
            world0 *= Matrix.Translation(new Vector3((float)Math.Cos(angle / 2) * 2.0f, (float)Math.Sin(angle / 2), 0));

            var perFrame = new PerFrame
            {
                WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(world0)),
                WorldViewProjection = world0 * this.camera.ViewMatrix * this.camera.Projection,
                Light = this.light,
            };
            perFrame.Transpose();

            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);
        }

        /// <summary>
        /// Renders the spheres into offscreen[0] and then runs two full-screen passes. The first
        /// reads offscreen[0] with Apply and writes offscreen[1]. The second reads offscreen[1]
        /// with the vertical blur and writes back into offscreen[0], which Draw hands to the
        /// scatter shader.
        /// </summary>
        private void RenderOffscreen()
        {
            offscreen[0].Apply(deviceContext);
            offscreen[0].Clear(deviceContext, Color.Black);

            RenderSpheres();

            // The exposure rises with the lowest band, from 1.8 at level 0 to 3.0 at the 0.3 cap.
            var texturePerFrame = new Obdera.Models.Visualizations.Cube.ConstantBuffers.TexturePerFrame
            {
                ScreenSize = new Vector2(offscreen[0].Width, offscreen[0].Height),
                Exposure = 1.8f + (float)spectrum[0] * 4f,
            };

            deviceContext.UpdateSubresource(ref texturePerFrame, textureShader.PerFrameBuffer);

            for (int i = 0; i < 2; i++)
            {
                if (i == 0)
                    textureShader.Apply(deviceContext);
                else
                    textureShader.ApplyVerticalBlur(deviceContext);

                // Each pass writes to a different target than the one it reads, because Direct3D
                // 11 cannot bind a texture as both render target and shader input.
                offscreen[1 - i].Apply(deviceContext);
                offscreen[1 - i].Clear(deviceContext, Color.Black);

                deviceContext.PixelShader.SetShaderResource(0, offscreen[i].Resource);
                rectMesh.Apply(deviceContext);
                RectMesh.Render(deviceContext);
            }
        }

        private void RenderSpheres()
        {
            renderMesh.Apply(deviceContext);

            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);

            shader.Apply(deviceContext);

            renderMesh.Render(deviceContext);
        }
    }
}
