using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Cube.ConstantBuffers
{
    /// <summary>
    /// Per-frame constants, 208 bytes. Cube fills the eye position and light; Orbits, which
    /// draws all its spheres with one transform, fills the matrices and the light.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerFrame
    {
        public Matrix WorldInverseTranspose;
        public Matrix WorldViewProjection;
        public DirectionalLight Light;
        public Vector3 EyePosition;
        private float pad;

        /// <summary>
        /// Transposes the matrices in place to the column-major order HLSL reads.
        /// </summary>
        internal void Transpose()
        {
            WorldInverseTranspose.Transpose();
            WorldViewProjection.Transpose();
        }
    }
}
