using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Pillars
{
    /// <summary>
    /// 24 bytes, position at 0 and normal at 12, as the cylinder shader's input layout reads them.
    /// CylindersMesh sizes its buffer with that 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        public Vector3 Position;
        public Vector3 Normal;

        public Vertex(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }
    }
}
