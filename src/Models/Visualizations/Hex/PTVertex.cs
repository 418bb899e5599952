using SharpDX;

namespace Obdera.Models.Visualizations.Hex
{
    /// <summary>
    /// Position and texture coordinate of a triangle corner, for computing its tangent frame.
    /// </summary>
    public struct PTVertex
    {
        public Vector3 Position;
        public Vector2 TexCoord;

        public PTVertex(Vector3 position, Vector2 texCoord)
        {
            Position = position;
            TexCoord = texCoord;
        }
    }
}
