namespace Obdera.Models.Visualizations.Bars3D.ConstantBuffers;

using SharpDX;

/// <summary>
/// Surface colours and the specular exponent: 48 bytes.
/// </summary>
public struct PerMaterial
{
  public Color4 Diffuse;
  public Color4 Specular;
  public float SpecularPower;
  public Vector3 Pad;
}
