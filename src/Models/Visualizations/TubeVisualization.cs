/*
 * Drives an audio-reactive Direct3D 11 scene: a textured floor quad, rings of eight flat quads
 * that scroll toward the camera and push inward with the spectrum, and eight tumbling coloured
 * cubes whose size follows the average spectrum level. Start builds the spectrum, FFT, Z positions
 * and camera, then the device resources, then the size-dependent context resources, and only then
 * starts the timer. Each TimerTick refreshes the spectrum with peak-hold decay, advances the
 * shared Z arrays and time, sways the camera and awaits Draw on the UI dispatcher. Draw only reads
 * those fields, so they must exist before the first tick. Stop releases context resources before
 * device resources, and SizeChanged rebuilds just the context resources.
 */
using Obdera.Common;
using Obdera.Models.Visualizations.Tube;
using Obdera.Models.Visualizations.Tube.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Obdera.Models.DX;
using Windows.UI.Core;
using Buffer = SharpDX.Direct3D11.Buffer;
using Utilities = SharpDX.Utilities;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;

namespace Obdera.Models.Visualizations
{
    public class TubeVisualization : Visualization3D, IVisualization
    {
        public TubeVisualization()
        {
        }

        /// <summary>
        /// Number of spectrum bands and also the number of ring segments; Draw reads bands 0 to 15
        /// through the index i % 2 * 8 + j, so it relies on this being 16.
        /// </summary>
        private const int spectrumLength = 16;
        private double[] spectrum;
        /// <summary>
        /// FFT bins averaged into each band; with 16 bands this makes PopulateSpectrum request 16 *
        /// 8 * 2 = 256 samples, the size passed to the FFT in Start.
        /// </summary>
        private const int samplesPerMag = 8;

        private FFT FFT;
        /// <summary>
        /// Clock ticks captured in Start, just before the timer begins; time is measured from here.
        /// </summary>
        private long startTicks;
        /// <summary>
        /// Scene clock that advances by 0.1 per real second, driving the camera sway and every
        /// rotation in Draw.
        /// </summary>
        private float time;
        /// <summary>
        /// Current Z position of each ring segment; moved and wrapped by TimerTick and read by
        /// Draw.
        /// </summary>
        private float[] segments;
        /// <summary>
        /// Current Z position of each tumbling cube, indexed in step with cubeColors.
        /// </summary>
        private float[] cubes;
        private Color[] cubeColors;
        private TubeShader shader;
        private Buffer vertexBuffer;
        private DepthStencilView depthStencilView;
        private Camera camera;
        private TexturePack texturePack;
        private SamplerState samplerState;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Tube/Tube.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Tube"; }
        }

        /// <summary>
        /// Positions move by a fixed step per tick rather than by elapsed time, so scroll speed
        /// follows the tick rate; only time and the camera follow the wall clock.
        /// </summary>
        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            for (int i = 0; i < cubes.Length; i++)
            {
                cubes[i] -= .1f;
                // A cube that passes Z = -4 behind the camera jumps back to the far end at 28 and
                // scrolls in again.
                if (cubes[i] < -4)
                    cubes[i] = 28;
            }
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] -= .02f;
                // Segments move five times slower than cubes and reappear at 28.5, their starting
                // far position.
                if (segments[i] < -4)
                    segments[i] = 28.5f;
            }
            // Ticks are 100 ns, so the long division by 10000 yields whole milliseconds before the
            // float division; after 5 s that is 50,000,000 ticks, 5000 ms, then time = 0.5.
            time = (float)((DateTime.Now.Ticks - startTicks) / 10000) / 10000;
            UpdateCamera(time);
            
            // Draw touches the device context and is marshalled to the UI thread; the tick awaits
            // it.
            await UI.RunAsync(Draw);
        }

        /// <summary>
        /// Refreshes spectrum in place with peak hold: each band first decays, then rises to the
        /// new averaged FFT magnitude if that is larger.
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            int length = spectrumLength * multiplier * 2;

            var resampled = ReadResampledSamples(length, 32000);
            // With no samples the method returns before decay, so the previous levels stay frozen
            // rather than falling.
            if (resampled == null || resampled.Length == 0) return;

            var fft = FFT.fft(resampled);

            // local peak hold damping

            var ratio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            // When frames were skipped the decay is applied once per missed frame too; for ratio
            // 0.85 and two skipped frames it becomes 0.85^3, about 0.614.
            if (SkippedFrames > 0)
            {
                ratio = Math.Pow(ratio, SkippedFrames + 1);
            }

            for (var i = 0; i < spectrum.Length; i++)
            {
                // Levels at or below 0.1 snap to zero instead of decaying forever toward it.
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * ratio : 0;
            }

            // Band i averages bins i * multiplier through i * multiplier + multiplier - 1, each
            // weighted by HammingTable; with multiplier 8 only bins 0 to 127, the lower half of
            // the 256-point FFT, are read.
            for (var i = 0; i < spectrum.Length; i++)
            {
                var magnitude = 0.0;
                for (var j = 0; j < multiplier; j++)
                {
                    // averaging upsampled values

                    var index = i * multiplier + j;
                    magnitude += (fft[index] * FFT.HammingTable[index]).Magnitude;
                }

                magnitude /= multiplier;

                // Only a louder value replaces the decayed one, which gives the peak-hold
                // fall-off.
                if (spectrum[i] < magnitude)
                {
                    spectrum[i] = magnitude;
                }
            }
        }

        /// <summary>
        /// Created before the context resources because InitContextResources assigns
        /// camera.Projection; UpdateCamera replaces this position on the first tick.
        /// </summary>
        private void InitCamera()
        {
            camera = new Camera
            {
                // camera position depends on time from the start of the song
                Position = new Vector3(0, 20, 0),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };
            camera.Calculate();
        }

        private void UpdateCamera(float time)
        {
            // X and Y both follow sin(2 * time) / 2, so the camera sways diagonally within ±0.5 at
            // Z = -4 while looking at the origin; with time gaining 0.1 per second one sway cycle
            // lasts about 31 s.
            camera.Position = new Vector3((float)Math.Sin(time*2)/2, (float)Math.Sin(time*2)/2, -4);
            camera.Calculate();
        }

        // Z positions for each segment
        private void InitSegments()
        {
            // Sixteen segments from Z = 28.5 down to -1.5 in steps of 2.
            segments = new float[spectrumLength];
            var segment = 28.5f;
            for (var i = 0; i < segments.Length; i++)
            {
                segments[i] = segment;
                segment -= 2f;
            }
        }

        // Z positions for each cube
        private void InitCubes()
        {
            // Eight cubes from Z = 28 down to 0 in steps of 4, each given the colour at the same
            // index below.
            cubes = new float[8];
            var cube = 28.0f;
            for (var i = 0; i < cubes.Length; i++)
            {
                cubes[i] = cube;
                cube -= 4f;
            }

            cubeColors = new Color[]
            {
                Color.White,
                Color.LightBlue,
                Color.Pink,
                Color.Yellow,
                Color.LightGreen,
                Color.RoyalBlue,
                Color.OrangeRed,
                Color.Violet
            };
        }

        /// <summary>
        /// Pairs with InitDeviceResources; Stop calls it after ClearContextResources.
        /// </summary>
        private void ClearDeviceResources()
        {
            shader.Dispose();
            texturePack.Dispose();
            Utilities.Dispose(ref samplerState);
            Utilities.Dispose(ref vertexBuffer);
        }

        private void InitDeviceResources()
        {
            // Loads three textures; Draw uses view 2 for the floor, view 0 for the ring quads and
            // view 1 for the cubes.
            texturePack = new TexturePack(device, 3, "Visual-resources/Tube/tex{0}.jpg");

            // The shader is applied once here and is not re-applied per frame.
            shader = new TubeShader(device);
            shader.Apply(deviceContext);

            // Point filtering with wrap addressing on every axis and no LOD clamp.
            samplerState = new SamplerState(device, new SamplerStateDescription
            {
                Filter = Filter.MinMagMipPoint,
                AddressU = TextureAddressMode.Wrap,
                AddressV = TextureAddressMode.Wrap,
                AddressW = TextureAddressMode.Wrap,
                MinimumLod = float.MinValue,
                MaximumLod = float.MaxValue
            });

            // Also sets topology and binds the vertex buffer on the context, so it must run after
            // the device context is available.
            InitVertexBuffer();
        }

        private void ClearContextResources()
        {
            Utilities.Dispose(ref depthStencilView);
        }

        /// <summary>
        /// Everything here depends on the back buffer size, which is why SizeChanged rebuilds only
        /// this part.
        /// </summary>
        private void InitContextResources()
        {
            // depth stencil
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);

            // viewport params
            deviceContext.Rasterizer.SetViewport(new Viewport(0, 0, (int)Width, (int)Height));

            // 45-degree FOV
            camera.Projection = Matrix.PerspectiveFovLH(MathUtil.PiOverFour, Width / Height, .01f, 100);
        }

        private void Draw()
        {
            // Skips the frame when there is no context to draw with.
            if (deviceContext == null) return;

            // set buffers
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);

            // clear buffers
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1f, 0);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            
            // setup per-frame buffers
            SetPerFrameBuffer();

            // setup per-material buffer
            var perMaterialBuffer = new PerMaterial
            {
                Specular = Color.White,
                SpecularPower = 8,
                Diffuse = Color.DimGray
            };

            // The material constant buffer is shared by all draws, so each later change to
            // perMaterialBuffer is re-uploaded before its draw.
            deviceContext.UpdateSubresource(ref perMaterialBuffer, shader.PerMaterialBuffer);

            // set sampler
            deviceContext.PixelShader.SetSampler(0, samplerState);
            // Only the floor draw runs with the sampler bound at slot 0.
            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[2]);

            // draw grid
            var perObjectBuffer = new PerObject();

            // Stretches the unit floor quad to 60 by 45 and puts it at Y = -2 centred on Z = 15,
            // so it spans Z from -7.5 to 37.5.
            perObjectBuffer.World = Matrix.Scaling(60, 1, 45) *
                                        Matrix.Translation(0f, -2, 15);
            perObjectBuffer.WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(perObjectBuffer.World));
            perObjectBuffer.WorldViewProjection = perObjectBuffer.World * camera.ViewMatrix * camera.Projection;
            // Each per-object block is transposed before upload, as every draw in this method
            // does.
            perObjectBuffer.Transpose();
            deviceContext.UpdateSubresource(ref perObjectBuffer, shader.PerObjectBuffer);
            // Vertices 0 to 5 of the buffer are the flat quad.
            deviceContext.Draw(6, 0);

            deviceContext.PixelShader.SetSampler(0, null);
            
            // draw main cubes
            perMaterialBuffer.Diffuse = Color.White;
            deviceContext.UpdateSubresource(ref perMaterialBuffer, shader.PerMaterialBuffer);
            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[0]);
            
            // Each segment places eight flat quads at 45° steps around the Z axis; band level
            // pulls a quad in from radius 1.7, capped at 0.6 so it never comes closer than 1.1.
            for (int i = 0; i < segments.Length; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    // Even segments read bands 0 to 7 and odd segments bands 8 to 15.
                    var offset = (float)Math.Min(spectrum[i % 2 * 8 + j], 0.6);
                    // The last factor, i % 2 * 2 - 1, is -1 for even and +1 for odd segments, so
                    // neighbouring rings spin in opposite directions.
                    perObjectBuffer.World = Matrix.Translation(0, 0, segments[i]) *
                                        Matrix.Translation(0, -1.7f + offset, 0) *
                                        Matrix.RotationZ(MathUtil.PiOverFour * j) *
                                        Matrix.RotationZ(time * 2 * (i % 2 * 2 - 1));
                    perObjectBuffer.WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(perObjectBuffer.World));
                    perObjectBuffer.WorldViewProjection = perObjectBuffer.World * camera.ViewMatrix * camera.Projection;
                    perObjectBuffer.Transpose();
                    deviceContext.UpdateSubresource(ref perObjectBuffer, shader.PerObjectBuffer);
                    deviceContext.Draw(6, 0);
                }
            }
            

            // draw random cubes
            deviceContext.PixelShader.SetShaderResource(0, texturePack.Views[1]);
            // The mean of all 16 bands, capped at 0.32, so cube scale .05 + avgOffset * 2 stays
            // between 0.05 and 0.69.
            var avgOffset = (float)Math.Min(spectrum.Average(), 0.32);
            
            for (int i = 0; i < cubes.Length; i++)
            {
                perMaterialBuffer.Diffuse = cubeColors[i];
                deviceContext.UpdateSubresource(ref perMaterialBuffer, shader.PerMaterialBuffer);

                // Spin first, then scale, then place the cube at its Z with an X and Y wobble of
                // ±0.5 phased by that Z.
                perObjectBuffer.World = Matrix.RotationX(time * 4) * Matrix.RotationY(-time * 4) * Matrix.RotationZ(time * 8) *
                                        Matrix.Scaling(.05f + avgOffset * 2f) * 
                                        Matrix.Translation((float)Math.Sin(cubes[i] / 4 + time * 10) / 2, (float)Math.Sin(cubes[i] / 4 - time * 5) / 2, cubes[i]);
                perObjectBuffer.WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(perObjectBuffer.World));
                perObjectBuffer.WorldViewProjection = perObjectBuffer.World*camera.ViewMatrix*camera.Projection;
                perObjectBuffer.Transpose();
                deviceContext.UpdateSubresource(ref perObjectBuffer, shader.PerObjectBuffer);
                // Draws the 36 cube vertices that follow the 6 floor vertices in the buffer.
                deviceContext.Draw(36, 6);
            }

            TryPresent();
        }

        private void SetPerFrameBuffer()
        {
            // One light shining along +Z, plus fog bounds passed to the shader together with the
            // current camera position.
            var perFrameBuffer = new PerFrame
            {
                Light =
                {
                    Color = Color.White,
                    Direction = new Vector3(0, 0, .25f)
                },
                CameraPosition = camera.Position,
                fogStart = 70,
                fogEnd = 80
            };

            deviceContext.UpdateSubresource(ref perFrameBuffer, shader.PerFrameBuffer);
        }

        /// <summary>
        /// Layout that Draw depends on: vertices 0 to 5 are a unit quad in the XZ plane, 6 to 41 a
        /// unit cube as twelve triangles.
        /// </summary>
        private void InitVertexBuffer()
        {
            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer,
                new[]
                {
                    // floor
                    new Vertex(-.5f, 0, -.5f, Color.White, new Vector2(1, 0)),
                    new Vertex(-.5f, 0, .5f, Color.White, new Vector2(1, 1)),
                    new Vertex(.5f, 0, .5f, Color.White, new Vector2(0, 1)),

                    new Vertex(-.5f, 0, -.5f, Color.White, new Vector2(1, 0)),
                    new Vertex(.5f, 0, .5f, Color.White, new Vector2(0, 1)),
                    new Vertex(.5f, 0, -.5f, Color.White, new Vector2(0, 0)),

                    // first cube
                    new Vertex(-.5f, -.5f, -.5f, new Color(.7f), new Vector2(1, 0)),
                    new Vertex(-.5f, .5f, -.5f, new Color(.7f), new Vector2(1, 1)),
                    new Vertex(.5f, .5f, -.5f, new Color(.7f), new Vector2(0, 1)),

                    new Vertex(-.5f, -.5f, -.5f, new Color(.7f), new Vector2(1, 0)),
                    new Vertex(.5f, .5f, -.5f, new Color(.7f), new Vector2(0, 1)),
                    new Vertex(.5f, -.5f, -.5f, new Color(.7f), new Vector2(0, 0)),

                    new Vertex(-.5f, -.5f, .5f, new Color(.7f), new Vector2(1, 0)),
                    new Vertex(.5f, .5f, .5f, new Color(.7f), new Vector2(0, 1)),
                    new Vertex(-.5f, .5f, .5f, new Color(.7f), new Vector2(1, 1)),

                    new Vertex(-.5f, -.5f, .5f, new Color(.7f), new Vector2(1, 0)),
                    new Vertex(.5f, -.5f, .5f, new Color(.7f), new Vector2(0, 0)),
                    new Vertex(.5f, .5f, .5f, new Color(.7f), new Vector2(0, 1)),

                    new Vertex(-.5f, .5f, -.5f, Color.White, new Vector2(1, 0)),
                    new Vertex(-.5f, .5f, .5f, Color.White, new Vector2(1, 1)),
                    new Vertex(.5f, .5f, .5f, Color.White, new Vector2(0, 1)),

                    new Vertex(-.5f, .5f, -.5f, Color.White, new Vector2(1, 0)),
                    new Vertex(.5f, .5f, .5f, Color.White, new Vector2(0, 1)),
                    new Vertex(.5f, .5f, -.5f, Color.White, new Vector2(0, 0)),

                    new Vertex(-.5f, -.5f, -.5f, Color.White, new Vector2(1, 0)),
                    new Vertex(.5f, -.5f, .5f, Color.White, new Vector2(0, 1)),
                    new Vertex(-.5f, -.5f, .5f, Color.White, new Vector2(1, 1)),

                    new Vertex(-.5f, -.5f, -.5f, Color.White, new Vector2(1, 0)),
                    new Vertex(.5f, -.5f, -.5f, Color.White, new Vector2(0, 0)),
                    new Vertex(.5f, -.5f, .5f, Color.White, new Vector2(0, 1)),

                    new Vertex(-.5f, -.5f, -.5f, new Color(.8f), new Vector2(1, 0)),
                    new Vertex(-.5f, -.5f, .5f, new Color(.8f), new Vector2(1, 1)),
                    new Vertex(-.5f, .5f, .5f, new Color(.8f), new Vector2(0, 1)),

                    new Vertex(-.5f, -.5f, -.5f, new Color(.8f), new Vector2(1, 0)),
                    new Vertex(-.5f, .5f, .5f, new Color(.8f), new Vector2(0, 1)),
                    new Vertex(-.5f, .5f, -.5f, new Color(.8f), new Vector2(0, 0)),

                    new Vertex(.5f, -.5f, -.5f, new Color(.8f), new Vector2(1, 0)),
                    new Vertex(.5f, .5f, .5f, new Color(.8f), new Vector2(0, 1)),
                    new Vertex(.5f, -.5f, .5f, new Color(.8f), new Vector2(1, 1)),

                    new Vertex(.5f, -.5f, -.5f, new Color(.8f), new Vector2(1, 0)),
                    new Vertex(.5f, .5f, -.5f, new Color(.8f), new Vector2(0, 0)),
                    new Vertex(.5f, .5f, .5f, new Color(.8f), new Vector2(0, 1))
                });

            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            // Stride is the size of one Vertex, starting at offset 0.
            var vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
        }

        /// <summary>
        /// Order matters: base.Start precedes the device work here, the camera precedes the context
        /// resources, and the timer starts last so TimerTick finds every field set.
        /// </summary>
        public override void Start(float width, float height)
        {
            base.Start(width, height);

            spectrum = new double[spectrumLength];
            FFT = new FFT(256);

            InitSegments();
            InitCubes();

            InitCamera();
            InitDeviceResources();
            InitContextResources();

            startTicks = DateTime.Now.Ticks;
            StartTimer();
        }

        /// <summary>
        /// Context resources go first, then device resources, then base.Stop.
        /// </summary>
        public override void Stop()
        {
            ClearContextResources();
            ClearDeviceResources();
            base.Stop();
        }

        /// <summary>
        /// Releases the depth view, lets base.SizeChanged run, then rebuilds depth view, viewport
        /// and projection from the Width and Height that call leaves.
        /// </summary>
        public override void SizeChanged(float width, float height)
        {
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();
        }
    }
}
