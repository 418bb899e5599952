/*
 * Vertex carrying only position and texture coordinate, packed back to back.
 */
using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Tunnel
{
    /// <summary>
    /// Defines positional and texture coordinate data for vertices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        /// <summary>
        /// The stride of 20 is 12 bytes for the Vector3 position plus 8 bytes for the Vector2
        /// coordinate, with no padding.
        /// </summary>
        public const int Stride = 20;

        public Vector3 Position;
        public Vector2 TexCoord;

        public Vertex(Vector3 position, Vector2 texCoord)
        {
            this.Position = position;
            this.TexCoord = texCoord;
        }
    }
}
