using SharpDX;

namespace Obdera.Models.Visualizations.Tube.ConstantBuffers
{
	/// <summary>
	/// Represents the constant buffer used by shaders
	/// for the Tube visualization.
	/// </summary>
	public struct PerObject
	{
		/// <summary>
		/// 4x4 World View Projection Matrix holds vertex 
		/// world, view and projection matrix parameters.
		/// </summary>
		public Matrix WorldViewProjection;

		/// <summary>
		/// The vertex world matrix parameter.
		/// </summary>
		public Matrix World;

		/// <summary>
		/// The inverse transpose of the world matrix.
		/// </summary>
		public Matrix WorldInverseTranspose;

		/// <summary>
		/// Transposes in place; the field order here differs from the Tunnel buffer, and the
		/// shader's buffer layout must follow this struct's order.
		/// </summary>
		internal void Transpose()
		{
			this.World.Transpose();
			this.WorldInverseTranspose.Transpose();
			this.WorldViewProjection.Transpose();
		}
	}
}
