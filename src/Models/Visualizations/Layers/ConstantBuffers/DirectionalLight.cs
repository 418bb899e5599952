namespace Obdera.Models.Visualizations.Layers.ConstantBuffers
{
    using SharpDX;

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
