/*
 * Renders an audio-reactive blob of five metaballs with Direct3D 11 over a custom background.
 * Start builds the colors, camera, metaballs, light and material first. It then builds the shader
 * and vertex buffer, which need the metaball mesh, then the size-dependent state, which uses the
 * shader, camera and light, and starts the timer last. Each tick folds the FFT of fresh audio into
 * an eight-band peak-hold spectrum, moves the balls and sets their radii from it, and recomputes
 * the mesh. It then advances rotation and color and awaits Draw, which uploads the mesh and draws
 * it.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Blob;
using Obdera.Models.Visualizations.Blob.ConstantBuffers;
using Obdera.Views.Params;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Vector3 = SharpDX.Vector3;
using Utilities = SharpDX.Utilities;

namespace Obdera.Models.Visualizations
{
    public class BlobVisualization : Visualization3D, IVisualization
    {
        private BlobParams parameters;

        /// <summary>
        /// Number of bands kept in spectrum. Only the first five set radii, one per metaball, but
        /// all eight count toward the maximum that scales them.
        /// </summary>
        private const int spectrumLength = 8;
        private double[] spectrum;

        /// <summary>
        /// FFT bins averaged per band, also passed as the multiplier. So 16 × 16 = 256 samples are
        /// read, matching the FFT size of 256, and the eight bands use bins 0 through 127.
        /// </summary>
        private const int samplesPerMag = 16;

        private FFT FFT;

        private BlobShader shader;
        private DepthStencilView depthStencilView;
        private Camera camera;
        private Matrix worldMatrix;

        private DirectionalLight light;
        private Material material;

        private Buffer vertexBuffer;
        private ColorRotatorDX colorRotator;
        private MetaballRenderer metaballRenderer;
        /// <summary>
        /// Tick count that drives the metaball paths; it only grows.
        /// </summary>
        private long counter;

        /// <summary>
        /// Accumulated rotation angle in radians, negated when the world matrix is built.
        /// </summary>
        private float rotationZ;
        private CustomBackgroundDX customBackground;

        public System.Uri IconPath { get { return new System.Uri("ms-appx:///Visual-resources/Blob/Blob.png"); } }
        public bool IsPremium { get { return true; } }
        public string Name { get { return "Blob"; } }

        public override System.Type ParamsPage
        {
            get { return typeof(BlobParamsPage); }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            this.parameters = new BlobParams();
            this.spectrum = new double[spectrumLength];
            this.FFT = new FFT(256);
            this.InitColors();
            this.InitCamera();
            this.InitMetaballs();
            this.InitMaterial();
            this.InitDeviceResources();
            this.InitContextResources();

            // Uses backBufferTexture, so it is created after base.Start and after the context
            // resources.
            this.customBackground = new CustomBackgroundDX(this.device, this.backBufferTexture);

            // Started last, so no tick runs before every resource above exists.
            this.StartTimer();
        }

        public override void Stop()
        {
            this.customBackground.Dispose();
            this.ClearContextResources();
            this.ClearDeviceResources();
            base.Stop();
        }

        public override void Resume()
        {
            base.Resume();
            // A fresh BlobParams is built, and its color settings are pushed into the existing
            // rotator rather than replacing it.
            this.parameters = new BlobParams();
            this.colorRotator.UpdateSettings(this.parameters.UserColor, this.parameters.IsColorUserDefined, this.parameters.ChangeColorPeriod.TotalSeconds);
        }

        public override void SizeChanged(float width, float height)
        {
            // The depth view is sized from the current back buffer, so it is released before the
            // base class resizes. It is then rebuilt, together with the viewport and projection,
            // for the new size.
            this.ClearContextResources();
            base.SizeChanged(width, height);
            this.InitContextResources();
            this.customBackground.UpdateResources(this.backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            // Passing samplesPerMag makes the read 256 samples long; see samplesPerMag.
            this.PopulateSpectrum(samplesPerMag);
            this.UpdateMetaballs();
            this.metaballRenderer.Compute();

            // A quarter degree per tick, about 15.6 degrees per second when ticks keep the 16 ms
            // period.
            this.rotationZ += (float)(MathUtil.TwoPi / 360.0 / 4.0);

            this.worldMatrix = Matrix.RotationZ(-this.rotationZ);
            this.colorRotator.ComputeColor();

            // The tick completes only when Draw has run, so the base loop never starts the next
            // tick mid-draw.
            await UI.RunAsync(this.Draw);
        }

        private void InitColors()
        {
            var colors = new Color[]
                             {
                                 SharpDX.Color.Aqua, SharpDX.Color.Red, SharpDX.Color.White, SharpDX.Color.LightYellow, SharpDX.Color.Yellow, SharpDX.Color.Aquamarine,
                                 SharpDX.Color.CornflowerBlue, SharpDX.Color.PaleVioletRed, SharpDX.Color.Orange, SharpDX.Color.Red, SharpDX.Color.LightGreen,
                                 SharpDX.Color.DeepPink, SharpDX.Color.SkyBlue, SharpDX.Color.Violet, SharpDX.Color.ForestGreen, SharpDX.Color.DeepSkyBlue, SharpDX.Color.Cyan
                             };

            double changeColorPeriodSeconds = this.parameters.ChangeColorPeriod.TotalSeconds;

            this.colorRotator = new ColorRotatorDX(
                                                   this.parameters.UserColor,
                                                   this.parameters.IsColorUserDefined,
                                                   changeColorPeriodSeconds,
                                                   colors);
        }

        private void InitCamera()
        {
            this.camera = new Camera
            {
                Position = new Vector3(0f, -0.25f, -2.5f),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };

            this.camera.Calculate();
        }

        private void InitMetaballs()
        {
            // The elements start as default values and are written in place through the array
            // index. This relies on Metaball being a value type, since reference elements would
            // start null.
            this.metaballRenderer = new MetaballRenderer(22);
            this.metaballRenderer.Metaballs = new Metaball[5];
            this.metaballRenderer.Metaballs[0].Center = new System.Numerics.Vector3(0f, 0f, 0f);
            this.metaballRenderer.Metaballs[1].Center = new System.Numerics.Vector3(0.5f, 0f, 0f);
            this.metaballRenderer.Metaballs[2].Center = new System.Numerics.Vector3(0f, 0.5f, 0f);
            this.metaballRenderer.Metaballs[3].Center = new System.Numerics.Vector3(0f, -0.5f, 0f);
            this.metaballRenderer.Metaballs[4].Center = new System.Numerics.Vector3(0f, 0f, 0.5f);
        }


        private void InitMaterial()
        {
            this.light.Ambient = new Color4(0.2f, 0.2f, 0.2f, 1.0f);
            this.light.Diffuse = Color.White;
            this.light.Specular = Color.White;
            this.light.Direction = new Vector3(0.25f, 0.25f, 1f);

            this.material.Ambient = new Color4(0.1f, 0.1f, 0.1f, 1.0f);
            // Specular tint; the fourth component is passed to the shader as given.
            this.material.Specular = new Color4(0.9f, 0.5f, 0.2f, 10.0f);
        }

        private void ClearDeviceResources()
        {
            this.shader.Dispose();
            Utilities.Dispose(ref this.vertexBuffer);
        }

        private void InitDeviceResources()
        {
            this.shader = new BlobShader(this.device);

            // Dynamic with CPU write so Draw can refill it every frame. It is sized for the whole
            // Vertices array, while each frame writes and draws only VertexCount of them.
            BufferDescription vertexBufferDescription = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = Vertex.Stride * this.metaballRenderer.Vertices.Length
            };

            this.vertexBuffer = Buffer.Create(this.device, this.metaballRenderer.Vertices, vertexBufferDescription);
        }

        private void ClearContextResources()
        {
            Utilities.Dispose(ref this.depthStencilView);
        }

        private void InitContextResources()
        {
            // Binds the shader on every rebuild, so a resize leaves it in place.
            this.shader.Apply(this.deviceContext);

            this.depthStencilView = DepthHelper.CreateDepthStencilView(this.device, this.SwapChain.Description, this.backBufferTexture.Description);

            this.deviceContext.Rasterizer.SetViewport(0, 0, (int)this.Width, (int)this.Height);

            // 45-degree vertical field of view, with the aspect taken from the current size, for
            // example 1920 / 1080 ≈ 1.78.
            this.camera.Projection = Matrix.PerspectiveFovLH(MathUtil.Pi / 4.0f, this.Width / this.Height, 0.01f, 100.0f);

            // Uploaded only here, since the camera and light never change after Start.
            PerFrame perFrame = default(PerFrame);
            perFrame.EyePosition = this.camera.Position;
            perFrame.Light = this.light;

            this.deviceContext.UpdateSubresource(ref perFrame, this.shader.PerFrameBuffer);

            this.deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            // Stride is the byte size of one Vertex; slot 0, offset 0.
            VertexBufferBinding vertexBufferBinding = new VertexBufferBinding(this.vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            this.deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
        }

        private void UpdateMetaballs()
        {
            this.counter++;
            // Each ball moves on two axes by summing two sinusoids of the tick counter. A divisor
            // of 40 repeats about every 251 ticks, 50 about every 314 and 60 about every 377. The
            // 0.2 offsets shift Z paths toward +Z.
            this.metaballRenderer.Metaballs[0].Center.X = (float)(-0.4f * Math.Cos(this.counter / 50f) - 0.1f * Math.Sin(this.counter / 60f));
            this.metaballRenderer.Metaballs[0].Center.Z = (float)(0.2 + 0.4f * Math.Sin(this.counter / 50f) - 0.1f * Math.Sin(this.counter / 40f));
            this.metaballRenderer.Metaballs[1].Center.X = (float)(0.4f * Math.Sin(this.counter / 40f) - 0.15f * Math.Cos(this.counter / 60f));
            this.metaballRenderer.Metaballs[1].Center.Y = (float)(0.45f * Math.Cos(this.counter / 40f) - 0.1f * Math.Cos(this.counter / 60f));
            this.metaballRenderer.Metaballs[2].Center.Y = (float)(0.4f * Math.Sin(this.counter / 40f) - 0.15f * Math.Cos(this.counter / 60f));
            this.metaballRenderer.Metaballs[2].Center.Z = (float)(0.2 + 0.45f * Math.Cos(this.counter / 40f) - 0.1f * Math.Cos(this.counter / 60f));
            this.metaballRenderer.Metaballs[3].Center.Z = (float)(0.2 + 0.4f * Math.Sin(this.counter / 40f) + 0.15f * Math.Cos(this.counter / 60f));
            this.metaballRenderer.Metaballs[3].Center.X = (float)(0.45f * Math.Cos(this.counter / 40f) + 0.1f * Math.Cos(this.counter / 60f));
            this.metaballRenderer.Metaballs[4].Center.Y = (float)(0.4f * Math.Cos(this.counter / 40f) - 0.15f * Math.Sin(this.counter / 60f));
            this.metaballRenderer.Metaballs[4].Center.X = (float)(0.45f * Math.Sin(this.counter / 40f) - 0.1f * Math.Sin(this.counter / 60f));
            
            // Scales the bands down so the loudest is at most 0.05; the spectrum array itself
            // keeps the unscaled value for the next tick's damping.
            var max = this.spectrum.Max();
            var divider = 1.0;
            if (max > 0.05)
            {
                divider = max / 0.05;
            }

            for (int i = 0; i < this.metaballRenderer.Metaballs.Length; i++)
            {
                // With a loudest band of 0.2 the divider is 4, so a band at 0.1 adds 0.025 for a
                // radius of 0.15. Radii stay between 0.125 and 0.175.
                this.metaballRenderer.Metaballs[i].Radius = 0.125f + (float)(this.spectrum[i] / divider);
            }
        }

        private void PopulateSpectrum(int multiplier)
        {
            var samples = samplesPerMag * multiplier;
            var input = this.ReadResampledSamples(samples, 32000);
            // With no audio the spectrum is left untouched, so it neither decays nor rises this
            // tick.
            if (input is null || input.Length == 0)
            {
                return;
            }

            var f = this.FFT.fft(input);

            // Default 0.85 per tick. When frames were skipped it compounds: two skipped give 0.85³
            // ≈ 0.614, so decay keeps pace with real time.
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (this.SkippedFrames > 0)
            {
                dampingRatio = Math.Pow(dampingRatio, this.SkippedFrames + 1);
            }

            for (int i = 0; i < this.spectrum.Length; i++)
            {
                // A band at or below 0.1 drops straight to 0 instead of decaying.
                this.spectrum[i] = this.spectrum[i] > 0.1 ? this.spectrum[i] * dampingRatio : 0;

                double total = 0;
                for (int j = 0; j < multiplier; j++)
                {
                    var index = i * multiplier + j;

                    // Each bin is weighted by the Hamming table entry at the same index, and its
                    // magnitude is summed over the band's 16 bins.
                    total += (f[index] * this.FFT.HammingTable[index]).Magnitude;
                }

                total /= multiplier;
                // Peak hold: the band keeps the larger of its decayed value and the new average.
                if (this.spectrum[i] < total)
                {
                    this.spectrum[i] = total;
                }
            }
        }

        private void Draw()
        {
            if (this.deviceContext is null)
            {
                return;
            }

            // Depth and color targets are rebound every frame before clearing.
            this.deviceContext.OutputMerger.SetTargets(this.depthStencilView, this.renderTargetView);
            this.deviceContext.ClearRenderTargetView(this.renderTargetView, Color.Black);
            this.customBackground.TryDraw(this.Width, this.Height, false);

            // Depth is cleared after the background pass, so the blob is depth-tested only against
            // its own triangles.
            this.deviceContext.ClearDepthStencilView(this.depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);

            // The rotator's current color becomes the blob's diffuse color.
            this.material.Diffuse = this.colorRotator.Color;

            PerObject perObject = new PerObject
            {
                Material = this.material,
                World = this.worldMatrix,
                WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(this.worldMatrix)),
                WorldViewProjection = this.worldMatrix * this.camera.ViewMatrix * this.camera.Projection
            };

            // Transposed before upload so the shader reads the matrices in its own layout.
            perObject.Transpose();
            this.deviceContext.UpdateSubresource(ref perObject, this.shader.PerObjectBuffer);

            DataStream stream;
            // WriteDiscard hands back fresh memory each frame, so the previous frame's contents
            // need not be preserved.
            this.deviceContext.MapSubresource(this.vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(this.metaballRenderer.Vertices, 0, this.metaballRenderer.VertexCount);
            this.deviceContext.UnmapSubresource(this.vertexBuffer, 0);
            // Draws VertexCount vertices as a triangle list, the topology set in
            // InitContextResources.
            this.deviceContext.Draw(this.metaballRenderer.VertexCount, 0);

            this.TryPresent();
        }
    }
}
