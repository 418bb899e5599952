using SharpDX;

namespace Obdera.Models.Visualizations.Blob.ConstantBuffers
{
    /// <summary>
    /// Material and matrices of the blob: 240 bytes.
    /// </summary>
    public struct PerObject
    {
        public Material Material;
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
