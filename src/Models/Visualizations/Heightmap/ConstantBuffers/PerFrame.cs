/*
 * Holds the two per-frame transforms, packed sequentially for copying into a shader constant
 * buffer; Transpose flips both matrices in place.
 */
using SharpDX;
using System.Runtime.InteropServices;

namespace Obdera.Models.Visualizations.Heightmap.ConstantBuffers
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerFrame
    {
        public Matrix World;
        public Matrix WorldViewProjection;

        internal void Transpose()
        {
            World.Transpose();
            WorldViewProjection.Transpose();
        }
    }
}
