namespace Obdera.Models.Visualizations.Bars3D;

using System.Runtime.InteropServices;
using SharpDX;

/// <summary>
/// Position, normal and RGBA8 colour packed in 28 bytes, as the Bars3D input layout reads them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Vertex
{
  public Vector3 Position;
  public Vector3 Normal;
  public Color Color;

  /// <summary>
  /// The normal is the position normalized, which fits the unit cube centred on the origin.
  /// </summary>
  public Vertex(float x, float y, float z, Color color)
  {
    this.Position = new Vector3(x, y, z);
    this.Normal = Vector3.Normalize(this.Position);
    this.Color = color;
  }
}
