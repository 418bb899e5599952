using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Tunnel.ConstantBuffers
{
    /// <summary>
    /// Represents the constant buffer used by shaders
    /// for the Tunnel visualization.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerObject
    {
        /// <summary>
        /// The vertex world matrix parameter.
        /// </summary>
        public Matrix World;

        /// <summary>
        /// The inverse transpose of the world matrix.
        /// </summary>
        public Matrix WorldInverseTranspose;

        /// <summary>
        /// 4x4 World View Projection Matrix holds vertex 
        /// world, view and projection matrix parameters.
        /// </summary>
        public Matrix WorldViewProjection;

        /// <summary>
        /// Transposes all three matrices in place, so calling it twice undoes it; call it once,
        /// right before the data goes to the shader.
        /// </summary>
        internal void Transpose()
        {
            // Each field is transposed on its own; field order with Pack = 1 sets the byte offsets
            // the shader reads.
            World.Transpose();
            WorldInverseTranspose.Transpose();
            WorldViewProjection.Transpose();
        }
    }
}
