using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Cube.ConstantBuffers
{
    /// <summary>
    /// Light scattering constants, padded to 32 bytes. ScreenLightPos is in texture
    /// coordinates (0.5, 0.5 is the centre).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ScatterConstants
    {
        public Vector2 ScreenLightPos;
        public float Decay;
        public float Density;
        public float Exposure;
        public float Weight;
        private Vector2 pad;
    }
}
