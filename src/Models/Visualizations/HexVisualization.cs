/*
 * Renders a field of hexagonal prisms whose heights follow an audio spectrum. Start builds the
 * spectrum buffer, FFT, hexagon layout, cameras and Direct3D resources, then starts the timer.
 * Each TimerTick turns the latest samples into the shared spectrum array, moves every hexagon
 * toward the camera, and sends Draw to the UI thread. Draw reads the spectrum and hexagon
 * positions, skips prisms outside the view frustum and draws one mesh per remaining prism. Size
 * changes rebuild only the depth view, viewport and projection, while Stop releases context
 * resources before device resources.
 */
namespace Obdera.Models.Visualizations
{
    using Obdera.Common;
    using Obdera.Models.DX;
    using Obdera.Models.Visualizations.Hex;
    using Obdera.Models.Visualizations.Hex.ConstantBuffers;
    using SharpDX;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    using SharpDX.WIC;
    using System;
    using System.Numerics;
    using System.Threading.Tasks;
    using Windows.Storage;
    using Vector3 = SharpDX.Vector3;

    public class HexVisualization : Visualization3D, IVisualization
    {
        #region Constants

        /// <summary>
        /// Number of spectrum bands, which also sets the grid size: the field has 64*64/8 = 512
        /// hexagons in 32 rows of 16, and the bands are tiled over it in 8 by 8 blocks.
        /// </summary>
        const int spectrumLength = 64;

        #endregion

        #region Variables

        /// <summary>
        /// Per-band magnitudes that PopulateSpectrum decays and refreshes each tick and that Draw
        /// reads for prism heights.
        /// </summary>
        double[] spectrum;
        /// <summary>
        /// Each band averages this many adjacent FFT bins, so 64 bands use bins 0 to 255 of the
        /// 512-point transform.
        /// </summary>
        const int samplesPerMag = 4;
        FFT FFT;

        HexagonShader shader;

        DepthStencilView depthStencilView;

        Matrix worldMatrix;

        Camera camera;
        Camera baseCam;

        TexturePack texturePack;

        HexagonMesh hexMesh;

        const float speed = 0.018f;
        /// <summary>
        /// Twice this value, 24, equals the depth of 32 rows at 0.75 spacing, so a wrapped row
        /// keeps its place in the spacing.
        /// </summary>
        const float fieldLength = 12;

        HexagonObject[] hexagons;

        Observer observer;

        /// <summary>
        /// Angle in radians, advanced by 0.01 per frame in SetLight, that drives the orbits of the
        /// first two lights.
        /// </summary>
        float lightRotation;

        #endregion

        #region Properties

        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Hex/Hex.png"); } }

        public bool IsPremium { get { return true; } }

        public string Name { get { return "Hex"; } }

        #endregion

        #region Methods

        public override void Start(float width, float height)
        {
            base.Start(width, height);

            this.spectrum = new double[spectrumLength];

            this.FFT = new FFT(512);

            this.InitHexagons();

            this.worldMatrix = Matrix.Identity;
            this.camera = this.InitCamera();
            this.baseCam = this.InitCamera();
            this.observer = new Observer();

            this.InitDeviceResources();
            this.InitContextResources();

            this.StartTimer();
        }

        public override void Stop()
        {
            this.ClearContextResources();
            this.ClearDeviceResources();

            base.Stop();
        }

        /// <summary>
        /// Only size-dependent resources are rebuilt: the depth view is disposed here and recreated
        /// after base.SizeChanged, so the depth view, the viewport and the aspect ratio all use the
        /// new size.
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            this.ClearContextResources();
            base.SizeChanged(width, height);
            this.InitContextResources();
        }

        protected async override Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);

            for (int i = 0; i < hexagons.Length; i++)
            {
                // Rows move toward negative Z. A hexagon that passes Z = -8 jumps 24 units back,
                // so -8.01 becomes 15.99 and the field never runs out.
                hexagons[i].Z -= speed;
                if (hexagons[i].Z < -8)
                {
                    hexagons[i].Z += fieldLength * 2;
                }
            }
            await Obdera.Common.UI.RunAsync(() => Draw());
        }

        void PopulateSpectrum(int multiplier)
        {
            // With multiplier 4 this asks for 512 samples, matching the 512-point FFT. If no
            // samples come back, the spectrum keeps its old values for this tick.
            int timeResolution = 128 * multiplier;

            Complex[] samples = this.ReadResampledSamples(timeResolution, 32000);
            if (samples == null || samples.Length == 0)
            {
                return;
            }
            Complex[] result = this.FFT.fft(samples);

            double dampingRatio = Obdera.Models.Settings.Current.IsCustomDampingRatio ? Obdera.Models.Settings.Current.DampingRatio : 0.85;
            // Damping compounds over skipped frames, so 0.85 with two skipped frames becomes
            // 0.85^3 ≈ 0.61, matching the decay those missed frames would have applied.
            if (SkippedFrames > 0)
            {
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            }
            for (int i = 0; i < this.spectrum.Length; i++)
            {
                // A band shrinks by the damping ratio and drops to zero once it is at or below
                // 0.1. A larger new magnitude replaces it at once, so bands rise instantly and
                // fall gradually.
                this.spectrum[i] = this.spectrum[i] > 0.1 ? this.spectrum[i] * dampingRatio : 0;
                double potentialMagnitude = 0;
                for (int j = 0; j < multiplier; j++)
                {
                    // Band i covers bins 4i to 4i+3, so band 10 averages bins 40 to 43, each
                    // weighted by its Hamming table value.
                    int index = i * multiplier + j;
                    potentialMagnitude += (result[index] * (Complex)FFT.HammingTable[index]).Magnitude;
                }
                potentialMagnitude /= multiplier;
                if (this.spectrum[i] < potentialMagnitude)
                {
                    this.spectrum[i] = potentialMagnitude;
                }

            }
        }

        Camera InitCamera()
        {
            Camera camera = new Camera
            {
                Position = new Vector3(0, 4, -3),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };
            camera.Calculate();
            return camera;
        }

        void InitHexagons()
        {
            // Hexagons are stored row by row as 32 rows of 16, and Draw rebuilds the same index as
            // i * 16 + j.
            this.hexagons = new HexagonObject[spectrumLength * spectrumLength / 8];
            for (int i = 0; i < hexagons.Length; i++)
            {
                hexagons[i] = new HexagonObject();
                hexagons[i].Ambient = new SharpDX.Color3(
                    Obdera.Common.Utilities.RandomBetween(0.05f, 0.25f),
                    Obdera.Common.Utilities.RandomBetween(0.05f, 0.25f),
                    Obdera.Common.Utilities.RandomBetween(0.05f, 0.25f));
                hexagons[i].Y = Obdera.Common.Utilities.RandomBetween(0.0f, 0.5f);
                // Integer division gives the row number, and rows sit 0.75 apart starting at Z =
                // -8, so row 31 starts at 15.25.
                hexagons[i].Z = (i / (spectrumLength / 4)) * 3.0f / 4 - 8;
            }
        }

        void ClearDeviceResources()
        {

            this.shader.Dispose();
            this.texturePack.Dispose();
            this.hexMesh.Dispose();

        }

        /// <summary>
        /// The shader, mesh and both textures are bound here once. Draw only updates constant
        /// buffers and renders, so it depends on these bindings staying in place.
        /// </summary>
        void InitDeviceResources()
        {
            //Meshes
            this.hexMesh = new HexagonMesh(device);

            //Textures
            this.texturePack = new TexturePack(device, 2, "Visual-resources/Hex/tex{0}.jpg");


            //Shaders
            this.shader = new HexagonShader(device);
            this.shader.Apply(this.deviceContext);
            this.hexMesh.Prepare(this.deviceContext);

            this.deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);
            this.deviceContext.PixelShader.SetShaderResource(1, texturePack.Views[1]);
            
        }

        void ClearContextResources()
        {
            SharpDX.Utilities.Dispose(ref this.depthStencilView);
        }

        void InitContextResources()
        {
            this.depthStencilView = DepthHelper.CreateDepthStencilView(this.device, this.SwapChain.Description, this.backBufferTexture.Description);
            this.deviceContext.Rasterizer.SetViewport(new ViewportF(0, 0, (int)this.Width, (int)this.Height, 0.0f, 1.0f));

            // The projection depends on the aspect ratio, so it is set here and refreshed on every
            // size change.
            camera.Projection = Matrix.PerspectiveFovLH(MathUtil.PiOverFour, this.Width / this.Height, 0.01f, 100.0f);
        }

        void Draw()
        {
            if (deviceContext == null)
            {
                return;
            }

            //Set targets
            this.deviceContext.OutputMerger.SetTargets(this.depthStencilView, this.renderTargetView);

            //Clear
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);

            observer.MoveCamera(ref camera, this.baseCam);

            var perFrame = new PerFrame();
            perFrame.View = camera.ViewMatrix;
            perFrame.Projection = camera.Projection;
            // The view and projection matrices are transposed before upload. The lights are filled
            // in afterwards, so the transpose does not touch them.
            perFrame.Transpose();
            perFrame = SetLight(perFrame);
            this.deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);
            
            BoundingFrustum frustrum = new BoundingFrustum(camera.ViewMatrix * camera.Projection);

            for (int i = 0; i < spectrumLength / 2; i++)
            {
                for (int j = 0; j < spectrumLength / 4; j++)
                {
                    int index = i * spectrumLength / 4 + j;
                    // Row i and column j read band (i % 8) * 8 + j % 8, so i = 3, j = 10 reads
                    // band 26. Height is 1 plus 1.5 times the magnitude, with the magnitude term
                    // capped at 2, so heights stay between 1 and 3.
                    float height = (float)Math.Min(spectrum[i % (spectrumLength / 8) * spectrumLength / 8 + j % (spectrumLength / 8)] * 1.5, 2) + 1;
                    // Odd rows shift half a unit left to stagger the hexagons, and columns are
                    // centred near x = 0, so i = 3, j = 10 sits at x = 1.5. The box runs from the
                    // base Y up by the height.
                    BoundingBox boundingBox = new BoundingBox(
                        new Vector3(j - spectrumLength / 8 - (i % 2) * 0.5f - 0.5f, hexagons[index].Y, hexagons[index].Z - 0.5f),
                        new Vector3(j - spectrumLength / 8 - (i % 2) * 0.5f + 0.5f, hexagons[index].Y + height, hexagons[index].Z + 0.5f));

                    var isContained = frustrum.Contains(ref boundingBox);
                    if (isContained == ContainmentType.Contains || isContained == ContainmentType.Intersects)
                    {
                        var perObject = new PerObject();

                        // The mesh is turned a quarter turn about Y and scaled to the height. Its
                        // 0.99 footprint leaves a small gap between prisms, and raising it by
                        // height / 2 puts its base at Y.
                        perObject.World = Matrix.RotationY((float)Math.PI / 2) * Matrix.Scaling(0.99f, height, 0.99f) *
                            Matrix.Translation(j - spectrumLength / 8 - (i % 2) * 0.5f, hexagons[index].Y + height / 2, hexagons[index].Z) * worldMatrix;
                        perObject.Transpose();
                        perObject.MaterialAmbient = hexagons[index].Ambient;
                        this.deviceContext.UpdateSubresource(ref perObject, shader.PerObjectBuffer);

                        HexagonMesh.Render(deviceContext);
                    }
                }
            }

            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

        PerFrame SetLight(PerFrame perFrame)
        {
            // Light 1 orbits at radius 2 around (-1, 2.5, 0) and light 2 at radius 1.5 around (1,
            // 2.5, -1), half a turn apart, while light 3 stays fixed.
            lightRotation += 0.01f;

            var cube1X = (float)Math.Cos(lightRotation) * 2;
            var cube1Z = (float)Math.Sin(lightRotation) * 2;
            


            perFrame.Light1.Pos = new Vector3(-1 + cube1X, 2.5f, cube1Z);
            perFrame.Light1.Range = 100.0f;
            perFrame.Light1.Att = new Vector3(0.0f, 0.35f, 0.0f);
            perFrame.Light1.Diffuse = new SharpDX.Color4(0.4f, 0.4f, 0.3f, 1.0f);

            var cube2X = (float)Math.Sin(-Math.PI + lightRotation) * 1.5f;
            var cube2Z = (float)Math.Cos(-Math.PI + lightRotation) * 1.5f;

            perFrame.Light2.Pos = new Vector3(cube2X + 1, 2.5f, cube2Z - 1);
            perFrame.Light2.Range = 100.0f;
            perFrame.Light2.Att = new Vector3(0.0f, 0.3f, 0.0f);
            perFrame.Light2.Diffuse = new SharpDX.Color4(0.3f, 0.3f, 0.4f, 1.0f);

            perFrame.Light3.Pos = new Vector3(10.0f, 5, 10.0f);
            perFrame.Light3.Range = 100.0f;
            perFrame.Light3.Att = new Vector3(0.0f, 0.2f, 0.0f);
            perFrame.Light3.Diffuse = Color.White;

            return perFrame;
        }

        #endregion
    }
}
