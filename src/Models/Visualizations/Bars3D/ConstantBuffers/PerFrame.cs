namespace Obdera.Models.Visualizations.Bars3D.ConstantBuffers;

using SharpDX;

/// <summary>
/// Light and camera position: 48 bytes.
/// </summary>
public struct PerFrame
{
  public DirectionalLight Light;
  public Vector3 CameraPosition;
  public float Pad;
}
