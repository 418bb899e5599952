namespace Obdera.Models.Visualizations.Bars3D.ConstantBuffers;

using SharpDX;

/// <summary>
/// A light shining along Direction: 32 bytes, padded to whole 16-byte registers.
/// </summary>
public struct DirectionalLight
{
  public Color4 Color;
  public Vector3 Direction;
  public float Pad;
}
