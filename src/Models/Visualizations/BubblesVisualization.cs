using Obdera.Models.DX;
using Obdera.Models.Visualizations.Bubbles;
using Obdera.Models.Visualizations.Bubbles.ConstantBuffers;
using Obdera.Views.Params;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Core;
using Obdera.Common;
using Obdera.Common.DXUtils;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Color = SharpDX.Color;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using Resource = SharpDX.Direct3D11.Resource;
using Utilities = SharpDX.Utilities;
using Vector3 = SharpDX.Vector3;

namespace Obdera.Models.Visualizations
{
    public class BubblesVisualization : Visualization3D, IVisualization
    {
        /// <summary>
        /// Parameters of this visualization.
        /// </summary>
        private BubblesParams parameters;
        /// <summary>
        /// Number of spectrum's magnitudes.
        /// </summary>
        const int spectrumLength = 128;
        /// <summary>
        /// Spectrum of audio samples.
        /// </summary>
        double[] spectrum;
        /// <summary>
        /// How many samples are used to compute one magnitude of spectrum.
        /// </summary>
        const int samplesPerMag = 2;
        /// <summary>
        /// Instance of FFT class, that computes Fast Fourier Transformation.
        /// </summary>
        FFT FFT;
        /// <summary>
        /// System of bubbles that can be moved and updated over time.
        /// </summary>
        BubbleSystem bubbleSystem;
        /// <summary>
        /// Mesh that is rendered on screen.
        /// </summary>
        RenderMesh renderMesh;
        /// <summary>
        /// Number of vertical layers in a sphere.
        /// </summary>
        const int sphere_vertical = 16;
        /// <summary>
        /// Number of horizontal sectors in a sphere.
        /// </summary>
        const int sphere_horizontal = 22;
        /// <summary>
        /// Mesh of one bubble.
        /// </summary>
        SphereMesh sphereMesh;
        /// <summary>
        /// Graphics viewport.
        /// </summary>
        Viewport viewport;
        /// <summary>
        /// Directional light that casts shadows.
        /// </summary>
        DirectionalLight light;
        /// <summary>
        /// Material Specular color.
        /// </summary>
        Color4 matSpecular;
        /// <summary>
        /// Projection camera.
        /// </summary>
        Camera camera;
        /// <summary>
        /// Shader, that that is used to render each frame.
        /// </summary>
        BubbleShader shader;
        /// <summary>
        /// Depth/Stencil buffer view.
        /// </summary>
        DepthStencilView depthStencilView;
        /// <summary>
        /// Map of shadows.
        /// </summary>
        ShadowMap shadowMap;
        /// <summary>
        /// Projection matrix, from the viewpoint of the light source.
        /// </summary>
        Matrix lightViewProj;
        /// <summary>
        /// Used for current objects transformation into the light-projective Texture Space.
        /// </summary>
        Matrix shadowTransform;
        /// <summary>
        /// Instance of class that owns user's background.
        /// </summary>
        CustomBackgroundDX customBackground;

        public Uri IconPath
        {
            get { return new Uri("ms-appx:///Visual-resources/Bubbles/Bubbles.png"); }
        }

        /// <summary>
        /// Check if visualization is premium.
        /// </summary>
        public bool IsPremium
        {
            get { return false; }
        }

        /// <summary>
        /// Name of the visualization.
        /// </summary>
        public string Name
        {
            get { return "Bubbles"; }
        }

        /// <summary>
        /// Page of visualization's params.
        /// </summary>
        public override Type ParamsPage
        {
            get { return typeof(BubblesParamsPage); }
        }

        /// <summary>
        /// The function that is called when visualization page is loaded.
        /// </summary>
        /// <param name="width">Width of CanvasControl.</param>
        /// <param name="height">Height of CanvasControl.</param>
        public override void Start(float width, float height)
        {
            base.Start(width, height);
            parameters = new BubblesParams();
            spectrum = new double[spectrumLength];
            FFT = new FFT(512);
            light = InitLight();
            matSpecular = new Color4(1, 1, 1, 12);
            camera = InitCamera();
            BuildShadowTransform();
            // One bubble is created for each spectrum bin. UpdateRenderMesh indexes spectrum by
            // bubble index and relies on the two matching.
            bubbleSystem = new BubbleSystem(spectrumLength);
            sphereMesh = new SphereMesh(sphere_vertical, sphere_horizontal, Vector3.Zero, 1, 0);
            InitDeviceResources();
            InitContextResources();
            // Requires device and backBufferTexture from base.Start, so it is created after the
            // device resources.
            customBackground = new CustomBackgroundDX(device, backBufferTexture);
            StartTimer();
        }

        /// <summary>
        /// The function that is called when visualization page is closed.
        /// </summary>
        public override void Stop()
        {
            customBackground?.Dispose();
            ClearContextResources();
            ClearDeviceResources();
            base.Stop();
        }

        /// <summary>
        /// The function that is called when visualization is resumed. Reloads parameters.
        /// </summary>
        public override void Resume()
        {
            base.Resume();
            parameters = new BubblesParams();
            UpdateMeshColors();
        }

        /// <summary>
        /// The function that is called when CanvasControl's size has changed.
        /// </summary>
        /// <param name="width">New width of CanvasControl.</param>
        /// <param name="height">New height of CanvasControl.</param>
        public override void SizeChanged(float width, float height)
        {
            // Depth and shadow resources depend on the size, so they are released before the base
            // class resizes the buffers and rebuilt afterwards.
            ClearContextResources();
            base.SizeChanged(width, height);
            InitContextResources();
            customBackground?.UpdateResources(backBufferTexture);
        }

        /// <summary>
        /// The function that calls every tick of the timer.
        /// </summary>
        /// <returns>Task that can be awaited.</returns>
        protected async override Task TimerTick()
        {
            PopulateSpectrum(samplesPerMag);
            double max = spectrum.Max();
            // Rescales the whole spectrum so that its peak is exactly 3 whenever it exceeds 3.
            // This keeps the relative shape. For example, a peak of 6 halves every value.
            if (max > 3)
            {
                var norm = max / 3;
                for (int i = 0; i < spectrum.Length; i++)
                {
                    spectrum[i] /= norm;
                }
            }

            bubbleSystem.UpdateBubbles(spectrum);
            await Obdera.Common.UI.RunAsync(Draw);
        }


        /// <summary>
        /// Populates spectrum of samples.
        /// </summary>
        /// <param name="multiplier">Number of samples per one magnitude of spectrum.</param>
        void PopulateSpectrum(int multiplier)
        {
            const int averaging = 256;
            int resolution = averaging * multiplier;
            // The read size is 256 * 2 = 512, matching FFT(512), and it covers the 128 bins * 2
            // entries read below.
            Complex[] samples = ReadResampledSamples(resolution, 32000);
            if (samples == null || samples.Length == 0)
            {
                return;
            }
            Complex[] fft = FFT.fft(samples);
            // Same decay as the other visualization: one multiplication for each skipped frame
            // plus the current one, and values at or below 0.1 snap to zero.
            double dampingRatio = Settings.Current.IsCustomDampingRatio ? Settings.Current.DampingRatio : 0.85;
            if (SkippedFrames > 0)
            {
                dampingRatio = Math.Pow(dampingRatio, (SkippedFrames + 1));
            }
            for (int i = 0; i < spectrum.Length; i++)
            {
                spectrum[i] = spectrum[i] > 0.1 ? spectrum[i] * dampingRatio : 0;
                double mag = 0;
                for (int j = 0; j < multiplier; j++)
                {
                    int index = i * multiplier + j;
                    mag += (fft[index] * (Complex)FFT.HammingTable[index]).Magnitude;
                }
                mag /= multiplier;
                if (spectrum[i] < mag)
                {
                    spectrum[i] = mag;
                }
            }
        }

        /// <summary>
        /// Builds shadow transform.
        /// </summary>
        void BuildShadowTransform()
        {
            // Only the first "main" light casts a shadow.
            Vector3 lightDir = light.Direction;
            // The light is placed 30 units back along its direction, looking at the origin. The
            // ortho box is ±15 around the target in light space, so only geometry inside that
            // 30-unit cube gets shadowed.
            Vector3 lightPos = -30 * lightDir;
            Vector3 targetPos = Vector3.Zero;
            Vector3 lightUp = Vector3.UnitY;
            var V = Matrix.LookAtLH(lightPos, targetPos, lightUp);
            var lightSpacePos = Vector3.TransformCoordinate(targetPos, V);
            float left = lightSpacePos.X - 15;
            float bottom = lightSpacePos.Y - 15;
            float near = lightSpacePos.Z - 15;
            float right = lightSpacePos.X + 15;
            float top = lightSpacePos.Y + 15;
            float far = lightSpacePos.Z + 15;
            var P = Matrix.OrthoOffCenterLH(left, right, bottom, top, near, far);
            // Maps clip space x,y in [-1,1] to texture u,v in [0,1], with y flipped, so shadow-map
            // lookups use texture coordinates.
            Matrix orthoSpace = new Matrix
            {
                M11 = 0.5f,
                M22 = -0.5f,
                M33 = 1,
                M41 = 0.5f,
                M42 = 0.5f,
                M44 = 1
            };
            lightViewProj = V * P;
            shadowTransform = V * P * orthoSpace;
        }

        /// <summary>
        /// Initializes projective camera.
        /// </summary>
        /// <returns>New instance of Camera.</returns>
        static Camera InitCamera()
        {
            Camera result = new Camera
            {
                Position = new Vector3(0, 0, -15),
                Target = new Vector3(0, 0, 0),
                Up = Vector3.UnitY
            };
            result.Calculate();
            return result;
        }

        /// <summary>
        /// Initializes light, from which will be cast shadows.
        /// </summary>
        /// <returns>New instance of DirectionalLight.</returns>
        static DirectionalLight InitLight()
        {
            return new DirectionalLight
            {
                Ambient = new Color4(1f, 1f, 1f, 1f),
                Diffuse = new Color4(1.3f, 1.3f, 1.3f, 1.0f),
                Specular = new Color(0.5f, 0.5f, 0.5f),
                Direction = Vector3.Normalize(new Vector3(0.25f, -0.25f, 0.25f))
            };
        }

        /// <summary>
        /// Updates colors of the meshes.
        /// </summary>
        void UpdateMeshColors()
        {
            // Before InitDeviceResources has run there are no vertices to colour, so this does
            // nothing.
            if (renderMesh == null)
            {
                return;
            }
            var color1 = Tools.ColorFromUI(parameters.Color1).ToVector3();
            var color2 = Tools.ColorFromUI(parameters.Color2).ToVector3();
            float r = color1.X, g = color1.Y, b = color1.Z;
            // The colour steps linearly from Color1 towards Color2 over the bubbles. The last
            // bubble gets Color1 plus 127/128 of the difference.
            float deltaR = (color2.X - color1.X) / spectrumLength, deltaG = (color2.Y - color1.Y) / spectrumLength, deltaB = (color2.Z - color1.Z) / spectrumLength;
            int vertIndex = 0;
            for (int i = 0; i < bubbleSystem.Bubbles.Length; i++)
            {
                Color diffuse = new Color(r, g, b);
                r += deltaR;
                g += deltaG;
                b += deltaB;
                // Every bubble adds exactly sphereMesh.Vertices.Length vertices, because all
                // bubbles were built with the same layer and sector counts. vertIndex relies on
                // that to stay in step with the render mesh.
                for (int j = 0; j < sphereMesh.Vertices.Length; j++)
                {
                    renderMesh.Vertices[vertIndex].Diffuse = diffuse;
                    vertIndex++;
                }
            }
        }

        /// <summary>
        /// Updates bubble mesh, before it's going to be rendered.
        /// </summary>
        void UpdateRenderMesh()
        {
            int vertIndex = 0;
            for (int i = 0; i < bubbleSystem.Bubbles.Length; i++)
            {
                float radius = bubbleSystem.Bubbles[i].Radius;
                Vector3 position = bubbleSystem.Bubbles[i].Position;
                // The ambient brightness follows the bubble's bin. It reaches 1 at a magnitude of
                // 1.5 and stays at 1 above that.
                float colorFactor = Math.Min(1, (float)spectrum[i] / 1.5f);
                Color ambient = new Color(colorFactor);
                for (int j = 0; j < sphereMesh.Vertices.Length; j++)
                {
                    // Vertices are rebuilt each frame from the unit sphere's normals, scaled by
                    // the radius and offset by the position. This works because the unit sphere is
                    // centered at the origin.
                    renderMesh.Vertices[vertIndex].Position = sphereMesh.Vertices[j].Normal * radius + position;
                    renderMesh.Vertices[vertIndex].Ambient = ambient;
                    vertIndex++;
                }
            }
        }

        /// <summary>
        /// Clears device dependent resources.
        /// </summary>
        void ClearDeviceResources()
        {
            shader?.Dispose();
            renderMesh?.Dispose();
        }

        /// <summary>
        /// Initializes device dependent resources.
        /// </summary>
        void InitDeviceResources()
        {
            // Init the shader.
            shader = new BubbleShader(device);
            // Create temporary collections and re-build vertices and indices from each bubble mesh.
            List<Obdera.Models.Visualizations.Bubbles.Vertex> vertices = new List<Obdera.Models.Visualizations.Bubbles.Vertex>();
            List<int> indices = new List<int>();
            for (int i = 0; i < bubbleSystem.Bubbles.Length; i++)
            {
                // The number in sphereMesh constructor is vertex number shift.
                var sphereMesh = new SphereMesh(sphere_vertical, sphere_horizontal, bubbleSystem.Bubbles[i].Position, bubbleSystem.Bubbles[i].Radius, vertices.Count);
                vertices.AddRange(sphereMesh.Vertices);
                indices.AddRange(sphereMesh.Indices);
            }
            //Create render mesh.
            renderMesh = new RenderMesh(device, vertices.ToArray(), indices.ToArray());
            // Apply colors.
            UpdateMeshColors();
        }

        /// <summary>
        /// Clears context dependent resources.
        /// </summary>
        void ClearContextResources()
        {
            Utilities.Dispose(ref depthStencilView);
            shadowMap?.Dispose();
        }

        /// <summary>
        /// Initializes context dependent resources.
        /// </summary>
        void InitContextResources()
        {
            // The shadow map is square, with sides equal to the larger screen side rounded up.
            int sizeShadow = (int)Math.Ceiling(Math.Max(Width, Height));
            shadowMap = new ShadowMap(device, sizeShadow, sizeShadow);
            viewport = new Viewport(0, 0, (int)Math.Ceiling(Width), (int)Math.Ceiling(Height), 0, 1);
            // Create the depth buffer and view.
            depthStencilView = DepthHelper.CreateDepthStencilView(device, SwapChain.Description, backBufferTexture.Description);
            // The aspect ratio comes from the current size, so the projection is recomputed on
            // every resize.
            camera.Projection = Matrix.PerspectiveFovLH((float)(Math.PI / 3), Width / Height, 0.01f, 1000f);
        }

        /// <summary>
        /// Draws one frame.
        /// </summary>
        void Draw()
        {
            // Frames that arrive while the context is absent are skipped.
            if (deviceContext == null)
            {
                return;
            }
            UpdateRenderMesh();
            renderMesh.Apply(deviceContext);
            // The shadow pass comes first. It renders the mesh from the light into the shadow map,
            // which the scene pass then samples in slot 0.
            shadowMap.ApplyAndClear(deviceContext);
            // Update shadow per-frame buffer.
            ShadowPerFrame shadowPerFrame = new ShadowPerFrame(lightViewProj);
            deviceContext.UpdateSubresource(ref shadowPerFrame, shadowMap.Shader.PerFrameBuffer);
            // Render mesh in shadow resource.
            renderMesh.Render(deviceContext);

            // Render scene.
            deviceContext.Rasterizer.SetViewport(viewport);
            deviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
            deviceContext.ClearRenderTargetView(renderTargetView, new Color(20, 25, 30));
            // The background is drawn after the clear and before the depth clear and the bubbles,
            // so the bubbles appear in front of it.
            customBackground.TryDraw(Width, Height, false);
            deviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1, 0);

            // Build world matrix.
            Matrix world = Matrix.Identity;
            // Update per-frame shader buffer.
            PerFrame perFrame = new PerFrame
            {
                World = world,
                WorldInverseTranspose = Matrix.Transpose(Matrix.Invert(world)),
                WorldViewProjection = world * camera.ViewMatrix * camera.Projection,
                Specular = matSpecular,
                EyePosition = camera.Position,
                Light = light,
                ShadowTransform = shadowTransform
            };
            // The matrices are transposed before upload, presumably for the shader's column-major
            // layout.
            perFrame.Transpose();
            deviceContext.UpdateSubresource(ref perFrame, shader.PerFrameBuffer);
            // Apply mesh's buffers.
            shader.Apply(deviceContext);
            deviceContext.PixelShader.SetShaderResource(0, shadowMap.Resource);
            // Render all triangle lists
            renderMesh.Render(deviceContext);
            TryPresent();
        }
    }
}
