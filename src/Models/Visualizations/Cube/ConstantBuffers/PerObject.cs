using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Cube.ConstantBuffers
{
    /// <summary>
    /// Per-cube constants, 240 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerObject
    {
        public Material Material;
        public Matrix World;
        public Matrix WorldInverseTranspose;
        public Matrix WorldViewProjection;

        /// <summary>
        /// Transposes the matrices in place to the column-major order HLSL reads; call it once,
        /// right before the upload.
        /// </summary>
        internal void Transpose()
        {
            World.Transpose();
            WorldInverseTranspose.Transpose();
            WorldViewProjection.Transpose();
        }
    }
}
