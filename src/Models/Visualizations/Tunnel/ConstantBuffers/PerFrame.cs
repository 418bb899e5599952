using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Tunnel.ConstantBuffers
{
    /// <summary>
    /// Time and the colour tone: one 16-byte register, the float first, then the float3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerFrame
    {
        public float Time;
        public Vector3 Tone;
    }
}
