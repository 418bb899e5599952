using SharpDX;

namespace Obdera.Models.Visualizations.Ripple.ConstantBuffers
{
    /// <summary>
    /// Light scattering from ScreenLightPos (in texture coordinates): 32 bytes.
    /// </summary>
    public struct ScatterConstants
    {
        public Vector2 ScreenLightPos;
        public float Decay;
        public float Density;
        public float Exposure;
        public float Weight;
        public Vector2 Pad;
    }
}
