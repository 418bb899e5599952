using SharpDX;

namespace Obdera.Models.Visualizations.Ripple.ConstantBuffers
{
    /// <summary>
    /// The matrices of the rings: 192 bytes.
    /// </summary>
    public struct PerFrame
    {
        public Matrix World;
        public Matrix WorldInverseTranspose;
        public Matrix WorldViewProjection;

        /// <summary>
        /// Transposes the matrices in place to the column-major order HLSL expects.
        /// </summary>
        internal void Transpose()
        {
            World.Transpose();
            WorldInverseTranspose.Transpose();
            WorldViewProjection.Transpose();
        }
    }
}
