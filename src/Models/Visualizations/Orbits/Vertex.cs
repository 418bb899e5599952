using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Orbits
{
    /// <summary>
    /// 44 bytes in the order of the Orbits shader's input layout: position, normal, texture
    /// coordinate, the inner (diffuse) and outer (ambient) colours, and the reflectance.
    /// RenderMesh sizes its buffer with that 44.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TexCoord;

        /// <summary>
        /// The alpha holds the roughness (0..1).
        /// </summary>
        public Color Diffuse;
        public Color Ambient;
        public float Reflectance;
    }
}
