using SharpDX;

namespace Obdera.Models.Visualizations.Tube.ConstantBuffers
{
	/// <summary>
	/// A light shining along Direction: 32 bytes, padded to whole 16-byte registers.
	/// </summary>
	public struct DirectionalLight
	{
		public Color4 Color;
		public Vector3 Direction;
		public float Pad;
	}
}
