namespace Obdera.Models.Visualizations.Layers.ConstantBuffers
{
    using SharpDX;

    /// <summary>
    /// The light's view-projection for drawing the shadow map: 64 bytes.
    /// </summary>
    public struct ShadowPerFrame
    {
        public Matrix LightViewProjection;

        /// <summary>
        /// Stores the matrix already transposed for the shader.
        /// </summary>
        public ShadowPerFrame(Matrix lightViewProjection)
        {
            LightViewProjection = Matrix.Transpose(lightViewProjection);
        }
    }
}
