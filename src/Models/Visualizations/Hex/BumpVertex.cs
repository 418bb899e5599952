using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Hex
{
    /// <summary>
    /// A vertex for bump mapping, 56 bytes in the order of the HexagonShader layout: position,
    /// normal, texture coordinate, tangent, binormal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BumpVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TexCoord;
        public Vector3 Tangent;
        public Vector3 Binormal;

        /// <summary>
        /// Normal, tangent and binormal stay zero until the mesh computes them.
        /// </summary>
        public BumpVertex(float x, float y, float z, Vector2 texCoord)
        {
            Position = new Vector3(x, y, z);
            Normal = Vector3.Zero;
            TexCoord = texCoord;
            Tangent = Vector3.Zero;
            Binormal = Vector3.Zero;
        }
    }
}
