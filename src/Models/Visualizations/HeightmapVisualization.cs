/*
 * Renders a 3D terrain from the audio spectrum history with Direct3D 11 through SharpDX. Each tick
 * folds an FFT into a 64-band decaying peak spectrum, pushes a copy onto the front of a 400-row
 * history, rebuilds a triangle mesh from that history, and draws it on the UI thread. Start must
 * set up the camera before the context resources, because those write its projection. SizeChanged
 * releases and rebuilds the size-bound depth view and viewport around the base resize. Stop
 * releases the background, then the context resources, then the device resources, before the base
 * teardown.
 */
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Heightmap;
using Obdera.Models.Visualizations.Heightmap.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Core;
using DepthStencilClearFlags = SharpDX.Direct3D11.DepthStencilClearFlags;
using PresentFlags = SharpDX.DXGI.PresentFlags;
using PresentParameters = SharpDX.DXGI.PresentParameters;

namespace Obdera.Models.Visualizations
{
    public class HeightmapVisualization : Visualization3D, IVisualization
    {
        private const int spectrumLength = 64;
        private double[] spectrum;
        private const int samplesPerMag = 4;
        private FFT FFT;
        /// <summary>
        /// Number of past spectra kept. Row 0 is the newest and sits at z = 0, nearest the camera.
        /// </summary>
        private const int historyLength = 400;
        private List<double[]> history;
        /// <summary>
        /// Each quad between two adjacent bands and rows is two triangles of 6 vertices, so 6 * 63
        /// * 399 = 150,822 covers the full history.
        /// </summary>
        private const int max_vertices = 6 * (spectrumLength - 1) * (historyLength - 1);
        private Camera camera;
        private Viewport viewport;
        private DepthStencilView depthStencilView;
        private HeightmapShader shader;
        private RenderMesh renderMesh;
        private CustomBackgroundDX customBackground;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Heightmap/Heightmap.png"); }
        }

        public bool IsPremium
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Heightmap"; }
        }

        public override void Start(float width, float height)
        {
            base.Start(width, height);
            spectrum = new double[spectrumLength];
            // needs to sample spectrumLength * multiplier values * 2
            FFT = new FFT(spectrumLength * samplesPerMag * 2);
            history = new List<double[]>();
            // The history starts filled with zero rows, so the mesh has its full size from the
            // first tick.
            for (int i = 0; i < historyLength; i++)
            {
                history.Add(new double[spectrumLength]);
            }
            // InitCamera must run before InitContextResources, which assigns camera.Projection.
            InitCamera();
            InitDeviceResources();
            InitContextResources();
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

        public override void SizeChanged(float width, float height)
        {
            // The depth view is released before the base resize and rebuilt after it.
            // InitContextResources sizes it from the swap chain and back-buffer descriptions, and
            // also recomputes the viewport and aspect ratio.
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();
            customBackground.UpdateResources(backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            // A clone is stored because spectrum is updated in place each tick, and without it
            // every row would share one array. Inserting at 0 and then removing index 400 keeps
            // exactly 400 rows.
            history.Insert(0, (double[])spectrum.Clone());
            if (history.Count > historyLength)
            {
                history.RemoveAt(historyLength);
            }
            UpdateRenderMesh(renderMesh);
            await UI.RunAsync(Draw);
        }

        private void PopulateSpectrum(int multiplier)
        {
            var samples = ReadResampledSamples(spectrumLength * multiplier * 2, 32000);
            if (samples == null || samples.Length == 0)
            {
                return;
            }
            var result = FFT.fft(samples);

            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (SkippedFrames > 0)
            {
                // At the default 0.85 with one skipped frame, the decay becomes 0.85^2 = 0.7225.
                dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);
            }
            for (int i = 0; i < spectrum.Length; i++)
            {
                // Animate in decline
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;

                // Get average
                double avg = 0;
                // Band i averages Hamming-weighted bins i*4 to i*4+3, so only the first 256 of the
                // 512 bins are used.
                for (int j = 0; j < multiplier; j++)
                {
                    int index = i * multiplier + j;
                    avg += (result[index] * (System.Numerics.Complex)FFT.HammingTable[index]).Magnitude;
                }
                avg /= multiplier;

                if (spectrum[i] < avg)
                {
                    spectrum[i] = avg;
                }
            }
        }

        private void InitCamera()
        {
            // The camera sits 20 units up at z = 0 and looks toward z = 31 and down to y = 10, so
            // the newest rows are closest and older rows recede.
            camera = new Camera
            {
                Position = new Vector3(0, 20, 0),
                Target = new Vector3(0, 10, 31),
                Up = Vector3.UnitY
            };
            camera.Calculate();
        }

        private void ClearDeviceResources()
        {
            renderMesh?.Dispose();
            shader?.Dispose();
        }

        private void InitDeviceResources()
        {
            renderMesh = InitRenderMesh();
            shader = new HeightmapShader(device);
        }

        private RenderMesh InitRenderMesh()
        {
            var vertices = new Vertex[max_vertices];
            return new RenderMesh(device, vertices);
        }

        private void UpdateRenderMesh(RenderMesh mesh)
        {
            // The vertex array is reused, and resetting the count makes this pass overwrite it
            // from the start.
            mesh.VertexCount = 0;
            for (int i = 0; i < (history.Count - 1); i++)
            {
                for (int j = 0; j < spectrum.Length - 1; j++)
                {
                    float a = (float)history[i][j];
                    float b = (float)history[i][j + 1];
                    float c = (float)history[i + 1][j + 1];
                    float d = (float)history[i + 1][j];
                    // x is j - 32, which centres the 64 bands on 0; y is the band value times 10;
                    // z is the history row. For example, a value of 0.5 in row 3 at j = 0 gives
                    // (-32, 5, 3).
                    var va = new Vector3(j - spectrumLength / 2, a * 10, i);
                    var vb = new Vector3(j - spectrumLength / 2, d * 10, (i + 1));
                    var vc = new Vector3(j - spectrumLength / 2 + 1, c * 10, (i + 1));
                    var vd = new Vector3(j - spectrumLength / 2 + 1, b * 10, i);
                    // Vertices are written only while 6 slots remain, so the fixed array is never
                    // written past its end.
                    if (mesh?.VertexCount <= mesh?.Vertices.Length - 6)
                    {
                        // The quad va-vb-vc-vd is split along the va-vc diagonal into two
                        // triangles.
                        mesh.Vertices[mesh.VertexCount++] = new Vertex(va);
                        mesh.Vertices[mesh.VertexCount++] = new Vertex(vb);
                        mesh.Vertices[mesh.VertexCount++] = new Vertex(vc);

                        mesh.Vertices[mesh.VertexCount++] = new Vertex(va);
                        mesh.Vertices[mesh.VertexCount++] = new Vertex(vc);
                        mesh.Vertices[mesh.VertexCount++] = new Vertex(vd);
                    }
                }
            }
        }

        private void ClearContextResources()
        {
            depthStencilView?.Dispose();
        }

        private void InitContextResources()
        {
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);
            // Width and height are rounded up to whole pixels.
            viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height), 0f, 1f);
            // Uses a 30-degree vertical field of view, an aspect ratio from the current size, a
            // near plane at 0.01 and a far plane at 1000.
            camera.Projection = Matrix.PerspectiveFovLH((float)(Math.PI / 6), Width / Height, 0.01f, 1000.0f);
        }

        private void Draw()
        {
            // Nothing is drawn while there is no device context.
            if (deviceContext == null)
            {
                return;
            }
            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            customBackground.TryDraw(Width, Height, false);
            // Depth is cleared after the background is drawn, so the mesh is depth-tested against
            // a fresh value of 1 whatever the background drew.
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1f, 0);

            renderMesh.Apply(deviceContext);
            RenderMesh(renderMesh);

            TryPresent(0, PresentFlags.None, new PresentParameters());
        }

        private void RenderMesh(RenderMesh mesh)
        {
            var world = Matrix.Identity;
            var constants = new PerFrame
            {
                World = world,
                WorldViewProjection = world * camera.ViewMatrix * camera.Projection
            };
            // SharpDX matrices are row-major, while HLSL constant buffers default to column-major,
            // so the constants are transposed before upload.
            constants.Transpose();
            deviceContext.UpdateSubresource(ref constants, shader.PerFrameBuffer);
            shader.Apply(deviceContext);
            mesh.Render(deviceContext);
        }
    }
}
