namespace Obdera.Models.Visualizations.Layers.ConstantBuffers
{
    using SharpDX;

    /// <summary>
    /// Matrices, eye, light and the shadow map transform: 336 bytes.
    /// </summary>
    public struct PerFrame
    {
        public Matrix World;
        public Matrix WorldInverseTranspose;
        public Matrix WorldViewProjection;
        public Vector3 EyePosition;
        public float Pad;
        public DirectionalLight Light;
        public Matrix ShadowTransform;

        /// <summary>
        /// Transposes the matrices in place to the column-major order HLSL expects.
        /// </summary>
        internal void Transpose()
        {
            World.Transpose();
            WorldInverseTranspose.Transpose();
            WorldViewProjection.Transpose();
            ShadowTransform.Transpose();
        }
    }
}
