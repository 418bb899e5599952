namespace Obdera.Models.Visualizations.Bars3D.ConstantBuffers;

using SharpDX;

/// <summary>
/// The matrices of one bar: 192 bytes.
/// </summary>
public struct PerObject
{
  public Matrix World;
  public Matrix WorldInverseTranspose;
  public Matrix WorldViewProjection;

  /// <summary>
  /// Transposes in place to the column-major order HLSL constant buffers expect.
  /// </summary>
  internal void Transpose()
  {
    this.World.Transpose();
    this.WorldInverseTranspose.Transpose();
    this.WorldViewProjection.Transpose();
  }
}
