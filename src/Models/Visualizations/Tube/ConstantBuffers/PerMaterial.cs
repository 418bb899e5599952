using SharpDX;

namespace Obdera.Models.Visualizations.Tube.ConstantBuffers
{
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
}
