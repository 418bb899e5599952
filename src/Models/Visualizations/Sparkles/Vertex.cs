using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Sparkles
{
    /// <summary>
    /// 36 bytes, packed in the order of the particle and lens flare input layouts: position at 0,
    /// texture coordinate at 12, colour at 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        public Vector3 Position;
        public Vector2 TexCoord;
        public Color4 Color;

        /// <summary>
        /// The colour is white, which leaves the texture as it is.
        /// </summary>
        public Vertex(Vector3 position, Vector2 texCoord)
            : this(position, texCoord, new Color4(1, 1, 1, 1))
        {
        }

        public Vertex(Vector3 position, Vector2 texCoord, Color4 color)
        {
            Position = position;
            TexCoord = texCoord;
            Color = color;
        }
    }
}
