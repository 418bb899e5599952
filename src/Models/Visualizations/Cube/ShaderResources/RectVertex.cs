using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Cube.ShaderResources
{
    /// <summary>
    /// 20 bytes: position at 0, texture coordinate at 12, as the full-screen shaders read them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RectVertex
    {
        public Vector3 Position;
        public Vector2 TexCoord;

        public RectVertex(Vector3 position, Vector2 texCoord)
        {
            Position = position;
            TexCoord = texCoord;
        }
    }
}
