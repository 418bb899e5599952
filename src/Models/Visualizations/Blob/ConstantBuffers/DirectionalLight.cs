using SharpDX;

namespace Obdera.Models.Visualizations.Blob.ConstantBuffers
{
    /// <summary>
    /// A light shining along Direction: 64 bytes.
    /// </summary>
    public struct DirectionalLight
    {
        public Color4 Ambient;
        public Color4 Diffuse;
        public Color4 Specular;
        public Vector3 Direction;
        public float Pad;
    }
}
