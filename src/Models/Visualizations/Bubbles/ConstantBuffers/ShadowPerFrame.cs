using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Bubbles.ConstantBuffers
{
    /// <summary>
    /// Constants of the shadow pass: the light's view-projection, 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ShadowPerFrame
    {
        public Matrix LightViewProjection;

        /// <summary>
        /// Stores the row-major matrix transposed for the shader.
        /// </summary>
        public ShadowPerFrame(Matrix lightViewProjection)
        {
            LightViewProjection = Matrix.Transpose(lightViewProjection);
        }
    }
}
