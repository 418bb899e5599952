using SharpDX;

namespace Obdera.Models.Visualizations.Blob.ConstantBuffers
{
    /// <summary>
    /// Eye position and light: 80 bytes.
    /// </summary>
    public struct PerFrame
    {
        public Vector3 EyePosition;
        public float Pad;
        public DirectionalLight Light;
    }
}
