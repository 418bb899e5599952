using SharpDX;

namespace Obdera.Models.Visualizations.Hex.ConstantBuffers
{
    /// <summary>
    /// View, projection and three point lights: 272 bytes.
    /// </summary>
    public struct PerFrame
    {
        public Matrix View;
        public Matrix Projection;
        public PointLight Light1;
        public PointLight Light2;
        public PointLight Light3;

        /// <summary>
        /// Transposes the matrices in place to the column-major order HLSL expects.
        /// </summary>
        internal void Transpose()
        {
            View.Transpose();
            Projection.Transpose();
        }
    }
}
