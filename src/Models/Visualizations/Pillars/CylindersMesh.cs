/*
 * Draws eight pillar columns, each built from stacked rings whose radii come from the caller's
 * data. Every ring is 24 quads. The index buffer, two triangles per quad, is built once; the
 * vertex array is rebuilt by Update and uploaded to a dynamic buffer in Apply. Render is static
 * and draws a fixed index count, so each frame needs Update, then Apply on the instance, then
 * Render.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Obdera.Models.Visualizations.Pillars
{
    public class CylindersMesh : IDisposable
    {
        private Buffer vertexBuffer;
        private Buffer indexBuffer;
        private readonly Vertex[] vertices;

        #region Constants

        private const int segment_count = 24;
        private const int vertices_per_segment = 4;
        private const int indices_per_segment = 6;
        private const int cylinder_height = 25;
        private const int cylinder_count = 4*2;

        /// <summary>
        /// 4 * 24 * 25 * 8 = 19200 vertices.
        /// </summary>
        private const int vertices_count =
            vertices_per_segment*segment_count*cylinder_height*cylinder_count;

        /// <summary>
        /// 6 * 24 * 25 * 8 = 28800 indices.
        /// </summary>
        private const int indices_count =
            indices_per_segment*segment_count*cylinder_height*cylinder_count; 

        #endregion


        public CylindersMesh(Device device)
        {
            // Create quad
            var indexArray = new int[indices_count];

            int vOffset = 0;

            // Each quad's four vertices v to v+3 become the triangles (0,1,2) and (2,3,0). For
            // example, the quad at vOffset 4 gets the indices 4,5,6,6,7,4.
            for (int indexOffset = 0; indexOffset < indexArray.Length; indexOffset += indices_per_segment)
            {
                indexArray[indexOffset + 0] = vOffset + 0;
                indexArray[indexOffset + 1] = vOffset + 1;
                indexArray[indexOffset + 2] = vOffset + 2;
                indexArray[indexOffset + 3] = vOffset + 2;
                indexArray[indexOffset + 4] = vOffset + 3;
                indexArray[indexOffset + 5] = vOffset + 0;

                vOffset += vertices_per_segment;
            }

            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, indexArray);
            // The vertices start zeroed, so until the first Update every triangle collapses to the
            // origin.
            vertices = new Vertex[vertices_count];
            var bufferDescription = new BufferDescription()
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                SizeInBytes = Utilities.SizeOf<Vertex>() * vertices.Length,
            };

            vertexBuffer = Buffer.Create(device, vertices, bufferDescription);
        }

        /// <summary>
        /// Needs at least eight arrays. Columns 0 to 3 start at y=0 and grow upward; columns 4 to 7
        /// start at y=-1 and grow downward. The offset puts each pair at the corners (+,+), (+,-),
        /// (-,-) and (-,+).
        /// </summary>
        public void Update(System.Collections.Generic.IList<float[]> radiuses, float offset)
        {
            var vIndex = 0;
            vIndex = Update(radiuses[0], vIndex, new Vector3(offset, 0, offset));
            vIndex = Update(radiuses[1], vIndex, new Vector3(offset, 0, -offset));
            vIndex = Update(radiuses[2], vIndex, new Vector3(-offset, 0, -offset));
            vIndex = Update(radiuses[3], vIndex, new Vector3(-offset, 0, offset));

            vIndex = Update(radiuses[4], vIndex, new Vector3(offset, -1, offset), -1);
            vIndex = Update(radiuses[5], vIndex, new Vector3(offset, -1, -offset), -1);
            vIndex = Update(radiuses[6], vIndex, new Vector3(-offset, -1, -offset), -1);
            Update(radiuses[7], vIndex, new Vector3(-offset, -1, offset), -1);
        }

        /// <summary>
        /// Writes 25 rings * 24 quads * 4 = 2400 vertices starting at vIndex and returns the next
        /// free index, so eight calls fill all 19200.
        /// </summary>
        public int Update(float[] radiuses, int vIndex, Vector3 offset, int direction = 1)
        {
            const float cylinderHeight = 0.25f;

            var segmentStart = cylinderHeight*direction;

            for (int k = 0; k < cylinder_height; k++)
            {
                var radius = 1.0f;

                // Radii are read in reverse, with ring k using radiuses[24-k], and missing entries
                // leave the radius at 1. For example, a 3-element array affects only rings 22, 23
                // and 24, and a value of 0.2 gives a radius of 1 + 0.2*5 = 2.
                if (radiuses.Length > cylinder_height - k - 1)
                {
                    // Increase radius
                    radius += radiuses[cylinder_height - k - 1]*5;
                }

                // Ring k spans 0.25k to 0.25(k+1) in the direction given. With direction -1 and
                // k=2 it runs from -0.5 to -0.75, and the offset then moves it down by 1.
                var topHeight = segmentStart*k;
                var bottomHeight = topHeight + segmentStart;

                for (int i = 0; i < segment_count; i++)
                {
                    // Each quad covers 2π/24, or 15 degrees, between phi and phi2.
                    var phi = 2*Math.PI/segment_count*i;
                    var phi2 = 2*Math.PI/segment_count*(i + 1);

                    // Calculate the top vertices
                    float xp1 = radius * (float)Math.Cos(phi);
                    float zp1 = -radius * (float)Math.Sin(phi);

                    // Calculate the bottom vertices
                    float xp2 = radius * (float)Math.Cos(phi2);
                    float zp2 = -radius * (float)Math.Sin(phi2);

                    // Every quad gets one flat normal, pointing outward through the midpoint of
                    // its two edge points.
                    var normal = Vector3.Normalize(new Vector3((xp1 + xp2) / 2, 0, (zp1 + zp2) / 2));

                    // Once the array is full, the remaining quads are skipped and vIndex stops
                    // advancing.
                    if (vIndex <= vertices.Length - vertices_per_segment)
                    {
                        vertices[vIndex++] = new Vertex(new Vector3(xp1, topHeight, zp1) + offset, normal);
                        vertices[vIndex++] = new Vertex(new Vector3(xp2, topHeight, zp2) + offset, normal);
                        vertices[vIndex++] = new Vertex(new Vector3(xp2, bottomHeight, zp2) + offset, normal);
                        vertices[vIndex++] = new Vertex(new Vector3(xp1, bottomHeight, zp1) + offset, normal);
                    }
                }
            }

            return vIndex;
        }

        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var binding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, binding);
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);

            // Update the vertex buffer
            DataStream stream;
            deviceContext.MapSubresource(vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
            stream.WriteRange(vertices, 0, vertices.Length);
            deviceContext.UnmapSubresource(vertexBuffer, 0);
            // We are done with the data stream.
            stream.Dispose();
        }

        /// <summary>
        /// Static because the count is constant; it draws whatever buffers were last bound, so an
        /// instance's Apply must run first.
        /// </summary>
        public static void Render(DeviceContext deviceContext)
        {
            deviceContext.DrawIndexed(indices_count, 0, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref vertexBuffer);
            Utilities.Dispose(ref indexBuffer);
        }
    }
}
