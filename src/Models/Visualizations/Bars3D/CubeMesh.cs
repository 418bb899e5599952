/*
 * Builds a one-unit cube centred at the origin as a vertex buffer of 30 vertices, two triangles
 * for each of five faces, with no bottom face. Apply sets triangle-list topology and binds the
 * buffer to slot 0. The static Render then draws all 30 vertices, so Apply must run on the same
 * context first. The input layout and shaders are bound by Bars3DShader.
 */
namespace Obdera.Models.Visualizations.Bars3D;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using System;
using Buffer = SharpDX.Direct3D11.Buffer;

public class CubeMesh : IDisposable
{
  private Buffer vertexBuffer;

  public CubeMesh(global::SharpDX.Direct3D11.Device device)
  {
    // Each face is six vertices, two triangles that share one diagonal. Colours are baked per
    // face: white on top, 0.8 on the left and right, and 0.7 front and back.
    var vertices = new Vertex[]
    {
        // Front
        new Vertex(-0.5f, -0.5f, -0.5f, new SharpDX.Color(0.7f)),
        new Vertex(-0.5f,  0.5f, -0.5f, new SharpDX.Color(0.7f)),
        new Vertex( 0.5f,  0.5f, -0.5f, new SharpDX.Color(0.7f)),
        new Vertex(-0.5f, -0.5f, -0.5f, new SharpDX.Color(0.7f)),
        new Vertex( 0.5f,  0.5f, -0.5f, new SharpDX.Color(0.7f)),
        new Vertex( 0.5f, -0.5f, -0.5f, new SharpDX.Color(0.7f)),

        // Back
        new Vertex(-0.5f, -0.5f, 0.5f, new SharpDX.Color(0.7f)),
        new Vertex( 0.5f,  0.5f, 0.5f, new SharpDX.Color(0.7f)),
        new Vertex(-0.5f,  0.5f, 0.5f, new SharpDX.Color(0.7f)),
        new Vertex(-0.5f, -0.5f, 0.5f, new SharpDX.Color(0.7f)),
        new Vertex( 0.5f, -0.5f, 0.5f, new SharpDX.Color(0.7f)),
        new Vertex( 0.5f,  0.5f, 0.5f, new SharpDX.Color(0.7f)),

        // Top
        new Vertex(-0.5f, 0.5f, -0.5f, SharpDX.Color.White),
        new Vertex(-0.5f, 0.5f,  0.5f, SharpDX.Color.White),
        new Vertex( 0.5f, 0.5f,  0.5f, SharpDX.Color.White),
        new Vertex(-0.5f, 0.5f, -0.5f, SharpDX.Color.White),
        new Vertex( 0.5f, 0.5f,  0.5f, SharpDX.Color.White),
        new Vertex( 0.5f, 0.5f, -0.5f, SharpDX.Color.White),

        // Left
        new Vertex(-0.5f, -0.5f, -0.5f, new SharpDX.Color(0.8f)),
        new Vertex(-0.5f, -0.5f,  0.5f, new SharpDX.Color(0.8f)),
        new Vertex(-0.5f,  0.5f,  0.5f, new SharpDX.Color(0.8f)),
        new Vertex(-0.5f, -0.5f, -0.5f, new SharpDX.Color(0.8f)),
        new Vertex(-0.5f,  0.5f,  0.5f, new SharpDX.Color(0.8f)),
        new Vertex(-0.5f,  0.5f, -0.5f, new SharpDX.Color(0.8f)),

        // Right
        new Vertex(0.5f, -0.5f, -0.5f, new SharpDX.Color(0.8f)),
        new Vertex(0.5f,  0.5f, 0.5f, new SharpDX.Color(0.8f)),
        new Vertex(0.5f, -0.5f, 0.5f, new SharpDX.Color(0.8f)),
        new Vertex(0.5f, -0.5f, -0.5f, new SharpDX.Color(0.8f)),
        new Vertex(0.5f,  0.5f, -0.5f, new SharpDX.Color(0.8f)),
        new Vertex(0.5f,  0.5f, 0.5f, new SharpDX.Color(0.8f))

    };

    this.vertexBuffer = Buffer.Create(
      device,
      BindFlags.VertexBuffer,
      vertices);
  }


  public void Apply(DeviceContext deviceContext)
  {
    deviceContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
    // The stride is the size of Vertex, so its fields must line up with the 0, 12 and 24 byte
    // offsets in Bars3DShader's input layout.
    var binding = new VertexBufferBinding(this.vertexBuffer, Utilities.SizeOf<Vertex>(), 0);
    deviceContext.InputAssembler.SetVertexBuffers(0, binding);
  }


  public static void Render(DeviceContext deviceContext)
  {
    // 30 is five faces times six vertices. This count has to change with the array above, because
    // Render is static and cannot read the buffer's length.
    deviceContext.Draw(
      30,
        0);
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }

  private void Dispose(bool disposing)
  {
    Utilities.Dispose(ref this.vertexBuffer);
  }
}
