using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Sparkles.ConstantBuffers
{
    /// <summary>
    /// The particle shader's per-frame constants: one matrix, 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerFrame
    {
        public Matrix ViewProjection;

        /// <summary>
        /// Callers pass the row-major view-projection; it is stored transposed for the shader.
        /// </summary>
        public PerFrame(Matrix viewProjection)
        {
            ViewProjection = Matrix.Transpose(viewProjection);
        }
    }
}
