using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Bubbles.ConstantBuffers
{
    /// <summary>
    /// Per-frame constants of the bubble shader, read by both stages: 352 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PerFrame
    {
        public Matrix World;
        public Matrix WorldInverseTranspose;
        public Matrix WorldViewProjection;

        /// <summary>
        /// Specular colour of the bubbles; the alpha holds the specular power.
        /// </summary>
        public Color4 Specular;
        public Vector3 EyePosition;
        private float pad;
        public DirectionalLight Light;

        /// <summary>
        /// Takes a world position to the shadow map's texture space.
        /// </summary>
        public Matrix ShadowTransform;

        /// <summary>
        /// Transposes the matrices in place to the column-major order HLSL reads; call it once,
        /// right before the upload.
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
