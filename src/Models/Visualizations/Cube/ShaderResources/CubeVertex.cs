using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Cube.ShaderResources
{
    /// <summary>
    /// 32 bytes in the order of the cube shader's input layout: position at 0, normal at 12,
    /// texture coordinate at 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CubeVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TexCoord;

        public CubeVertex(Vector3 position, Vector3 normal, Vector2 texCoord)
        {
            Position = position;
            Normal = normal;
            TexCoord = texCoord;
        }
    }
}
