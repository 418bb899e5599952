/*
 * Renders the audio spectrum as rotating 3D bars with Direct3D 11 through SharpDX, laid out either
 * as a 20×20 grid or as twelve concentric rings. Each timer tick folds a new FFT frame into the
 * shared spectrum array with peak hold and decay, then runs Draw on the UI thread. Draw clears the
 * target, draws the custom background and renders one scaled cube per band, each with its own
 * material and transform constants. Start must run first: it builds the camera, shader, cube mesh
 * and depth view that Draw, SizeChanged and Stop rely on, and it starts the timer last.
 */
using Obdera.Common;
using Obdera.Common.DXUtils;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Bars3D;
using Obdera.Models.Visualizations.Bars3D.ConstantBuffers;
using Obdera.Views.Params;
using SharpDX;
using SharpDX.DXGI;
using System;
using System.Threading.Tasks;
using Windows.Graphics.Display;
using Windows.UI.Core;
using Utilities = SharpDX.Utilities;

namespace Obdera.Models.Visualizations
{
    public class Bars3DVisualization : Visualization3D, IVisualization
    {
        private Bars3DParams parameters;
        /// <summary>
        /// Only the first 512 of the 1024 FFT bins are kept; the grid reads bins 1 to 400 and the
        /// rings read 504 of them.
        /// </summary>
        private const int spectrumLength = 512;
        private double[] spectrum;
        private FFT FFT;
        /// <summary>
        /// Tick count at Start, used by Draw to derive the scene's rotation angle.
        /// </summary>
        private long startTicks;

        private CubeMesh cubeMesh;
        private Bars3DShader shader;
        private SharpDX.Direct3D11.DepthStencilView depthStencilView;
        private Camera camera;
        private CustomBackgroundDX customBackground;

        public Uri IconPath => new Uri("ms-appx:///Visual-resources/Bars3D/Bars3D.png");
        public bool IsPremium => false;
        public string Name => "Bars 3D";

        public override Type ParamsPage => typeof(Bars3DParamsPage);

        /// <summary>
        /// InitCamera must precede InitDeviceResources, which copies the camera position into the
        /// per-frame buffer. The timer starts only after every resource Draw touches exists.
        /// </summary>
        public override void Start(float width, float height)
        {
            base.Start(width, height);

            parameters = new Bars3DParams();
            spectrum = new double[spectrumLength];
            FFT = new FFT(1024);
            InitCamera();
            InitDeviceResources();
            InitContextResources();

            startTicks = DateTime.Now.Ticks;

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
            // Settings are re-read on resume, so only the specular toggle on the pixel shader is
            // reapplied; device buffers are kept.
            base.Resume();

            parameters = new Bars3DParams();
            shader?.ApplyPixelShader(deviceContext, parameters.IsSpecularEnabled);
        }

        /// <summary>
        /// The depth view is released before the base resize and rebuilt afterwards, so it matches
        /// the new back-buffer description, viewport and projection.
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            ClearContextResources();

            base.SizeChanged(width, height);

            InitContextResources();

            customBackground.UpdateResources(backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum();
            await UI.RunAsync(Draw);
        }

        /// <summary>
        /// Reads 1024 samples resampled to 32000 Hz. An empty or null read leaves the previous
        /// frame's bars untouched, so they freeze rather than decay.
        /// </summary>
        private void PopulateSpectrum()
        {
            var samples = ReadResampledSamples(1024, 32000);
            if (samples == null || samples.Length == 0)
            {
                return;
            }

            var fftSamples = FFT.fft(samples);

            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            // Compensates for dropped frames so the decay rate stays tied to time. For example,
            // 0.85 with 2 skipped frames becomes 0.85³ ≈ 0.614.
            if (SkippedFrames > 0)
            {
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            }

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Decays each held value, snapping it to zero once it falls to 0.1 or below, so
                // bars do not shrink forever toward zero.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                double magnitude = (fftSamples[i] * FFT.HammingTable[i]).Magnitude;

                // Peak hold: a louder new magnitude replaces the decayed value immediately, while
                // a quieter one is ignored until the decay catches up.
                if (spectrum[i] < magnitude)
                {
                    spectrum[i] = magnitude;
                }
            }
        }

        private void InitCamera()
        {
            camera = new Camera
            {
                Position = new Vector3(-1f, 2f, -2f),
                Target = Vector3.Zero,
                Up = Vector3.UnitY,
            };

            camera.Calculate();
        }

        private void ClearDeviceResources()
        {
            cubeMesh.Dispose();
            shader.Dispose();
        }

        private void InitDeviceResources()
        {
            shader = new Bars3DShader(device);
            shader.Apply(deviceContext, parameters.IsSpecularEnabled);

            cubeMesh = new CubeMesh(device);
            cubeMesh.Apply(deviceContext);

            // Light direction and camera position are written once here, not per frame, since the
            // camera never moves; the scene rotates instead.
            var perFrame = new PerFrame();
            perFrame.Light.Color = Color.White;
            perFrame.Light.Direction = new Vector3(-5, -5, 4);
            perFrame.CameraPosition = camera.Position;
            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);
        }

        private void ClearContextResources()
        {
            Utilities.Dispose(ref depthStencilView);
        }

        private void InitContextResources()
        {
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);

            deviceContext.Rasterizer.SetViewport(new Viewport(0, 0, (int)Width, (int)Height));
            float ratio = Width / Height;
            // Landscape uses a fixed field of view. Portrait widens it as the ratio shrinks: ratio
            // 0.5 gives π / (3.5·√0.3125) ≈ 1.61 rad.
            double angle = Width > Height ? 0.8975979010256552 : Math.PI / (3.5f * Math.Sqrt(ratio / 1.6));
            camera.Projection = Matrix.PerspectiveFovLH((float)angle, ratio, 0.1f, 100f);
        }

        private void Draw()
        {
            // Skips drawing when the device context is gone, for a draw that is already queued on
            // the UI thread.
            if (deviceContext == null)
            {
                return;
            }

            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);

            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);

            customBackground.TryDraw(Width, Height, false);

            // Depth is cleared after the background is drawn, so the bars are tested only against
            // each other.
            deviceContext.ClearDepthStencilView(depthStencilView, SharpDX.Direct3D11.DepthStencilClearFlags.Depth, 1f, 0);

            var perMaterial = new PerMaterial()
            {
                Specular = Color.White,
                SpecularPower = 8,
            };

            // Ticks divided by 10000 give whole milliseconds, then dividing by 10000 gives
            // seconds/10. The rotation angle in radians therefore grows by 0.1 per second, about
            // 63 s per turn.
            float timeDelta = (DateTime.Now.Ticks - startTicks) / 10000 / 10000f;

            var worldRotation = Matrix.RotationAxis(Vector3.UnitY, timeDelta);

            if (parameters.OrderType == Bars3DOrderType.Circle)
            {
                RenderCircle(perMaterial, worldRotation);
            }
            else
            {
                RenderQuad(perMaterial, worldRotation);
            }

            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

        /// <summary>
        /// Draws 400 bars on a 20×20 grid spaced 0.1 apart, each bar's height taken from one
        /// spectrum bin.
        /// </summary>
        private void RenderQuad(PerMaterial perMaterial, Matrix worldRotation)
        {
            for (int i = -10; i < 10; i++)
            {
                for (int j = -10; j < 10; j++)
                {
                    // Maps i, j in −10..9 to bins 1..400 row by row, skipping bin 0. For example,
                    // i = j = −10 gives 1 and i = j = 9 gives 1 + 19·20 + 19 = 400.
                    var id = 1 + (i + 10) * 20 + (j + 10);

                    float value = (float)spectrum[id] / 2f;

                    // Colour varies with grid position only, not with bar height.
                    perMaterial.Diffuse = new Color4((10 - i) / 20f, (10 - j) / 20f, (10 + i) / 20f, 1);

                    deviceContext.UpdateSubresource(ref perMaterial, shader.PerMaterialBuffer);

                    var perObject = new PerObject();

                    // With SharpDX's row-vector order, the cube is scaled first, then translated
                    // to its cell and lifted by half its height, then rotated with the whole
                    // scene.
                    perObject.World = Matrix.Translation((float)j * 0.1f, value / 2f, (float)i * 0.1f) * worldRotation;
                    perObject.World = Matrix.Scaling(0.05f, value, 0.05f) * perObject.World;

                    // The inverse transpose keeps normals correct under the bar's non-uniform
                    // scaling.
                    perObject.WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(perObject.World));

                    perObject.WorldViewProjection = perObject.World * camera.ViewMatrix * camera.Projection;

                    perObject.Transpose();

                    deviceContext.UpdateSubresource(ref perObject, shader.PerObjectBuffer);

                    CubeMesh.Render(deviceContext);
                }
            }
        }

        /// <summary>
        /// Lays out 12 rings of 64, 60, …, 20 bars, 504 in all, consuming spectrum bins 0..503 in
        /// order, so low bins sit on the outer ring.
        /// </summary>
        private void RenderCircle(PerMaterial perMaterial, Matrix worldRotation)
        {
            int index = 0;
            for (int h = 0; h < 12; h++)
            {
                int horizontalCount = 64 - h * 4;
                for (int v = -horizontalCount / 2; v < horizontalCount / 2; v++)
                {
                    float value = (float)spectrum[index++] / 2f;

                    // Radius falls from 1.3 on ring 0 to 1.3 − 11·0.101 = 0.189 on ring 11.
                    float radius = 1.3f - h * 0.101f;

                    // v runs from −count/2 to count/2 − 1, so the bars step evenly once around the
                    // full circle.
                    double angle = 2 * Math.PI / horizontalCount * v;
                    float x = radius * (float)Math.Cos(angle);
                    float y = radius * (float)Math.Sin(angle);

                    // Red grows toward the far side of the ring (|v| near half the count), blue
                    // toward v = 0, and green with the ring index.
                    perMaterial.Diffuse = new Color4((float)Math.Abs(v) / (horizontalCount / 2f), h / 12f, (float)Math.Abs(Math.Abs(v) - (horizontalCount / 2)) / (horizontalCount / 2f), 1);

                    deviceContext.UpdateSubresource(ref perMaterial, shader.PerMaterialBuffer);

                    var perObject = new PerObject();

                    perObject.World = Matrix.Translation(x, value / 2f, y) * worldRotation;
                    perObject.World = Matrix.Scaling(0.05f, value, 0.05f) * perObject.World;

                    perObject.WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(perObject.World));

                    perObject.WorldViewProjection = perObject.World * camera.ViewMatrix * camera.Projection;

                    perObject.Transpose();

                    deviceContext.UpdateSubresource(ref perObject, shader.PerObjectBuffer);

                    CubeMesh.Render(deviceContext);
                }
            }
        }
    }
}
