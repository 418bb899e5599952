using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Blob
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        /// <summary>
        /// Position and normal, three floats each, as the Blob input layout reads them.
        /// </summary>
        public const int Stride = sizeof(float) * 6;

        public Vector3 Position;
        public Vector3 Normal;

        public Vertex(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }
    }
}
