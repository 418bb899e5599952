using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Pillars.ConstantBuffers
{
    /// <summary>
    /// A directional light as the shaders read it, 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DirectionalLight
    {
        public Color4 Ambient;
        public Color4 Diffuse;
        public Color4 Specular;
        public Vector3 Direction;
        private float pad;
    }
}
