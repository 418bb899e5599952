/*
 * Builds a hexagonal prism as 48 unindexed vertices: six rectangular sides of two triangles each,
 * plus a top cap of four triangles. It derives per-face tangent, binormal and normal vectors from
 * each triangle's positions and texture coordinates, then uploads the finished array into a GPU
 * vertex buffer that the instance owns. On each frame, Prepare binds that buffer with a
 * triangle-list topology and Render draws all 48 vertices. Render reads no instance state and
 * draws whatever vertex buffer is bound, so Prepare must run first. Dispose releases the buffer.
 */
using System;
using Obdera.Common.DXUtils;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.IO;
using SharpDX;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Obdera.Models.Visualizations.Hex
{
    public class HexagonMesh : IDisposable
    {
        private Buffer vertexBuffer;

        public HexagonMesh(Device2 device)
        {
            // The prism is one unit tall, with y from -0.5 to 0.5, and its hexagon corners in x-z
            // are (±0.25, ±0.5) and (±0.5, 0). Each side quad maps u from 0 to 1 across and v from
            // 0 at the top to 1 at the bottom. The final 12 vertices fan the top cap from (-0.5,
            // 0.5, 0), mapping x onto u and z from 0.5 to -0.5 onto v from 0 to 1. Normals,
            // tangents and binormals are left unset here and filled in below.
            var vertices = new[]
            {
                // Front side
                new BumpVertex(-0.25f, 0.5f, -0.5f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(0.25f, 0.5f, -0.5f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(0.25f, -0.5f, -0.5f, new Vector2(1.0f, 1.0f)),
                new BumpVertex(-0.25f, 0.5f, -0.5f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(0.25f, -0.5f, -0.5f, new Vector2(1.0f, 1.0f)),
                new BumpVertex(-0.25f, -0.5f, -0.5f, new Vector2(0.0f, 1.0f)),

                // Right side one
                new BumpVertex(0.25f, 0.5f, -0.5f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(0.5f, 0.5f, 0.0f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(0.5f, -0.5f, 0.0f, new Vector2(0.0f, 1.0f)),
                new BumpVertex(0.25f, 0.5f, -0.5f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(0.5f, -0.5f, 0.0f, new Vector2(0.0f, 1.0f)),
                new BumpVertex(0.25f, -0.5f, -0.5f, new Vector2(1.0f, 1.0f)),

                // Right side two
                new BumpVertex(0.5f, 0.5f, 0.0f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(0.25f, 0.5f, 0.5f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(0.25f, -0.5f, 0.5f, new Vector2(1.0f, 1.0f)),
                new BumpVertex(0.5f, 0.5f, 0.0f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(0.25f, -0.5f, 0.5f, new Vector2(1.0f, 1.0f)),
                new BumpVertex(0.5f, -0.5f, 0.0f, new Vector2(0.0f, 1.0f)),

                // Backside
                new BumpVertex(0.25f, 0.5f, 0.5f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(-0.25f, 0.5f, 0.5f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(-0.25f, -0.5f, 0.5f, new Vector2(0.0f, 1.0f)),
                new BumpVertex(0.25f, 0.5f, 0.5f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(-0.25f, -0.5f, 0.5f, new Vector2(0.0f, 1.0f)),
                new BumpVertex(0.25f, -0.5f, 0.5f, new Vector2(1.0f, 1.0f)),

                // Left side one
                new BumpVertex(-0.25f, 0.5f, 0.5f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(-0.5f, -0.5f, 0.0f, new Vector2(1.0f, 1.0f)),
                new BumpVertex(-0.25f, 0.5f, 0.5f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(-0.5f, -0.5f, 0.0f, new Vector2(1.0f, 1.0f)),
                new BumpVertex(-0.25f, -0.5f, 0.5f, new Vector2(0.0f, 1.0f)),

                // Left side tow
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(-0.25f, 0.5f, -0.5f, new Vector2(0.0f, 0.0f)),
                new BumpVertex(-0.25f, -0.5f, -0.5f, new Vector2(0.0f, 1.0f)),
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(1.0f, 0.0f)),
                new BumpVertex(-0.25f, -0.5f, -0.5f, new Vector2(0.0f, 1.0f)),
                new BumpVertex(-0.5f, -0.5f, 0.0f, new Vector2(1.0f, 1.0f)),
            
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(0.0f, 0.5f)),
                new BumpVertex(-0.25f, 0.5f, 0.5f, new Vector2(0.25f, 0.0f)),
                new BumpVertex(0.25f, 0.5f, 0.5f, new Vector2(0.75f, 0f)),
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(0f, 0.5f)),
                new BumpVertex(0.25f, 0.5f, 0.5f, new Vector2(0.75f, 0f)),
                new BumpVertex(0.5f, 0.5f, 0.0f, new Vector2(1f, 0.5f)),
                new BumpVertex(0.5f, 0.5f, 0.0f, new Vector2(1.0f, 0.5f)),
                new BumpVertex(0.25f, 0.5f, -0.5f, new Vector2(0.75f, 1.0f)),
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(0f, 0.5f)),
                new BumpVertex(0.25f, 0.5f, -0.5f, new Vector2(0.75f, 1.0f)),
                new BumpVertex(-0.25f, 0.5f, -0.5f, new Vector2(0.25f, 1.0f)),
                new BumpVertex(-0.5f, 0.5f, 0.0f, new Vector2(0f, 0.5f)),
            };

            // Calculate face normals
            Vector3 tangent, binormal, normal;
            // Scratch triangle reused on every pass; only position and texture coordinate are
            // needed to derive the face vectors.
            var vertex = new PTVertex[3];

            // Calculate all the normals
            int index = 0;
            // (48 - 12) / 3 = 12 side triangles. The 12 top-cap vertices are excluded because the
            // cap is handled as one flat face after the loop. index advances by three per pass and
            // ends at 36.
            for (int i = 0; i < (vertices.Length-3*4)/3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    vertex[j] = new PTVertex(vertices[index].Position, vertices[index].TexCoord);
                    index++;
                }

                // Calculate the tangnet and binormal of that face.
                var ret = CalculateTangentBinormal(vertex);
                tangent = ret[0];
                binormal = ret[1];
                
                // Calculate the normal from the tangent and binormal.
                normal = CalculateNormal(tangent, binormal);
                
                // Copy the normal to the vertices array.
                for (int j = 1; j <= 3; j++)
                {
                    // After reading, index points past the triangle, so index - 1, - 2 and - 3 are
                    // exactly the three vertices just used. Both triangles of a side get the same
                    // vectors because they share one plane and one UV mapping. For example, each
                    // front triangle gives tangent (1,0,0), binormal (0,-1,0) and normal (0,0,-1),
                    // facing out of the z = -0.5 side.
                    vertices[index - j].Normal = normal;
                    vertices[index - j].Tangent = tangent;
                    vertices[index - j].Binormal = binormal;
                }
            }

            // Calculate the normals for the last face
            for (int j = 0; j < 3; j++)
            {
                // Only the first cap triangle, vertices 36 to 38, is measured; index ends at 39.
                vertex[j] = new PTVertex(vertices[index].Position, vertices[index].TexCoord);
                index++;
            }

            // Calculate the tangnet and binormal of that face.
            var ret2 = CalculateTangentBinormal(vertex);
            tangent = ret2[0];
            binormal = ret2[1];

            // Calculate the normal from the tangent and binormal.
            normal = CalculateNormal(tangent, binormal);

            // Copy the normal to the vertices array.
            for (int j = -8; j <= 3; j++)
            {
                // With index at 39, j from -8 to 3 touches vertices 47 down to 36, so all 12 cap
                // vertices share the first cap triangle's vectors. This holds because every cap
                // vertex has y = 0.5. Traced: that triangle gives den 4, tangent (1,0,0), binormal
                // (0,0,-1) and normal (0,1,0), pointing up.
                vertices[index - j].Normal = normal;
                vertices[index - j].Tangent = tangent;
                vertices[index - j].Binormal = binormal;
            }
           
            // Create the static vertex buffer.
            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, vertices);
        }

        // Calculates the tangent and binormal on a face
        private static Vector3[] CalculateTangentBinormal(PTVertex[] vertices)
        {
            var vector1 = vertices[1].Position - vertices[0].Position;
            var vector2 = vertices[2].Position - vertices[0].Position;

            var texVector1 = vertices[1].TexCoord - vertices[0].TexCoord;
            var texVector2 = vertices[2].TexCoord - vertices[0].TexCoord;

            // Reciprocal of the 2D cross product of the two UV edges, so the three texture
            // coordinates must not be collinear or this divides by zero. For the first front
            // triangle the UV edges are (1,0) and (1,1), giving den = 1.
            var den = 1.0f / (texVector1.X * texVector2.Y - texVector1.Y * texVector2.X);

            // Solves the edge equations for the model-space direction in which u increases. With
            // position edges (0.5,0,0) and (0.5,-1,0) and the UV values above, tangent =
            // (0.5,0,0), which normalizes to (1,0,0).
            var tangent = new Vector3
            {
                X = (texVector2.Y * vector1.X - texVector1.Y * vector2.X) * den,
                Y = (texVector2.Y * vector1.Y - texVector1.Y * vector2.Y) * den,
                Z = (texVector2.Y * vector1.Z - texVector1.Y * vector2.Z) * den,
            };
            tangent = Vector3.Normalize(tangent);
            
            // Same solve for the direction in which v increases. For that triangle it gives
            // (0.5,-1,0) - (0.5,0,0) = (0,-1,0), since v grows downward on the sides.
            var binormal = new Vector3
            {
                X = (texVector1.X * vector2.X - texVector2.X * vector1.X) * den,
                Y = (texVector1.X * vector2.Y - texVector2.X * vector1.Y) * den,
                Z = (texVector1.X * vector2.Z - texVector2.X * vector1.Z) * den,
            };
            binormal = Vector3.Normalize(binormal);

            return new[] { tangent, binormal };
        }
        
        //Calculates the normal from the tangent and binormal of that face.
        private static Vector3 CalculateNormal(Vector3 tangent, Vector3 binormal)
        {
            // Cross product tangent × binormal. Its sign depends on operand order, and this order
            // makes the side normals point outward, for example (1,0,0) × (0,-1,0) = (0,0,-1).
            var normal = new Vector3
            {
                X = tangent.Y * binormal.Z - tangent.Z * binormal.Y,
                Y = tangent.Z * binormal.X - tangent.X * binormal.Z,
                Z = tangent.X * binormal.Y - tangent.Y * binormal.X,
            };
           
            return Vector3.Normalize(normal);
        }
        
        // Called on every render call
        public void Prepare(DeviceContext deviceContext)
        {
            // Set primitive topology of meshes to draw
            deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;

            // Set current vertex buffer
            var vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<BumpVertex>(), 0);
            // Slot 0, with a stride of one BumpVertex and offset 0. Render binds nothing itself,
            // so this must run before it on each frame.
            deviceContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
        }
        
        public static void Render(DeviceContext deviceContext)
        {
            // 48 = 6 sides × 6 vertices + 12 cap vertices, the whole buffer; this count must
            // change whenever the vertex array does.
            deviceContext.Draw(48, 0); // Render all the vertices in the buffer
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Utilities.Dispose releases the buffer and sets the field to null, so a repeated
            // Dispose does nothing.
            Utilities.Dispose(ref vertexBuffer);
        }
    }
}
