using SharpDX;

namespace Obdera.Models.Visualizations.Hex.ConstantBuffers
{
    /// <summary>
    /// World matrix and ambient colour of one column: 80 bytes.
    /// </summary>
    public struct PerObject
    {
        public Matrix World;
        public Color3 MaterialAmbient;
        public float Pad;

        /// <summary>
        /// Transposes the world matrix in place to the column-major order HLSL expects.
        /// </summary>
        internal void Transpose()
        {
            World.Transpose();
        }
    }
}
