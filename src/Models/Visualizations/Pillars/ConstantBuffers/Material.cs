using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Pillars.ConstantBuffers
{
    /// <summary>
    /// Surface colours, 48 bytes. The alpha of Specular holds the specular power.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Material
    {
        public Color4 Ambient;
        public Color4 Diffuse;
        public Color4 Specular;
    }
}
