/*
 * Builds a unit sphere as a latitude and longitude grid once, in the constructor, and stores it in
 * static vertex and index buffers. Apply binds them as a triangle list, and Render draws
 * indexCount indices. CreateIndices sets indexCount as it fills the array, so Render depends on
 * the constructor having run it.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

// ReSharper disable once CheckNamespace
namespace Obdera.Models.Visualizations.Pillars
{
    public class SphereMesh : IDisposable
    {
        private Buffer vertexBuffer;
        private Buffer indexBuffer;
        private readonly int verticalSegments;
        private readonly int horizontalSegments;
        private int indexCount;

        public SphereMesh(Device device, int verticalCount, int horizontalCount)
        {
            verticalSegments = verticalCount;
            horizontalSegments = horizontalCount;

            Vertex[] vertices = CreateVertices();
            int[] sphereIndices = CreateIndices();

            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, sphereIndices);
            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, vertices);
        }

        private Vertex[] CreateVertices()
        {
            // Each ring repeats its first vertex at j = horizontalSegments to close the seam. For
            // example, 2 vertical and 4 horizontal segments give 3 * 5 = 15 vertices.
            Vertex[] vertices = new Vertex[(verticalSegments + 1) * (horizontalSegments + 1)];
            var index = 0;

            for (int i = 0; i <= verticalSegments; i++)
            {
                // v runs from -π/2 to π/2. At both ends vCos is 0, so every vertex in those rings
                // sits on the pole.
                var v = i*MathUtil.Pi/verticalSegments - MathUtil.PiOverTwo;
                var vSin = (float) Math.Sin(v);
                var vCos = (float) Math.Cos(v);

                for (int j = 0; j <= horizontalSegments; j++)
                {
                    var u = j*2*MathUtil.Pi/horizontalSegments;
                    var uSin = (float) Math.Sin(u);
                    var uCos = (float) Math.Cos(u);

                    uSin *= vCos;
                    uCos *= vCos;

                    // On a unit sphere the position equals the normal.
                    Vector3 normalVector = new Vector3(uSin, vSin, uCos);
                    Vector3 positionVector = normalVector*1f;

                    vertices[index++] = new Vertex(positionVector, normalVector);
                }
            }

            return vertices;
        }

        private int[] CreateIndices()
        {
            // The size reserves 6 indices for every j from 0 to horizontalSegments inclusive in
            // each band, and the loops fill all of them.
            var geodesicIndices = new int[verticalSegments * (horizontalSegments + 1) * 6];
            int verticesPerSlice = horizontalSegments + 1;
            indexCount = 0;

            for (int i = 0; i < verticalSegments; i++)
            {
                var nextV =  (i + 1);
                for (int j = 0; j <= horizontalSegments; j++)
                {
                    // At the last j, nextU wraps to 0. For example, with 4 segments, j=4 pairs
                    // with 0, whose position matches the seam copy at j=4, so those two triangles
                    // have no area.
                    var nextU = (j + 1) % verticesPerSlice;

                    // Each quad becomes the triangles (i,j),(i,nextU),(nextV,j) and
                    // (i,nextU),(nextV,nextU),(nextV,j).
                    geodesicIndices[indexCount++] = i * verticesPerSlice + j;
                    geodesicIndices[indexCount++] = i * verticesPerSlice + nextU;
                    geodesicIndices[indexCount++] = nextV * verticesPerSlice + j;
                    geodesicIndices[indexCount++] = i * verticesPerSlice + nextU;
                    geodesicIndices[indexCount++] = nextV * verticesPerSlice + nextU;
                    geodesicIndices[indexCount++] = nextV * verticesPerSlice + j;
                }
            }

            return geodesicIndices;
        }


        public void Apply(DeviceContext deviceContext)
        {
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            var binding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
            deviceContext.InputAssembler.SetVertexBuffers(0, binding);
            deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, Format.R32_UInt, 0);
        }

        public void Render(DeviceContext deviceContext)
        {
            // indexCount equals verticalSegments * (horizontalSegments + 1) * 6, the full index
            // array.
            deviceContext.DrawIndexed(indexCount, 0, 0);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases both buffers and nulls the fields, so a repeated call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Utilities.Dispose(ref vertexBuffer);
            Utilities.Dispose(ref indexBuffer);
        }
    }
}
