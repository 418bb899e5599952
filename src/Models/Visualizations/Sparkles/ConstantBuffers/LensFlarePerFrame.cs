using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Sparkles.ConstantBuffers
{
    /// <summary>
    /// The lens flare's per-frame constants, padded to 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LensFlarePerFrame
    {
        /// <summary>
        /// Light position on screen, -0.5..0.5 on both axes with Y pointing down.
        /// </summary>
        public Vector2 LightPosition;
        public float Brightness;
        private float padding;
        public Color4 Tone;
    }
}
