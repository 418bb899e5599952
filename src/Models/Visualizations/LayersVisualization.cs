/*
 * Draws an audio-reactive 3D scene of boxes driven by a 64-entry spectrum, with a shadow map and a
 * blurred light pass that a post-process adds back onto the frame. Start builds the spectrum, FFT,
 * elements, camera, light and shadow matrices, then the size-independent and the size-dependent
 * GPU resources, and only then starts the timer; Stop releases them in the reverse order. Each
 * TimerTick refreshes the spectrum, advances the elements and rebuilds two meshes (a normal one
 * and a light one). It then moves the camera and runs Draw on the UI thread. Draw renders the
 * shadow map, the blur, the background, the boxes and the post-process, then presents.
 */
using Obdera.Common;
using Obdera.Models.DX;
using Obdera.Models.Visualizations.Cube;
using Obdera.Models.Visualizations.Layers;
using Obdera.Models.Visualizations.Layers.ConstantBuffers;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Core;
using Utilities = Obdera.Common.Utilities;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;

namespace Obdera.Models.Visualizations
{
    public class LayersVisualization : Visualization3D, IVisualization
    {
        public Uri IconPath { get { return new Uri("ms-appx:///Visual-resources/Layers/Layers.png"); } }
        public bool IsPremium { get { return false; } }
        public string Name { get { return "Layers"; } }

        #region Fields

        /// <summary>
        /// Capacity of each mesh: InitRenderMesh allocates 1500 * 4 = 6000 vertices and 1500 * 6 =
        /// 9000 indices.
        /// </summary>
        private const int max_quads = 1500;
        /// <summary>
        /// With samplesPerMag at 4, PopulateSpectrum reads 128 * 4 = 512 samples, matching the FFT
        /// size set in Start, and each entry averages 4 bins, so bins 0 to 255 are used.
        /// </summary>
        private const int spectrumLength = 64;
        /// <summary>
        /// Persists between ticks so old peaks can decay instead of being overwritten.
        /// </summary>
        private double[] spectrum;
        private const int samplesPerMag = 4;


        private Common.FFT FFT;

        private Elements elements;
        private DateTime lastUpdateTime;
        /// <summary>
        /// Seconds between the last two ticks, shared by elements.Update and UpdateCamera.
        /// </summary>
        private float elapsedSeconds;
        private float cameraRotationAngle;

        private Camera camera;
        private Viewport viewport;

        private Layers.ConstantBuffers.DirectionalLight light;

        // Depth states
        private DepthStencilState defaultDepthState;
        private DepthStencilState disabledDepthState;
        private DepthStencilView depthStencilView;
        private BlendState addBlendState;
        private BlendState defaultBlendState;

        // Layers shader.
        private LayersShader shader;
        private PostProcessShader postProcessShader;
        private RenderMesh renderMesh;
        private RenderMesh lightRenderMesh;
        private RectMesh rectMesh;

        // Render targets & effects.
        private SharpRenderTarget[] blurRenderTarget;
        private TextureShader blurShader;
        // Shadow map
        private ShadowMap shadowMap;
        /// <summary>
        /// lightViewProj drives the shadow-map pass; shadowTransform also maps into texture space
        /// and goes to the box shader for sampling.
        /// </summary>
        private Matrix lightViewProj;
        private Matrix shadowTransform;

        private CustomBackgroundDX customBackground;
        #endregion

        public override void Start(float width, float height)
        {
            // The setup below uses the inherited device and back-buffer fields, so the base runs
            // first.
            base.Start(width, height);

            // init custom stuff
            spectrum = new double[spectrumLength];
            FFT = new Common.FFT(512);

            elements = new Elements(spectrumLength);

            // Must come before InitContextResources, which assigns camera.Projection.
            InitCamera();

            light = InitLight();

            // Reads light.Direction, so InitLight has to run first.
            BuildShadowTransform();
            // Both slots are filled by InitContextResources; ClearContextResources iterates the
            // array without a null check, so it must exist before any clear.
            blurRenderTarget = new SharpRenderTarget[2];

            InitDeviceResources();
            InitContextResources();
            customBackground = new CustomBackgroundDX(device, backBufferTexture);

            // Set just before the timer starts so the first tick's elapsed time stays small.
            lastUpdateTime = DateTime.Now;
            StartTimer();
        }

        public override void Stop()
        {
            customBackground.Dispose();
            ClearContextResources();
            ClearDeviceResources();
            base.Stop();
        }

        /// <summary>
        /// Run when the screen is resized - regenerate the required variables.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public override void SizeChanged(float width, float height)
        {
            // Clear the resolution dependent resources.
            ClearContextResources();

            // Sits between clear and rebuild so InitContextResources sizes the shadow map,
            // viewport, projection and blur targets from the new Width and Height.
            base.SizeChanged(width, height);

            InitContextResources();
            customBackground.UpdateResources(backBufferTexture);
        }

        protected override async Task TimerTick()
        {
            // Runs first because the mesh updates below read the spectrum for box heights.
            PopulateSpectrum(samplesPerMag);
            elapsedSeconds = (float)(DateTime.Now - lastUpdateTime).TotalSeconds;
            lastUpdateTime = DateTime.Now;
            elements.Update(elapsedSeconds);
            UpdateRenderMesh(renderMesh, false);
            UpdateRenderMesh(lightRenderMesh, true);
            UpdateCamera();
            // Meshes are rebuilt on the timer path; only the GPU drawing is marshalled to the UI
            // dispatcher and awaited.
            await UI.RunAsync(Draw);
        }


        /// <summary>
        ///	Populates the spectrum array with fft data
        /// </summary>
        private void PopulateSpectrum(int multiplier)
        {
            //create fft windows
            int sampleCount = 128 * multiplier;
            Complex[] samples = ReadResampledSamples(sampleCount, 32000);

            // Returning here also skips the fade, so with no audio the bars hold their last
            // values.
            if (samples == null || samples.Length == 0) return;

            // do fft
            Complex[] fs = FFT.fft(samples);

            // Extract the spectrum from FFT
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            // Compensates for missed ticks: with 0.85 and 2 skipped frames the factor is 0.85^3 ≈
            // 0.614, roughly what three normal ticks would apply.
            if (SkippedFrames > 0) dampingRatio = Math.Pow(dampingRatio, SkippedFrames + 1);

            for (int i = 0; i < spectrum.Length; i++)
            {
                // Make old spectrum values fade out over time
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                // Get average magnitude out of {multiplier} values
                double avg = 0;
                // Entry i averages bins i*4 to i*4+3 after weighting them by HammingTable; for
                // example, i = 2 uses bins 8 to 11.
                for (int j = 0; j < multiplier; j++)
                {
                    int currentIndex = (i * multiplier) + j;
                    avg += (fs[currentIndex] * FFT.HammingTable[currentIndex]).Magnitude;
                }
                avg /= multiplier;

                // Peak hold: a louder value replaces the entry at once, while quieter input only
                // lets it decay.
                if (spectrum[i] < avg)
                {
                    spectrum[i] = avg;
                }
            }
        }

        private void InitCamera()
        {
            // Range spans 4π because the camera height uses half the angle, so this randomises
            // both orbit and height phase.
            cameraRotationAngle = Utilities.RandomBetween(0, 4f * (float)Math.PI);
            camera = new Camera
            {
                Position = new Vector3(-3.0f, 10, -10),
                Target = Vector3.Zero,
                Up = Vector3.UnitY
            };
            camera.Calculate();
        }

        private void UpdateCamera()
        {
            // The % binds to the increment alone, so the angle advances 2π per 60 seconds and is
            // not wrapped.
            cameraRotationAngle += (elapsedSeconds) * (2.0f * (float)Math.PI) / 60.0f % (2.0f * (float)Math.PI);
            // X swings ±3 and Z ±10 along an ellipse, while height runs 5 to 15 at half the orbit
            // rate, one full cycle every two minutes.
            camera.Position = new Vector3((float)Math.Sin(cameraRotationAngle) * -3.0f,
                (float)Math.Cos(cameraRotationAngle / 2.0f) * 5.0f + 10,
                (float)Math.Cos(cameraRotationAngle) * -10.0f);
            camera.Calculate();
        }

        private static Layers.ConstantBuffers.DirectionalLight InitLight()
        {
            // Direction (0.5, -1, 0.5) normalises to about (0.408, -0.816, 0.408).
            return new Layers.ConstantBuffers.DirectionalLight
            {
                Ambient = Color.White,
                Diffuse = Color.White,
                Specular = Color.White,
                Direction = Vector3.Normalize(new Vector3(0.5f, -1f, 0.5f))
            };
        }

        private void BuildShadowTransform()
        {
            // Places the light 90 units back along its direction, looking at the origin, and fits
            // an orthographic box of half-size 45 around it.
            const float sceneRadius = 45.0f;
            Vector3 lightDir = light.Direction;
            Vector3 lightPos = -90.0f * lightDir;
            Vector3 targetPos = Vector3.Zero;
            Vector3 lightUp = Vector3.UnitY;
            Matrix lightView = Matrix.LookAtLH(lightPos, targetPos, lightUp);

            // Transform bounding sphere to light space.
            Vector3 sphereCenterLS = Vector3.TransformCoordinate(targetPos, lightView);

            // Ortho frustum in light space encloses scene.
            float l = sphereCenterLS.X - sceneRadius;
            float b = sphereCenterLS.Y - sceneRadius;
            float n = sphereCenterLS.Z - sceneRadius;
            float r = sphereCenterLS.X + sceneRadius;
            float t = sphereCenterLS.Y + sceneRadius;
            float f = sphereCenterLS.Z + sceneRadius;
            Matrix lightProj = Matrix.OrthoOffCenterLH(l, r, b, t, n, f);

            // Transform NDC space [-1,+1]^2 to texture space [0,1]^2
            var toTexSpace = new Matrix
                      (
                          0.5f, 0.0f, 0.0f, 0.0f,
                          0.0f, -0.5f, 0.0f, 0.0f,
                          0.0f, 0.0f, 1.0f, 0.0f,
                          0.5f, 0.5f, 0.0f, 1.0f
                      );

            lightViewProj = lightView * lightProj;
            shadowTransform = lightView * lightProj * toTexSpace;
        }

        private void ClearDeviceResources()
        {
            // Null-conditional calls let this run even if some resources were never created.
            renderMesh?.Dispose();
            lightRenderMesh?.Dispose();
            shader?.Dispose();

            // Blend states.
            addBlendState?.Dispose();
            defaultBlendState?.Dispose();

            // Render target.
            rectMesh?.Dispose();
            postProcessShader?.Dispose();

            //depth states
            defaultDepthState?.Dispose();
            disabledDepthState?.Dispose();

            // Blur
            blurShader?.Dispose();
        }

        private void InitDeviceResources()
        {
            renderMesh = InitRenderMesh();
            // Two meshes share the same index layout; one holds the normal geometry, the other the
            // light variant used for the blur.
            lightRenderMesh = InitRenderMesh();
            // Create effects & load shaders.
            shader = new LayersShader(device);
            blurShader = new TextureShader(device);
            // Init blend mode.
            BlendStateDescription blendStateDescription = CreateAddBlendDescription();
            addBlendState = new BlendState(device, blendStateDescription);

            defaultBlendState = new BlendState(device, BlendStateDescription.Default());
            // Create the script quad, that we use to render our scene.
            rectMesh = new RectMesh(device);
            postProcessShader = new PostProcessShader(device);
            // Depth states.
            defaultDepthState = new DepthStencilState(device, DepthStencilStateDescription.Default());
            // Depth test off for the full-screen post-process quad, which must not be hidden by
            // the boxes' depth.
            var depthDesc = new DepthStencilStateDescription
            {
                IsDepthEnabled = false,
                IsStencilEnabled = false,
            };
            disabledDepthState = new DepthStencilState(device, depthDesc);
        }

        /// <summary>
        /// Blends as result = src * srcColor + dest, brightening the frame by roughly the square of
        /// the source colour.
        /// </summary>
        private static BlendStateDescription CreateAddBlendDescription()
        {
            var blendStateDescription = BlendStateDescription.Default();
            blendStateDescription.RenderTarget[0].BlendOperation = BlendOperation.Add;
            blendStateDescription.RenderTarget[0].SourceBlend = BlendOption.SourceColor;
            blendStateDescription.RenderTarget[0].DestinationBlend = BlendOption.One;
            blendStateDescription.RenderTarget[0].IsBlendEnabled = true;
            return blendStateDescription;
        }

        private RenderMesh InitRenderMesh()
        {
            int[] indices;
            Vertex[] vertices;
            indices = new int[max_quads * 6];
            vertices = new Vertex[max_quads * 4];
            int indexBufferCounter = 0;
            // Quad i uses vertices 4i to 4i+3 as triangles (0, 1, 2) and (2, 3, 0); quad 2, for
            // example, gets 8, 9, 10, 10, 11, 8. Vertices stay default until UpdateRenderMesh
            // fills them.
            for (int i = 0; i < max_quads; i++)
            {
                var firstVertex = 4 * i;
                indices[indexBufferCounter++] = firstVertex;
                indices[indexBufferCounter++] = 1 + firstVertex;
                indices[indexBufferCounter++] = 2 + firstVertex;

                indices[indexBufferCounter++] = 2 + firstVertex;
                indices[indexBufferCounter++] = 3 + firstVertex;
                indices[indexBufferCounter++] = firstVertex;
            }
            return new RenderMesh(device, vertices, indices);
        }

        private void UpdateRenderMesh(RenderMesh mesh, bool isLight)
        {
            // Counts reset each tick; AddBox appends from zero.
            mesh.VertexCount = 0;
            mesh.IndexRenderCount = 0;
            // Twice the mean of the first four entries; values 1, 2, 3, 2 give 2 * 2 = 4.
            double scale = spectrum.Take(samplesPerMag).DefaultIfEmpty(0).Average() * 2;
            foreach (var ele in elements.List)
            {
                // Stops once fewer than 24 free vertex slots remain before the next AddBox.
                if (mesh.VertexCount > (mesh.Vertices.Length - 24)) break; // to prevent crashes.

                // A null entry ends the whole update, not just that element.
                if (ele == null)
                {
                    return;
                }
                // ele.Id indexes the spectrum, so it must lie in 0 to 63.
                MeshHelper.AddBox(mesh, ele, isLight, (float)spectrum[ele.Id], scale);
            }
        }

        private void ClearContextResources()
        {
            depthStencilView?.Dispose();
            shadowMap?.Dispose();

            foreach (SharpRenderTarget target in blurRenderTarget)
                target.Dispose();
        }

        private void InitContextResources()
        {
            // Square map twice the larger dimension; 1920x1080 gives 3840x3840.
            int shadowMapSize = (int)Math.Ceiling(Math.Max(Width, Height)) * 2;
            shadowMap = new ShadowMap(device, shadowMapSize, shadowMapSize);

            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);
            viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height), 0f, 1f);
            // 60° vertical field of view with aspect Width / Height.
            camera.Projection = Matrix.PerspectiveFovLH(MathUtil.Pi / 3.0f, Width / Height, 0.01f, 1000.0f);
            for (int i = 0; i < 2; i++)
            {
                // Quarter resolution; 1920x1080 gives 480x270 blur targets.
                blurRenderTarget[i] = new SharpRenderTarget(device, (int)(Width / 4), (int)(Height / 4));
            }
        }

        private void Draw()
        {
            // Skips the frame when there is no device context.
            if (deviceContext == null) return;
            // Set the default states.
            deviceContext.OutputMerger.DepthStencilState = defaultDepthState;

            // Order matters: the shadow map must exist before the boxes sample it, and the blur
            // must finish before the post-process reads blurRenderTarget[0].
            RenderShadowMap();
            RenderBlur();

            deviceContext.Rasterizer.SetViewport(viewport);
            // The shadow and blur passes rebound targets and viewport, so the back buffer is
            // restored here.
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
            deviceContext.ClearRenderTargetView(renderTargetView, Color.Black);
            // Draw background piccy
            customBackground.TryDraw(Width, Height, true);

            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1, 0);
            // Re-applied because RenderBlur left lightRenderMesh bound.
            renderMesh.Apply(deviceContext);
            RenderBoxes(renderMesh);
            // The post-process quad must draw regardless of box depth.
            deviceContext.OutputMerger.DepthStencilState = disabledDepthState;
            RenderPostProcess();

            TryPresent();
        }

        /// <summary>
        /// Draws the normal mesh from the light with lightViewProj into the cleared shadow map.
        /// </summary>
        private void RenderShadowMap()
        {
            renderMesh.Apply(deviceContext);
            shadowMap.ApplyAndClear(deviceContext);
            var perFrameCB = new ShadowPerFrame(lightViewProj);
            deviceContext.UpdateSubresource(ref perFrameCB, shadowMap.Shader.PerFrameBuffer);
            renderMesh.Render(deviceContext);
        }

        private void RenderBlur()
        {
            // The light mesh is first drawn with the camera into target 0.
            lightRenderMesh.Apply(deviceContext);
            blurRenderTarget[0].Apply(deviceContext);
            blurRenderTarget[0].Clear(deviceContext, Color.Black);
            RenderBoxes(lightRenderMesh);

            // ScreenSize is the blur target's size, not the window's.
            var perFrame = new Cube.ConstantBuffers.TexturePerFrame
            {
                ScreenSize = new Vector2(blurRenderTarget[0].Width, blurRenderTarget[0].Height),
                Exposure = 1,
            };
            deviceContext.UpdateSubresource(ref perFrame, blurShader.PerFrameBuffer);

            // Pass 0 reads target 0 into target 1 with the default blur, and pass 1 reads target 1
            // back into target 0 with the vertical blur, so the result ends in target 0.
            for (int i = 0; i < 2; ++i)
            {
                if (i == 0)
                    blurShader.Apply(deviceContext);
                else
                    blurShader.ApplyVerticalBlur(deviceContext);

                blurRenderTarget[1 - i].Apply(deviceContext);
                blurRenderTarget[1 - i].Clear(deviceContext, Color.Black);
                deviceContext.PixelShader.SetShaderResource(0, blurRenderTarget[i].Resource);
                rectMesh.Apply(deviceContext);
                RectMesh.Render(deviceContext);
            }
        }

        private void RenderPostProcess()
        {
            // Light position at the screen centre for the scatter effect on the blurred light
            // image.
            var scatterConstants = new ScatterConstants
            {
                ScreenLightPos = new Vector2(0.5f, 0.5f),
                Decay = 0.999f,
                Density = 0.9f,
                Exposure = 0.75f,
                Weight = 0.15f,
            };
            deviceContext.UpdateSubresource(ref scatterConstants, postProcessShader.ConstantBuffer);
            postProcessShader.Apply(deviceContext);
            deviceContext.PixelShader.SetShaderResource(0, blurRenderTarget[0].Resource);
            rectMesh.Apply(deviceContext);
            // Added onto the back buffer, then the default blend is restored so later opaque
            // passes are unaffected.
            deviceContext.OutputMerger.SetBlendState(addBlendState);
            RectMesh.Render(deviceContext);
            deviceContext.OutputMerger.SetBlendState(defaultBlendState);
        }

        private void RenderBoxes(RenderMesh mesh)
        {
            // Identity world makes WorldInverseTranspose the identity too.
            var world = Matrix.Identity;
            var perFrame = new PerFrame
            {
                World = world,
                WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(world)),
                WorldViewProjection = world * camera.ViewMatrix * camera.Projection,
                EyePosition = camera.Position,
                Light = light,
                ShadowTransform = shadowTransform
            };
            // Transposed before upload, since HLSL constant buffers default to column-major
            // matrices.
            perFrame.Transpose();
            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);

            shader.Apply(deviceContext);
            // Binds the shadow map at slot 0 so the shader can shade with shadowTransform.
            deviceContext.PixelShader.SetShaderResource(0, shadowMap.Resource);
            mesh.Render(deviceContext);
        }
    }
}
