using SharpDX;

namespace Obdera.Models.Visualizations.Hex.ConstantBuffers
{
    /// <summary>
    /// A light at Pos that reaches Range, fading by the attenuation factors Att: 48 bytes.
    /// </summary>
    public struct PointLight
    {
        public Vector3 Pos;
        public float Range;
        public Vector3 Att;
        public float Pad;
        public Color4 Diffuse;
    }
}
