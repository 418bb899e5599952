using SharpDX;

namespace Obdera.Models.Visualizations.Tube.ConstantBuffers
{
	/// <summary>
	/// Light, camera position and the fog range along the view distance: 64 bytes.
	/// </summary>
	public struct PerFrame
	{
		public DirectionalLight Light;
		public Vector3 CameraPosition;
		public float fogStart;
		public float fogEnd;
		public Vector3 Pad;
	}
}
