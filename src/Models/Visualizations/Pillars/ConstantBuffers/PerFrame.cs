using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Pillars.ConstantBuffers
{
    /// <summary>
    /// Per-frame constants of the pixel stage, 80 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerFrame
    {
        public Vector3 EyePosition;
        private float pad;
        public DirectionalLight Light;
    }
}
