/*
 * Generates an animated tunnel as a triangle list built on the CPU. Each frame, Update recomputes
 * a grid of points (rings around the tunnel by depth along it) from a time counter and expands
 * every grid cell into two triangles with scrolling texture coordinates. Apply binds the dynamic
 * vertex buffer and uploads the whole vertex array, and the static Render issues the draw. Per
 * frame the order is Update, then Apply, then Render, with a matching shader and input layout
 * already bound.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Tunnel
{
    public class TunnelMesh : IDisposable
    {
        #region [R]

        /// <summary>
        /// Dynamic with CPU write access so Apply can overwrite it every frame by mapping.
        /// </summary>
        private Buffer vertexBuffer;

        #endregion

        #region [P]

        private readonly Vertex[] vertices;
        /// <summary>
        /// Indexed [ring position, depth]; there are segment_count + 1 ring positions so that the
        /// last one, at angle 2π, closes the seam of the last segment.
        /// </summary>
        private readonly Vector3[,] points;

        private const int tunnel_len = 112;
        private const int vertices_per_quad = 6;
        private const int segment_count = 40;
        private const int vertices_count = 26880;
        /// <summary>
        /// textureOffset grows by 1 for every 120 units of counter.
        /// </summary>
        private const float texture_speed = 0.008333334f;

        public bool BackwardMoving { get; set; }

        #endregion

        public TunnelMesh(Device device)
        {
            vertices = new Vertex[vertices_count];
            points = new Vector3[segment_count + 1, tunnel_len];

            var vertexBufferDesciption = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = Vertex.Stride * vertices.Length
            };

            // The buffer starts with the array's default (all-zero) vertices; real geometry
            // arrives only after Update and Apply.
            vertexBuffer = Buffer.Create(device, vertices, vertexBufferDesciption);
        }

        #region [R] Behaviors

        public void Update(float counter)
        {
            // Points must be computed first because UpdateVertices reads them.
            UpdatePoints(counter);
            UpdateVertices(counter);
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            // The binding stride comes from Utilities.SizeOf<Vertex> while the buffer was sized
            // with Vertex.Stride, so the two must stay equal.
            var vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);

            DataStream stream;
            // WriteDiscard hands back fresh memory, so the GPU can keep reading last frame's
            // contents while the whole array is rewritten.
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(vertices, 0, vertices.Length);
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            stream.Dispose();
        }

        /// <summary>
        /// Static because it uses only the constant vertex count; it depends on Apply having bound
        /// this mesh's buffer.
        /// </summary>
        public static void Render(DeviceContext deviceContext)
        {
            deviceContext.Draw(vertices_count, 0);
        }

        #endregion

        private void UpdatePoints(float counter)
        {
            // Ring position i sits at angle i·2π/40; for example, i = 10 gives π/2, so the
            // unshifted ring point is (0, 3), on a circle of radius 3.
            for (int i = 0; i <= segment_count; ++i)
            {
                /*
                vertex_count  - segment_count
                tunnel_lenght - vertices_count
                Divided by = (PI * 2.0 / 40) ~ 0.15707963267948966
                //*/

                double angle = 0.15707963267948966 * i;

                // The ring's center drifts with slow sine and cosine terms of counter, moving the
                // whole tunnel around.
                double ringX = 3.0 * Math.Cos(angle) - 4.0 * Math.Sin(counter / 29) -
                               Math.Cos(counter / 13);
                double ringY = 3.0 * Math.Sin(angle) - 3.0 * Math.Cos(counter / 33) -
                               Math.Sin(counter / 17);

                for (int j = 0; j < tunnel_len; ++j)
                {
                    // Each depth j shifts the phase by 2j, so rings further along are displaced
                    // differently and the tunnel curves; z is simply j.
                    double x = ringX + 2.5 * Math.Sin((counter + 2 * j) / 29) + Math.Cos((counter + 2 * j) / 13);
                    double y = ringY + 2.5 * Math.Cos((counter + 2 * j) / 33) + Math.Sin((counter + j) / 17);
                    points[i, j] = new Vector3((float)x, (float)y, j);
                }
            }
        }

        private void UpdateVertices(float counter)
        {
            int index = 0;

            // Flips the sign of the texture offset so the texture scrolls the opposite way along
            // the tunnel.
            int backward = this.BackwardMoving ? -1 : 1;

            float textureOffset = counter * texture_speed * backward;

            for (int k = 0; k < tunnel_len - 1; ++k)
            {
                // The texture coordinate along depth repeats every 48 depth steps; for example, k
                // = 48 gives 1 + textureOffset.
                float sTexture1 = (float)k / 48 + textureOffset;
                float sTexture2 = (float)(k + 1) / 48 + textureOffset;

                for (int i = 0; i < segment_count; ++i)
                {
                    // Around the ring the coordinate spans 0 to 1 over 40 segments and rotates by
                    // counter/50 segments.
                    float hTexture1 = (i + counter / 50.0f) / 40.0f;
                    float hTexture2 = (i + 1 + counter / 50.0f) / 40.0f;

                    var a = new Vertex(points[i, k + 1], new Vector2(hTexture1, sTexture2)); // elev. abajo  | esq1
                    var b = new Vertex(points[i + 1, k + 1], new Vector2(hTexture2, sTexture2)); // elev. ariba | esq2
                    var c = new Vertex(points[i + 1, k], new Vector2(hTexture2, sTexture1)); // elev. ariba | esq3
                    var d = new Vertex(points[i, k], new Vector2(hTexture1, sTexture1)); // elev. abajo  | esq4

                    // The quad becomes triangles a-b-c and c-d-a, which share the a–c diagonal;
                    // their winding decides which side faces the viewer under back-face culling.
                    vertices[index++] = a;
                    vertices[index++] = b;
                    vertices[index++] = c;
                    vertices[index++] = c;
                    vertices[index++] = d;
                    vertices[index++] = a;
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the GPU buffer needs explicit release; the vertex and point arrays are managed
            // memory.
            Utilities.Dispose(ref vertexBuffer);
        }

        #endregion
    }
}
